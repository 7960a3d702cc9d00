/*
 * Holds the names shared by the clan pieces and events: totem and chest prefab names, keys for
 * values stored on network objects and on items, and the banner and guild feast variants. It also
 * holds the totem placer's ranges and each totem kind's prefab and flat-ground footprint. The
 * variant lookups search their fixed arrays in order and return null when nothing matches.
 */
using System;
using Clans.Client;
using Clans.Server.Model;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Clans.Gameplay;

// The prefab names and ZDO keys the clan pieces and events are built from.
internal static class ClansPrefabs
{
    internal const string RaceStart = "Clans_Totem_RaceStart";
    internal const string RaceEnd = "Clans_Totem_RaceEnd";
    internal const string WorldBoss = "Clans_Totem_WorldBoss";

    // race chest tiers
    internal const int RaceTiers = 3;

    /// <summary>
    /// These are keys for values stored on a piece's network object. RaceIdData and RaceSerialData
    /// below are keys in an item's custom data instead.
    /// </summary>
    internal const string ActivityKey = "clans_activity";
    internal const string KindKey = "clans_kind";
    internal const string ClanKey = "clans_clan";
    internal const string SnappedKey = "clans_snapped";
    internal const string BiomeKey = "clans_biome";
    internal const string FortressStartedKey = "clans_vf_started";
    internal const string FortressHandleKey = "clans_vf_handle";
    internal const string PortalsKey = "clans_portals";
    internal const string RaceIdData = "clans_race";
    internal const string RaceSerialData = "clans_serial";

    /// <summary>
    /// Appends the tier number to the prefix, so tier 2 gives "Clans_RaceChest_2". With RaceTiers
    /// 3, the tiers are 0 to 2.
    /// </summary>
    internal static string RaceChest(int tier) => RaceChestPrefix + tier;

    /// <summary>
    /// Ties a clan banner prefab to the vanilla banner it is based on, its colour and its
    /// FabricBottomV value. Name builds the localization token from the colour, for example
    /// "$clans_banner_blue".
    /// </summary>
    internal sealed class BannerVariant
    {
        internal readonly string Prefab;       // "Clans_Banner_Blue"
        internal readonly string Base;         // the vanilla banner it decorates
        internal readonly string Colour;       // "blue"
        internal readonly float FabricBottomV; // where this prefab's cloth ends

        internal BannerVariant(string prefab, string vanilla, string colour, float fabricBottomV)
        {
            Prefab = prefab;
            Base = vanilla;
            Colour = colour;
            FabricBottomV = fabricBottomV;
        }

        internal string Name => "$clans_banner_" + Colour;
    }

    internal static readonly BannerVariant[] Banners =
    {
        new("Clans_Banner",        "piece_banner11", "white",  0.31f),
        new("Clans_Banner_Black",  "piece_banner01", "black",  0.31f),
        new("Clans_Banner_Blue",   "piece_banner02", "blue",   0.31f),
        new("Clans_Banner_Red",    "piece_banner04", "red",    0.31f),
        new("Clans_Banner_Green",  "piece_banner05", "green",  0.31f),
        new("Clans_Banner_Yellow", "piece_banner08", "yellow", 0.46f),
        new("Clans_Banner_Orange", "piece_banner10", "orange",    0.31f),
    };

    /// <summary>
    /// Matches the prefab name exactly and case-sensitively; any other prefab gives null.
    /// </summary>
    internal static BannerVariant? BannerOf(string prefab)
    {
        foreach (BannerVariant variant in Banners)
        {
            if (variant.Prefab == prefab)
            {
                return variant;
            }
        }

        return null;
    }

    // one guild feast piece per biome; `$clans_feast_*` localizes the names
    internal sealed class GuildFeastVariant
    {
        internal readonly string Biome;
        internal readonly string Base;
        internal readonly string Prefab;     // "Clans_GuildFeast_Meadows"
        internal GuildFeastVariant(string biome, string vanilla)
        {
            Biome = biome;
            Base = vanilla;
            // The prefab name keeps the biome as given, as in "Clans_GuildFeast_BlackForest",
            // while Name lowercases it to "$clans_feast_blackforest".
            Prefab = "Clans_GuildFeast_" + biome;
        }

        internal string Name => "$clans_feast_" + Biome.ToLowerInvariant();
    }

    internal static GuildFeastVariant? GuildFeastOf(string biome)
    {
        foreach (GuildFeastVariant variant in GuildFeasts)
        {
            // Unlike BannerOf, biome matching ignores case, so "swamp" finds the Swamp feast.
            if (string.Equals(variant.Biome, biome, StringComparison.OrdinalIgnoreCase))
            {
                return variant;
            }
        }
        return null;
    }

    internal static readonly GuildFeastVariant[] GuildFeasts =
    {
        new("Meadows", "FeastMeadows"),
        new("BlackForest", "FeastBlackforest"),
        new("Swamp", "FeastSwamps"),
        new("Ocean", "FeastOceans"),
        new("Mountain", "FeastMountains"),
        new("Plains", "FeastPlains"),
        new("Mistlands", "FeastMistlands"),
        new("Ashlands", "FeastAshlands"),
        new("DeepNorth", "FeastDeepNorth"),
    };

    internal const string RaceChestPrefix = "Clans_RaceChest_";

    internal const string Placer = "Clans_TotemPlacer";

    internal const float PlacerRadius = 30f;
    internal static readonly float[] PlacerRounds = { 1f, 2f, 4f };
    /// <summary>
    /// Uses the last round, so the reach is 30 × 4 = 120.
    /// </summary>
    internal static float PlacerReach => PlacerRadius * PlacerRounds[PlacerRounds.Length - 1];

    // ---- totems ---------------------------------------------------------

    internal enum TotemKind
    {
        /// <summary>
        /// These values are stored as ints on a totem's network object, so renumbering them would
        /// change the kind of totems already placed.
        /// </summary>
        RaceStart = 0,
        RaceEnd = 1,
        WorldBoss = 2,
    }

    /// <summary>
    /// Any value other than RaceStart or RaceEnd maps to the world boss prefab.
    /// </summary>
    internal static string TotemPrefab(TotemKind kind) => kind switch
    {
        TotemKind.RaceStart => RaceStart,
        TotemKind.RaceEnd => RaceEnd,
        _ => WorldBoss,
    };

    // the radius and height the ground below a totem must be flat across
    internal static void Footprint(TotemKind kind, out float radius, out float height)
    {
        // Race end totems need a radius of 3 and the others 2.5; every kind needs a height of 4.
        radius = kind == TotemKind.RaceEnd ? 3f : 2.5f;
        height = 4f;
    }
}
