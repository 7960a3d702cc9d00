/*
 * Configures the trophy hunt activity: per-difficulty target and kill counts, boss settings, and
 * each biome's creature pool along with the boss key that unlocks it. BuildDefaults returns a full
 * set whose biome pools form a chain, where each biome after Meadows needs the key of the previous
 * biome's boss. Validate repairs the three per-difficulty lists and the biome list in place from
 * the defaults, adding a warning to the shared report for each replacement.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Clans.Settings
{
    public class TrophyHuntSettings
    {
        [DefaultValue(true)]
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// This list and KillsPerTarget are read per difficulty, and Validate ensures each has at
        /// least three entries.
        /// </summary>
        public List<int> TargetCounts { get; set; } = new();
        public List<int> KillsPerTarget { get; set; } = new();
        /// <summary>
        /// The attribute is serializer metadata carrying the same value the initializer assigns.
        /// </summary>
        [DefaultValue(1)]
        public int BossKills { get; set; } = 1;
        /// <summary>Kills needed for each clan member beyond the first.</summary>
        public float KillsPerExtraMember { get; set; }
        /// <summary>
        /// Validate replaces an empty or null list with all seven default pools.
        /// </summary>
        public List<HuntBiomePool> Biomes { get; set; } = new();
        public List<ActivityReward> Rewards { get; set; } = new();
        /// <summary>Chance of boss targets.</summary>
        public float BossChance { get; set; }
        /// <summary>Highest target share from a single biome.</summary>
        public float HighestBiomeShare { get; set; }

        /// <summary>
        /// The defaults scale with difficulty: Easy asks for 3 targets of 5 kills and Hard for 9
        /// targets of 12 kills, with each reward doubling at every step.
        /// </summary>
        internal static TrophyHuntSettings BuildDefaults() => new()
        {
            Enabled = true,
            TargetCounts = new() { 3, 6, 9 },
            KillsPerTarget = new() { 5, 8, 12 },
            KillsPerExtraMember = 0.5f,
            BossKills = 1,
            BossChance = 0.1f,
            HighestBiomeShare = 0.6f,
            Biomes = new()
            {
                new HuntBiomePool { Biome = global::Heightmap.Biome.Meadows, RequiredKey = "",
                    Creatures = new() { "Boar", "Deer", "Neck", "Greyling" }, Bosses = new() { "Eikthyr" } },
                new HuntBiomePool { Biome = global::Heightmap.Biome.BlackForest, RequiredKey = "defeated_eikthyr",
                    Creatures = new() { "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman", "Troll", "Skeleton" }, Bosses = new() { "gd_king" } },
                new HuntBiomePool { Biome = global::Heightmap.Biome.Swamp, RequiredKey = "defeated_gdking",
                    Creatures = new() { "Draugr", "Draugr_Elite", "Blob", "BlobElite", "Leech", "Wraith", "Surtling", "Abomination" },
                    Bosses = new() { "Bonemass" } },
                new HuntBiomePool { Biome = global::Heightmap.Biome.Mountain, RequiredKey = "defeated_bonemass",
                    Creatures = new() { "Wolf", "Hatchling", "StoneGolem", "Fenring", "Ulv", "Fenring_Cultist" }, Bosses = new() { "Dragon" } },
                new HuntBiomePool { Biome = global::Heightmap.Biome.Plains, RequiredKey = "defeated_dragon",
                    Creatures = new() { "Goblin", "GoblinBrute", "GoblinShaman", "Deathsquito", "Lox", "BlobTar" }, Bosses = new() { "GoblinKing" } },
                new HuntBiomePool { Biome = global::Heightmap.Biome.Mistlands, RequiredKey = "defeated_goblinking",
                    Creatures = new() { "Seeker", "SeekerBrute", "Tick", "Gjall", "Hare" }, Bosses = new() { "SeekerQueen" } },
                new HuntBiomePool { Biome = global::Heightmap.Biome.AshLands, RequiredKey = "defeated_queen",
                    Creatures = new() { "Charred_Melee", "Charred_Archer", "Charred_Mage", "Morgen", "Asksvin", "Volture", "FallenValkyrie", "BlobLava" },
                    Bosses = new() { "Fader" } }
            },
            Rewards = new()
            {
                new ActivityReward { ClanXp = 300, TreasuryCoins = 150, ParticipantCoins = 25 },
                new ActivityReward { ClanXp = 600, TreasuryCoins = 300, ParticipantCoins = 50 },
                new ActivityReward { ClanXp = 1200, TreasuryCoins = 600, ParticipantCoins = 100 }
            }
        };

        /// <summary>
        /// BossKills, BossChance, HighestBiomeShare and KillsPerExtraMember are not range-checked
        /// here and are kept as loaded.
        /// </summary>
        internal void Validate(ValidationReport report, TrophyHuntSettings defaults)
        {
            TargetCounts = ActivitiesSettings.PerDifficulty(report, "TrophyHunt.TargetCounts", TargetCounts, defaults.TargetCounts);
            KillsPerTarget = ActivitiesSettings.PerDifficulty(report, "TrophyHunt.KillsPerTarget", KillsPerTarget, defaults.KillsPerTarget);
            Rewards = ActivitiesSettings.PerDifficulty(report, "TrophyHunt.Rewards", Rewards, defaults.Rewards);
            // Only the list as a whole is checked; the pools inside it are kept as they are, even
            // with empty creature lists.
            if (Biomes == null || Biomes.Count == 0)
            {
                report.Warn("TrophyHunt.Biomes is empty; using the defaults.");
                Biomes = defaults.Biomes;
            }
        }
    }

    public class HuntBiomePool
    {
        public Heightmap.Biome Biome { get; set; }
        /// <summary>Boss key required to unlock the biome. Empty is unlocked.</summary>
        public string RequiredKey { get; set; } = "";
        /// <summary>
        /// Validate does not check these names; they are used as configured.
        /// </summary>
        public List<string> Creatures { get; set; } = new();
        public List<string> Bosses { get; set; } = new();
    }
}
