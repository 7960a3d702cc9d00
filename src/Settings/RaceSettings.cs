/*
 * Describes the chest race activity: the weighted chest tiers, how many chests are hidden per
 * member at each difficulty, how far away and in which biomes they go, the time limit and the
 * rewards per difficulty. BuildDefaults supplies a complete set. Validate repairs a loaded set in
 * place from those defaults and logs each repair on the shared report.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace Clans.Settings
{
    public class RaceSettings
    {
        /// <summary>
        /// The attribute only carries metadata for serializers that read it; the initializer is
        /// what actually sets the value.
        /// </summary>
        [DefaultValue(true)]
        public bool Enabled { get; set; } = true;
        /// <summary>Weighted chest tiers, each with its base chest prefab.</summary>
        public List<RaceTier> Tiers { get; set; } = new();
        /// <summary>Chests hidden per clan member, by difficulty.</summary>
        public List<float> ChestsPerMember { get; set; } = new();
        /// <summary>Hiding distance as a fraction, between 0 and 1.</summary>
        public float DistanceFraction { get; set; }
        /// <summary>Floor for the hiding distance.</summary>
        public float MinDistance { get; set; }
        public List<Heightmap.Biome> AllowedBiomes { get; set; } = new();
        /// <summary>Time limit in minutes.</summary>
        [DefaultValue(90)]
        public int TimeLimitMinutes { get; set; } = 90;
        public List<ActivityReward> Rewards { get; set; } = new();

        /// <summary>
        /// Tier weights are relative to one another; in these defaults they add up to 600.
        /// </summary>
        internal static RaceSettings BuildDefaults() => new()
        {
            Enabled = true,
            Tiers = new()
            {
                new RaceTier { Name = "Light", BasePrefab = "chest_hildir1", Weight = 100 },
                new RaceTier { Name = "Medium", BasePrefab = "chest_hildir2", Weight = 200 },
                new RaceTier { Name = "Heavy", BasePrefab = "chest_hildir3", Weight = 300 }
            },
            ChestsPerMember = new() { 1f, 2f, 3f },
            DistanceFraction = 0.25f,
            MinDistance = 1500f,
            AllowedBiomes = new() { Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Plains },
            TimeLimitMinutes = 90,
            Rewards = new()
            {
                new ActivityReward { ClanXp = 400, TreasuryCoins = 200, ParticipantCoins = 30 },
                new ActivityReward { ClanXp = 800, TreasuryCoins = 400, ParticipantCoins = 60 },
                new ActivityReward { ClanXp = 1600, TreasuryCoins = 800, ParticipantCoins = 120 }
            }
        };

        /// <summary>
        /// Only the three lists, the biome list and the distance fraction are checked; Enabled,
        /// MinDistance and TimeLimitMinutes are kept as loaded.
        /// </summary>
        internal void Validate(ValidationReport report, RaceSettings defaults)
        {
            // Tiers go through the per-difficulty check as well, so fewer than three tiers fall
            // back to the three default tiers.
            Tiers = ActivitiesSettings.PerDifficulty(report, "Race.Tiers", Tiers, defaults.Tiers);
            ChestsPerMember = ActivitiesSettings.PerDifficulty(report, "Race.ChestsPerMember", ChestsPerMember, defaults.ChestsPerMember);
            Rewards = ActivitiesSettings.PerDifficulty(report, "Race.Rewards", Rewards, defaults.Rewards);
            if (AllowedBiomes == null || AllowedBiomes.Count == 0)
            {
                report.Warn("Race.AllowedBiomes is empty; using the defaults.");
                AllowedBiomes = defaults.AllowedBiomes;
            }
            // The accepted range is above 0 up to and including 1: 0 and 1.5 are both replaced by
            // the default 0.25, while 1 is kept.
            if (DistanceFraction <= 0 || DistanceFraction > 1)
            {
                report.Warn($"Race.DistanceFraction {DistanceFraction} is outside 0-1; using {defaults.DistanceFraction}.");
                DistanceFraction = defaults.DistanceFraction;
            }
        }
    }

    public class RaceTier
    {
        public string Name { get; set; } = "";
        /// <summary>Base chest prefab for this tier.</summary>
        public string BasePrefab { get; set; } = "";
        /// <summary>
        /// A newly constructed tier starts at 200, the same weight as the default Medium tier.
        /// </summary>
        [DefaultValue(200f)]
        public float Weight { get; set; } = 200;
    }
}
