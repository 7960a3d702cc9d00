using System;
using BepInEx.Bootstrap;

namespace Clans.Compat;

/// <summary>
/// Which optional world-reward mods this install has, by plugin GUID. Hard references to
/// these assemblies would make Clans require them; everything else here degrades gracefully.
/// </summary>
internal static class ModPresence
{
    internal const string StarLevelSystemGuid = "MidnightsFX.StarLevelSystem";
    internal const string EpicLootGuid = "randyknapp.mods.epicloot";
    internal const string ValheimFortressGuid = "MidnightsFX.ValheimFortress";
    internal const string GroupsGuid = "org.bepinex.plugins.groups";
    internal const string GuildsGuid = "org.bepinex.plugins.guilds";
    internal const string AugaGuid = "randyknapp.mods.auga";
    internal const string ChatterGuid = "redseiko.valheim.chatter";

    /// <summary>
    /// Each value is a single bit, so several can be combined in one Capability.
    /// </summary>
    [Flags]
    internal enum Capability
    {
        None = 0,
        StarLevelSystem = 1,
        EpicLoot = 2,
        ValheimFortress = 4,
        Auga = 32,
        Chatter = 64,
    }

    /// <summary>The roles a world boss needs rewards through.</summary>
    internal const Capability WorldBossNeeds = Capability.StarLevelSystem | Capability.EpicLoot | Capability.ValheimFortress;

    private static bool checkedOnce;
    private static Capability local;

    /// <summary>Resets the cached check so the next read looks for the mods again.</summary>
    internal static void Init()
    {
        // Only the flag is cleared; the mods are checked again on the next Local read.
        checkedOnce = false;
    }

    internal static Capability Local
    {
        get
        {
            if (!checkedOnce)
            {
                // The result is cached, so plugins loaded after the first read are not seen until
                // Init runs.
                checkedOnce = true;
                local = Capability.None;
                if (Has(StarLevelSystemGuid)) { local |= Capability.StarLevelSystem; }
                if (Has(EpicLootGuid)) { local |= Capability.EpicLoot; }
                if (Has(ValheimFortressGuid)) { local |= Capability.ValheimFortress; }
                if (Has(AugaGuid)) { local |= Capability.Auga; }
                if (Has(ChatterGuid)) { local |= Capability.Chatter; }
            }
            return local;
        }
    }

    /// <summary>
    /// Every requested bit must be present. With Local = EpicLoot|Auga, Is(EpicLoot) is true and
    /// Is(WorldBossNeeds) is false.
    /// </summary>
    internal static bool Is(Capability capability) => (Local & capability) == capability;

    internal static Capability ServerCapabilities() => Local;

    /// <summary>
    /// A null plugin table counts as the mod being absent.
    /// </summary>
    private static bool Has(string guid) => Chainloader.PluginInfos != null
                                            && Chainloader.PluginInfos.ContainsKey(guid);
}
