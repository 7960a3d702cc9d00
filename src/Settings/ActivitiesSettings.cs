/*
 * Holds the activity configuration: difficulty multipliers, the three activity sections and the
 * per-biome magic item pools, along with code to build defaults and to repair a loaded copy.
 * Validate fills any missing or malformed part of the new settings from a freshly built default
 * set and records a warning for most repairs. It then passes the same report and defaults to each
 * section's own Validate. After that, Multiplier and the sections can index their per-difficulty
 * lists at 0 through 2, provided the difficulty goes through Clamp.
 */
using System.Collections.Generic;
namespace Clans.Settings
{
    public class ActivitiesSettings
    {
        /// <summary>
        /// Indexed by difficulty, 0 for Easy through 2 for Hard; Validate requires exactly three
        /// entries.
        /// </summary>
        public List<float> DifficultyMultipliers { get; set; } = new();
        public TrophyHuntSettings TrophyHunt { get; set; } = new();
        public RaceSettings Race { get; set; } = new();
        public WorldBossSettings WorldBoss { get; set; } = new();
        /// <summary>Pool of magic item prefab names per biome.</summary>
        public Dictionary<string, List<string>> MagicItemPools { get; set; } = new();

        /// <summary>
        /// Every call returns new objects, so a caller can change the result without affecting any
        /// other set of defaults.
        /// </summary>
        internal static ActivitiesSettings BuildDefaults() => new()
        {
            MagicItemPools = new Dictionary<string, List<string>>
            {
                ["Meadows"] = new() { "AxeFlint", "SpearFlint", "KnifeFlint", "Club", "Bow", "ShieldWood", "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather" },
                ["BlackForest"] = new() { "AxeBronze", "SwordBronze", "MaceBronze", "SpearBronze", "AtgeirBronze", "BowFineWood", "ShieldBronzeBuckler", "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze", "ArmorTrollLeatherChest" },
                ["Swamp"] = new() { "SwordIron", "MaceIron", "AxeIron", "AtgeirIron", "SpearElderbark", "Battleaxe", "BowHuntsman", "ShieldIronSquare", "ArmorIronChest", "ArmorIronLegs", "HelmetIron" },
                ["Mountain"] = new() { "SwordSilver", "SpearWolfFang", "MaceSilver", "BowDraugrFang", "ShieldSilver", "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake" },
                ["Plains"] = new() { "SwordBlackmetal", "AxeBlackMetal", "AtgeirBlackmetal", "KnifeBlackMetal", "MaceNeedle", "ShieldBlackmetal", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded" },
                ["Mistlands"] = new() { "SwordMistwalker", "AxeJotunBane", "SpearCarapace", "KnifeSkollAndHati", "BowSpineSnap", "CrossbowArbalest", "StaffFireball", "ShieldCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "ArmorMageChest" },
                ["AshLands"] = new() { "SwordNiedhogg", "AxeBerzerkr", "MaceEldner", "SpearSplitner", "BowAshlands", "CrossbowRipper", "StaffClusterbomb", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs", "HelmetAshlandsMediumHood" },
            },
            DifficultyMultipliers = new() { 1f, 2f, 4f },
            TrophyHunt = TrophyHuntSettings.BuildDefaults(),
            Race = RaceSettings.BuildDefaults(),
            WorldBoss = WorldBossSettings.BuildDefaults()
        };

        internal static ValidationReport Validate(ActivitiesSettings next, ActivitiesSettings previous)
        {
            var report = new ValidationReport();
            // Built once per call, so the fallback lists handed to next belong to it alone and are
            // not shared with another settings object.
            var defaults = BuildDefaults();
            // Exactly three entries are required here, while PerDifficulty accepts three or more,
            // so a list of four is replaced too.
            if (next.DifficultyMultipliers == null || next.DifficultyMultipliers.Count != 3)
            {
                report.Warn("DifficultyMultipliers needs three values (Easy, Medium, Hard); using 1, 2, 4.");
                next.DifficultyMultipliers = defaults.DifficultyMultipliers;
            }
            if (next.TrophyHunt == null) { next.TrophyHunt = defaults.TrophyHunt; report.Warn("TrophyHunt is missing; using defaults."); }
            if (next.Race == null) { next.Race = defaults.Race; report.Warn("Race is missing; using defaults."); }
            if (next.WorldBoss == null) { next.WorldBoss = defaults.WorldBoss; report.Warn("WorldBoss is missing; using defaults."); }
            // An empty or null pool map is replaced silently, with no warning added to the report.
            if (next.MagicItemPools == null || next.MagicItemPools.Count == 0) next.MagicItemPools = defaults.MagicItemPools;
            // The null checks above must run first, because these calls are made on the section
            // objects themselves.
            next.TrophyHunt.Validate(report, defaults.TrophyHunt);
            next.Race.Validate(report, defaults.Race);
            next.WorldBoss.Validate(report, defaults.WorldBoss);
            return report;
        }

        /// <summary>The multiplier for a difficulty, clamped to Easy through Hard.</summary>
        internal float Multiplier(int difficulty) => DifficultyMultipliers[Clamp(difficulty)];

        /// <summary>
        /// Maps any integer into 0..2: -1 becomes 0, 5 becomes 2, and 1 stays 1.
        /// </summary>
        internal static int Clamp(int difficulty) => difficulty < 0 ? 0 : difficulty > 2 ? 2 : difficulty;

        /// <summary>Per-difficulty lists need three entries, falling back to the defaults if short.</summary>
        internal static List<T> PerDifficulty<T>(ValidationReport report, string name, List<T> value, List<T> fallback)
        {
            // The list itself is returned rather than a copy, so any entries beyond the third are
            // kept.
            if (value != null && value.Count >= 3) return value;
            report.Warn($"{name} needs three entries (Easy, Medium, Hard); using the defaults.");
            // The caller assigns this back, so a short or null list is swapped for the defaults'
            // list.
            return fallback;
        }
    }
}
