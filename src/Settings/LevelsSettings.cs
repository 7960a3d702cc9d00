/*
 * Holds the clan level table, where Levels[i] describes level i + 1: its experience threshold,
 * member cap, treasury and item costs, and experience sharing. BuildDefaults builds ten levels
 * from parallel arrays. Validate rejects an empty table, forces level 1 to need no experience,
 * warns when thresholds fail to climb, clamps the numbers and cleans each level's items with
 * CleanItems, which FeastsSettings also calls. At run time LevelFor turns an experience total into
 * a level, and Get turns a level into its definition, clamping levels that are out of range.
 */
using Clans.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using UnityEngine;
using YamlDotNet.Serialization;

namespace Clans.Settings
{
    /// <summary>
    /// Clan progression: experience thresholds, member caps, treasury and resource costs,
    /// and experience sharing per level.
    /// </summary>
    public class LevelsSettings
    {
        /// <summary>
        /// LevelFor expects XpRequired to rise from one entry to the next.
        /// </summary>
        public List<ClanLevelDef> Levels { get; set; } = new List<ClanLevelDef>();

        internal static LevelsSettings BuildDefaults()
        {
            // The arrays are parallel and indexed by level minus one; the loop runs over
            // xp.Length, so each array needs as many entries as xp (ten each).
            int[] xp = { 0, 1000, 2500, 5000, 8500, 13000, 19000, 26000, 35000, 50000 };
            int[] members = { 10, 12, 15, 18, 20, 25, 30, 35, 40, 50 };
            int[] cost = { 0, 250, 500, 1000, 1500, 2500, 3500, 5000, 7500, 10000 };
            float[] shareFraction = { 0.25f, 0.27f, 0.30f, 0.32f, 0.35f, 0.37f, 0.40f, 0.42f, 0.45f, 0.50f };
            float[] shareRange = { 50f, 55f, 60f, 65f, 70f, 75f, 80f, 90f, 100f, 120f };
            // The first dictionary is empty, so level 1 costs no items.
            var resources = new[]
            {
                new Dictionary<string, int>(),
                new Dictionary<string, int>
                {
                    { "Wood", 200 },
                    { "Stone", 150 },
                    { "Resin", 50 },
                    { "DeerHide", 20 }
                },
                new Dictionary<string, int>
                {
                    { "FineWood", 150 },
                    { "RoundLog", 100 },
                    { "Bronze", 30 },
                    { "TrollHide", 10 }
                },
                new Dictionary<string, int>
                {
                    { "ElderBark", 100 },
                    { "Iron", 50 },
                    { "Guck", 20 },
                    { "WitheredBone", 20 }
                },
                new Dictionary<string, int>
                {
                    { "Silver", 50 },
                    { "WolfPelt", 30 },
                    { "Obsidian", 50 },
                    { "Crystal", 20 }
                },
                new Dictionary<string, int>
                {
                    { "BlackMetal", 50 },
                    { "LinenThread", 50 },
                    { "Tar", 30 },
                    { "LoxPelt", 15 }
                },
                new Dictionary<string, int>
                {
                    { "YggdrasilWood", 100 },
                    { "Eitr", 30 },
                    { "Carapace", 40 },
                    { "BlackCore", 10 }
                },
                new Dictionary<string, int>
                {
                    { "Blackwood", 100 },
                    { "FlametalNew", 30 },
                    { "AskHide", 30 },
                    { "CeramicPlate", 40 }
                },
                new Dictionary<string, int>
                {
                    { "FlametalNew", 60 },
                    { "CharredBone", 50 },
                    { "MorgenSinew", 10 },
                    { "Eitr", 60 }
                },
                new Dictionary<string, int>
                {
                    { "FlametalNew", 100 },
                    { "BlackCore", 20 },
                    { "MorgenHeart", 5 },
                    { "CeramicPlate", 80 }
                }
            };

            var defaults = new LevelsSettings();
            for (int i = 0; i < xp.Length; i++)
            {
                // XpShareAnyDistance is true from index 4, which covers levels 5 to 10.
                defaults.Levels.Add(new ClanLevelDef
                {
                    XpRequired = xp[i],
                    MaxMembers = members[i],
                    TreasuryCost = cost[i],
                    Resources = resources[i],
                    XpShareFraction = shareFraction[i],
                    XpShareRange = shareRange[i],
                    XpShareAnyDistance = i >= 4
                });
            }
            return defaults;
        }

        internal static ValidationReport Validate(LevelsSettings next, LevelsSettings previous)
        {
            var report = new ValidationReport();
            if (next.Levels == null || next.Levels.Count == 0)
            {
                // There is no way to continue progression without level definitions.
                return report.Error("Levels is empty; at least level 1 is needed");
            }
            // Null entries are removed before any indexing, and this can leave the list empty, so
            // it is checked a second time.
            next.Levels.RemoveAll(l => l == null);
            if (next.Levels.Count == 0)
            {
                return report.Error("Levels is empty; at least level 1 is needed");
            }
            if (next.Levels[0].XpRequired != 0)
            {
                // Every clan starts at level 1, so level 1 needs no experience.
                report.Warn($"level 1 needs {next.Levels[0].XpRequired} experience; it should be 0, so 0 is used.");
                next.Levels[0].XpRequired = 0;
            }

            // Item names are only checked once the game's item database is loaded.
            bool checkItems = ZNetScene.instance != null && ObjectDB.instance != null;

            for (int i = 0; i < next.Levels.Count; i++)
            {
                ClanLevelDef level = next.Levels[i];
                // Thresholds that fail to climb are only reported, never reordered. With
                // thresholds 0, 1000 and 800, 900 xp gives level 1 and 1200 xp gives level 3.
                if (i > 0 && level.XpRequired <= next.Levels[i - 1].XpRequired)
                {
                    report.Warn($"level {i + 1} needs no more experience than level {i}; levels should climb.");
                }
                if (level.TreasuryCost < 0)
                {
                    level.TreasuryCost = 0;
                }
                if (level.XpShareFraction < 0f || level.XpShareFraction > 1f)
                {
                    report.Warn($"level {i + 1} has XpShareFraction {level.XpShareFraction}; it must be 0 - 1.");
                    // For example, 1.5 becomes 1 and -0.2 becomes 0.
                    level.XpShareFraction = Mathf.Clamp01(level.XpShareFraction);
                }
                if (level.XpShareRange < 0f)
                {
                    level.XpShareRange = 0f;
                }
                // The cleaned dictionary replaces the original, and a null Resources becomes an
                // empty one.
                level.Resources = CleanItems(report, $"level {i + 1} Resources", level.Resources, checkItems);
            }

            return report;
        }

        // Drops blank names and non-positive amounts, and warns about names that are no item
        // in the game.
        internal static Dictionary<string, int> CleanItems(ValidationReport report, string where, Dictionary<string, int> items, bool checkItems)
        {
            // Names are trimmed, so " Wood " and "Wood" end up as one key, which holds whichever
            // was seen last. Unknown names are warned about but still kept, and a null input
            // returns an empty dictionary.
            var cleaned = new Dictionary<string, int>();
            if (items == null)
            {
                return cleaned;
            }
            foreach (var item in items)
            {
                string name = (item.Key ?? "").Trim();
                if (name.Length == 0 || item.Value <= 0)
                {
                    continue;
                }
                // checkItems is true only when ObjectDB.instance exists, so this call has an
                // instance to use.
                if (checkItems && ObjectDB.instance.GetItemPrefab(name) == null)
                {
                    report.Warn($"{where} has '{name}', which is no item in this game (names are prefab names and case matters).");
                }
                cleaned[name] = item.Value;
            }
            return cleaned;
        }

        internal int LevelFor(long xp)
        {
            // Levels are sorted ascending; stop at the first threshold this xp doesn't reach.
            int level = 1;
            // With the defaults, 2600 xp reaches 1000 (level 2) and 2500 (level 3), then stops at
            // 5000, giving 3. Negative xp, or a table of one level, gives 1.
            for (int i = 1; i < Levels.Count; i++)
            {
                if (xp < Levels[i].XpRequired)
                {
                    break;
                }
                level = i + 1;
            }
            return level;
        }

        internal ClanLevelDef Get(int level)
        {
            // An empty table yields a new, unstored definition with the class defaults.
            if (Levels.Count == 0)
            {
                return new ClanLevelDef();
            }
            // Out-of-range levels read as the lowest or highest definition.
            int index = level - 1;
            // With ten levels, level 0 reads Levels[0] and level 15 reads Levels[9].
            if (index < 0)
            {
                index = 0;
            }
            if (index >= Levels.Count)
            {
                index = Levels.Count - 1;
            }
            return Levels[index];
        }

        /// <summary>
        /// This is 0 only for an empty table, which Validate rejects.
        /// </summary>
        internal int MaxLevel => Levels.Count;

        // Every resource item the levels configuration mentions.
        internal IEnumerable<string> ResourceItems()
        {
            // Each name is listed once; FlametalNew, for example, is used by three default levels.
            return Levels.Where(l => l.Resources != null).SelectMany(l => l.Resources.Keys).Distinct();
        }
    }

    /// <summary>
    /// One level's definition; a field missing from the file keeps the initializer shown here.
    /// </summary>
    public class ClanLevelDef
    {
        public int XpRequired { get; set; }

        [DefaultValue(10)]
        public int MaxMembers { get; set; } = 10;

        public int TreasuryCost { get; set; }

        public Dictionary<string, int> Resources { get; set; } = new Dictionary<string, int>();

        [DefaultValue(0.25f)]
        public float XpShareFraction { get; set; } = 0.25f;

        [DefaultValue(50f)]
        public float XpShareRange { get; set; } = 50f;

        /// <summary>
        /// Defaults to false; BuildDefaults turns it on from level 5.
        /// </summary>
        public bool XpShareAnyDistance { get; set; }
    }
}
