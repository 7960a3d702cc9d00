/*
 * Every two seconds, builds the set of minimap pins wanted for the active clan activities and
 * reconciles it with the pins already placed. Pins that no longer have a key, moved more than one
 * unit or changed label are removed, and keys not yet placed are added. Pins holds the placed pins
 * between ticks. Reset removes them and zeroes the timer, so the next Tick redraws at once.
 */
using System.Collections.Generic;
using Clans.Net;
using Clans.Settings;
using Clans.Server.Model;
using Clans.UI;
using UnityEngine;

namespace Clans.Client;

/// <summary>
/// Shows clan activities on the minimap: a world boss at its totem, a race at its start and
/// at its destination.
/// </summary>
internal static class ActivityPins
{
    /// <summary>
    /// Keys are a kind prefix plus the activity id, such as "start:12" and "dest:12", so one race
    /// can own two pins without the keys clashing.
    /// </summary>
    private static readonly Dictionary<string, Minimap.PinData> Pins = new();

    private const float RefreshSeconds = 2f;
    private static float timer;

    internal static void Tick(float dt)
    {
        timer -= dt;
        if (timer > 0f)
        {
            return;
        }

        timer = RefreshSeconds;
        var map = Minimap.instance;
        if (map == null)
        {
            // Without a minimap the pins cannot be removed, so only the bookkeeping is dropped;
            // the pins are rebuilt on the next tick that finds a map.
            Pins.Clear();
            return;
        }
        var myClan = ClanClient.Me?.ClanId ?? 0;
        bool everyone = ClansConfig.ActivityPinsForEveryone.Value;

        var wanted = new Dictionary<string, Wanted>();
        foreach (var activity in ActivityClient.Active)
        {
            // Unless the pins are set to show for everyone, only your own clan's activities are
            // shown; with no clan (id 0) nothing is.
            if (!everyone && (myClan == 0 || activity.ClanId != myClan))
            {
                continue;
            }

            string clan = ClanClient.Clan(activity.ClanId)?.Name ?? "";
            if (activity.Type == ActivityType.WorldBoss)
            {
                if (activity.Totem != ZDOID.None)
                {
                    wanted["boss:" + activity.Id] = new Wanted { Position = activity.TotemPos, Type = Minimap.PinType.Boss, Label = Label("$clans_pin_world_boss", clan) };
                }
            }
            else if (activity.Type == ActivityType.Race)
            {
                if (activity.Totem != ZDOID.None)
                {
                    wanted["start:" + activity.Id] = new Wanted { Position = activity.TotemPos, Type = Minimap.PinType.Hildir1, Label = Label("$clans_pin_race_start", clan) };
                }
                if (activity.Dest != ZDOID.None)
                {
                    wanted["dest:" + activity.Id] = new Wanted { Position = activity.DestPos, Type = Minimap.PinType.Hildir3, Label = Label("$clans_pin_race_destination", clan) };
                }
            }
        }

        var stale = new List<string>();
        foreach (var shown in Pins)
        {
            // A moved or relabelled pin is removed here and then re-added below under the same
            // key, because the loop below adds only keys that are missing.
            if (!wanted.TryGetValue(shown.Key, out var keep)
                || Vector3.Distance(keep.Position, shown.Value.m_pos) > 1f
                || shown.Value.m_name != keep.Label)
            {
                stale.Add(shown.Key);
            }
        }
        foreach (var key in stale)
        {
            map.RemovePin(Pins[key]);
            Pins.Remove(key);
        }

        foreach (var entry in wanted)
        {
            if (!Pins.ContainsKey(entry.Key))
            {
                Pins[entry.Key] = map.AddPin(entry.Value.Position, entry.Value.Type, entry.Value.Label, false, false, 0L, default);
            }
        }
    }

    private static string Label(string token, string clan)
    {
        string text = Localization.instance.Localize(token);
        // With clan "Wolves" the label is the localized token followed by ": Wolves"; with no clan
        // name it is the token alone.
        return string.IsNullOrEmpty(clan) ? text : text + ": " + clan;
    }

    internal static void Reset()
    {
        if (Minimap.instance != null)
        {
            foreach (var pin in Pins.Values)
            {
                Minimap.instance.RemovePin(pin);
            }
        }
        Pins.Clear();
        timer = 0f;
    }

    private struct Wanted
    {
        internal Vector3 Position;
        internal Minimap.PinType Type;
        internal string Label;
    }
}
