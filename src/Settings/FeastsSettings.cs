/*
 * Configures guild feasts: how long their food and the feast itself last, and one definition per
 * biome with food stats, minimum clan level and cost. BuildDefaults ships nine feasts through the
 * Feast helper, which folds the food items and a coin amount into one Cost dictionary. Validate
 * clamps the durations and stats, drops entries whose biome ClansPrefabs does not resolve or that
 * repeat a biome, and cleans each Cost with LevelsSettings.CleanItems. Find then looks a feast up
 * by biome without regard to case.
 */
using Clans.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using YamlDotNet.Serialization;

namespace Clans.Settings
{
    /// <summary>
    /// Guild feasts: a biome's worth of food, paid for by the clan treasury, with its own
    /// food stats and the clan level it needs. The mod ships a feast for every biome the
    /// game has; add more or retune any of them here.
    /// </summary>
    public class FeastsSettings
    {
        /// <summary>
        /// Validate raises both minute settings to 1 when they are below it.
        /// </summary>
        [DefaultValue(30)]
        public int FoodMinutes { get; set; } = 30;

        [DefaultValue(30)]
        public int LifetimeMinutes { get; set; } = 30;

        /// <summary>
        /// After Validate, each biome appears at most once, spelled as the matching ClansPrefabs
        /// variant spells it.
        /// </summary>
        public List<GuildFeastDef> Feasts { get; set; } = new List<GuildFeastDef>();

        internal static FeastsSettings BuildDefaults()
        {
            // The arguments are biome, minimum clan level, health, stamina, eitr and coin cost,
            // followed by the food items.
            return new FeastsSettings
            {
                Feasts = new List<GuildFeastDef>
                {
                    Feast("Meadows", 1, 40, 40, 5, 500,
                        ("CookedMeat", 10), ("CookedDeerMeat", 10), ("Carrot", 20)),
                    Feast("BlackForest", 2, 40, 40, 10, 750,
                        ("CookedDeerMeat", 10), ("CookedBjornMeat", 10), ("Carrot", 30)),
                    Feast("Swamp", 3, 40, 40, 15, 1000,
                        ("CookedMeat", 15), ("NeckTailGrilled", 15), ("Turnip", 30)),
                    Feast("Ocean", 3, 50, 50, 20, 1000,
                        ("SerpentMeatCooked", 5), ("FishCooked", 15), ("Turnip", 30)),
                    Feast("Mountain", 4, 50, 50, 25, 1500,
                        ("CookedWolfMeat", 15), ("Onion", 30), ("Turnip", 20)),
                    Feast("Plains", 5, 60, 60, 30, 2000,
                        ("CookedLoxMeat", 10), ("CookedChickenMeat", 10), ("Barley", 40), ("Onion", 20)),
                    Feast("Mistlands", 6, 70, 70, 38, 3000,
                        ("CookedHareMeat", 10), ("CookedBugMeat", 10), ("MushroomJotunPuffs", 30), ("MushroomMagecap", 20)),
                    Feast("Ashlands", 8, 80, 80, 43, 4000,
                        ("CookedAsksvinMeat", 15), ("CookedVoltureMeat", 10), ("MushroomJotunPuffs", 30), ("MushroomMagecap", 30)),
                    Feast("DeepNorth", 10, 90, 90, 48, 5000,
                        ("CookedMooseMeat", 15), ("CookedSealBlubber", 10), ("Kale", 30), ("Oat", 30))
                }
            };
        }

        /// <summary>
        /// Meadows, for example, gets the Cost {CookedMeat: 10, CookedDeerMeat: 10, Carrot: 20,
        /// Coins: 500}. A repeated item keeps its last amount, and Coins is written last, so coins
        /// win over a food entry with the same name.
        /// </summary>
        private static GuildFeastDef Feast(string biome, int level, float health, float stamina, float eitr, int coins, params (string item, int amount)[] food)
        {
            var cost = new Dictionary<string, int>();
            foreach ((string item, int amount) in food)
            {
                cost[item] = amount;
            }
            cost["Coins"] = coins;

            return new GuildFeastDef
            {
                Biome = biome,
                MinClanLevel = level,
                Health = health,
                Stamina = stamina,
                Eitr = eitr,
                Cost = cost
            };
        }

        internal static ValidationReport Validate(FeastsSettings next, FeastsSettings previous)
        {
            var report = new ValidationReport();

            if (next.FoodMinutes < 1)
            {
                report.Warn($"FoodMinutes must be at least 1; using 1.");
                next.FoodMinutes = 1;
            }
            if (next.LifetimeMinutes < 1)
            {
                report.Warn($"LifetimeMinutes must be at least 1; using 1.");
                next.LifetimeMinutes = 1;
            }

            if (next.Feasts == null)
            {
                next.Feasts = new List<GuildFeastDef>();
            }

            // Item names are looked up only when both game instances exist; before that CleanItems
            // just drops blank names and amounts below one.
            bool checkItems = ZNetScene.instance != null && ObjectDB.instance != null;
            var seen = new HashSet<string>();
            var clean = new List<GuildFeastDef>();
            foreach (GuildFeastDef feast in next.Feasts)
            {
                if (feast == null)
                {
                    continue;
                }
                // This resolves the configured text to a known feast variant; a null result means
                // the biome is left out.
                global::Clans.Gameplay.ClansPrefabs.GuildFeastVariant variant = global::Clans.Gameplay.ClansPrefabs.GuildFeastOf(feast.Biome);
                if (variant == null)
                {
                    report.Warn($"Feasts has Biome '{feast.Biome}', which is none of {string.Join(", ", global::Clans.Gameplay.ClansPrefabs.GuildFeasts.Select(f => f.Biome))}; it is left out.");
                    continue;
                }
                // Repeats are detected on the resolved variant's Biome, not on the raw text.
                if (!seen.Add(variant.Biome))
                {
                    report.Warn($"Feasts lists {variant.Biome} twice; only the first is used.");
                    continue;
                }

                // Stores the variant's own spelling so that later lookups and messages use one
                // name.
                feast.Biome = variant.Biome;
                if (feast.MinClanLevel < 1)
                {
                    feast.MinClanLevel = 1;
                }
                if (feast.Health < 0f)
                {
                    feast.Health = 0f;
                }
                if (feast.Stamina < 0f)
                {
                    feast.Stamina = 0f;
                }
                if (feast.Eitr < 0f)
                {
                    feast.Eitr = 0f;
                }
                // A feast whose stats are all zero is still kept; the message only warns about it.
                if (!feast.GivesFood)
                {
                    report.Warn($"the {variant.Biome} feast gives no health, stamina or eitr; it gives what the vanilla feast does.");
                }
                feast.Cost = LevelsSettings.CleanItems(report, $"the {variant.Biome} feast's Cost", feast.Cost, checkItems);
                clean.Add(feast);
            }
            // The cleaned list replaces the configured one, without null, unknown or repeated
            // entries.
            next.Feasts = clean;

            return report;
        }

        // the biome's feast, or null when none listed one
        internal GuildFeastDef Find(string biome)
        {
            // Returns the first feast whose Biome matches, ignoring case.
            return Feasts.FirstOrDefault(f => string.Equals(f.Biome, biome, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// One feast entry; Cost maps item names to amounts and includes Coins in the defaults.
    /// </summary>
    public class GuildFeastDef
    {
        public string Biome { get; set; } = "";

        [DefaultValue(1)]
        public int MinClanLevel { get; set; } = 1;

        public float Health { get; set; }
        public float Stamina { get; set; }
        public float Eitr { get; set; }

        public Dictionary<string, int> Cost { get; set; } = new Dictionary<string, int>();

        /// <summary>
        /// After Validate's clamping, false means all three stats are zero.
        /// </summary>
        internal bool GivesFood => Health > 0f || Stamina > 0f || Eitr > 0f;
    }
}
