/*
 * Holds the current ranks, levels, emblems, storage, activities and feasts settings, each starting
 * from its BuildDefaults value. Apply replaces one object and then raises Changed, so listeners
 * read the new object. Applying levels or feasts also calls ForgetAccepted on whichever Storage
 * object is current at that moment.
 */
using System;

namespace Clans.Settings;

internal static class ClansSettings
{
    internal static RanksSettings   Ranks   = RanksSettings.BuildDefaults();
    internal static LevelsSettings  Levels  = LevelsSettings.BuildDefaults();
    internal static EmblemSettings  Emblems = EmblemSettings.BuildDefaults();
    internal static StorageSettings Storage = StorageSettings.BuildDefaults();
    internal static ActivitiesSettings Activities = ActivitiesSettings.BuildDefaults();
    internal static FeastsSettings Feasts = FeastsSettings.BuildDefaults();

    internal static event Action Changed;

    internal static void Apply(RanksSettings  value) { Ranks   = value; Changed?.Invoke(); }
    internal static void Apply(LevelsSettings value) { Levels  = value; Storage.ForgetAccepted(); Changed?.Invoke(); }
    internal static void Apply(EmblemSettings value) { Emblems = value; Changed?.Invoke(); }
    internal static void Apply(StorageSettings value) { Storage = value; Changed?.Invoke(); }
    internal static void Apply(ActivitiesSettings value) { Activities = value; Changed?.Invoke(); }
    internal static void Apply(FeastsSettings value) { Feasts = value; Storage.ForgetAccepted(); Changed?.Invoke(); }
}
