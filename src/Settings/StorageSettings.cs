using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Clans.Gameplay;

namespace Clans.Settings
{
    /// <summary>
    /// Storage chest config.
    /// </summary>
    public class StorageSettings
    {
        public List<StorageTabDef> SharedTabs { get; set; } = new List<StorageTabDef>();
        public StorageTabDef PersonalTab { get; set; } = new StorageTabDef();

        // Restrict what can be deposited.
        public bool RestrictItems { get; set; } = true;
        public bool AllowUpgradeItems { get; set; } = true;

        [DefaultValue(true)]
        public bool AllowFeastItems { get; set; } = true;

        /// <summary>
        /// Each instance gets its own copy, so edits never touch the shared default array.
        /// </summary>
        public List<string> AllowedItems { get; set; } = new List<string>(DefaultAllowedItems);

        static readonly string[] DefaultAllowedItems =
        {
            "Wood", "FineWood", "RoundLog", "Stone", "Flint", "Resin",
            "LeatherScraps", "DeerHide",
        };

        internal static StorageSettings BuildDefaults()
        {
            // The five shared tabs get dearer and need a higher clan level each step, e.g. 500 at
            // level 1 up to 10000 at level 8.
            return new StorageSettings
            {
                SharedTabs = new List<StorageTabDef>
                {
                    new StorageTabDef { Cost = 500, MinClanLevel = 1 },
                    new StorageTabDef { Cost = 1500, MinClanLevel = 2 },
                    new StorageTabDef { Cost = 3000, MinClanLevel = 4 },
                    new StorageTabDef { Cost = 6000, MinClanLevel = 6 },
                    new StorageTabDef { Cost = 10000, MinClanLevel = 8 },
                },
                PersonalTab = new StorageTabDef { Cost = 2500, MinClanLevel = 3 },
            };
        }

        internal static ValidationReport Validate(StorageSettings next, StorageSettings previous)
        {
            var report = new ValidationReport();
            // A null list becomes empty so the count check below can read it; the edited settings
            // object is changed in place.
            if (next.SharedTabs == null) next.SharedTabs = new List<StorageTabDef>();
            // Only a warning: PersonalTab stays null here.
            if (next.PersonalTab == null) report.Warn("PersonalTab is missing; the personal tab cannot be bought.");

            // A longer or equal list gives no warning; only shrinking is reported, because tabs
            // already bought are kept.
            if (previous != null && previous.SharedTabs != null
                && next.SharedTabs.Count < previous.SharedTabs.Count)
            {
                report.Warn("SharedTabs got shorter. Clans that already bought the "
                            + "removed tabs keep them and their contents.");
            }

            if (next.AllowedItems == null) next.AllowedItems = new List<string>();
            // Blank entries are dropped and the rest trimmed, so the prefab lookup below and the
            // hashes built in Accepts see clean names.
            next.AllowedItems.RemoveAll(string.IsNullOrWhiteSpace);
            for (int i = 0; i < next.AllowedItems.Count; i++) next.AllowedItems[i] = next.AllowedItems[i].Trim();

            // Names are checked only once the scene and object database exist; before that,
            // unknown names go unreported and simply never match.
            if (ZNetScene.instance != null && ObjectDB.instance != null)
            {
                foreach (var name in next.AllowedItems)
                {
                    if (ObjectDB.instance.GetItemPrefab(name) == null)
                        report.Warn("AllowedItems has '" + name
                                    + "', which is no item in this game (names are prefab names and case matters).");
                }
            }
            return report;
        }

        /// <summary>Cached: AcceptedItems() is consulted on every deposit.</summary>
        HashSet<int> allowedHashes;

        /// <summary>Drop the 'allowed' cache. Called before a (re)read
        /// of the item list.</summary>
        internal void ForgetAccepted() => allowedHashes = null;

        /// <summary>Items used as resources for clan levels.</summary>
        internal IEnumerable<string> UpgradeItems()
        {
            return ClansSettings.Levels.ResourceItems();
        }

        /// <summary>Items that feasts cost. Coins excluded.</summary>
        internal IEnumerable<string> FeastItems()
        {
            // Feasts without a cost list are skipped; "Coins" is left out even when a feast costs
            // it.
            return ClansSettings.Feasts.Feasts
                .Where(f => f.Cost != null)
                .SelectMany(f => f.Cost.Keys)
                .Where(name => name != "Coins")
                .Distinct();
        }

        /// <summary>The deposit-allowed item list, from the lists:
        /// AllowedItems always, the upgrade resources and the feast
        /// items when enabled. A name that is no item just won't
        /// match any item.</summary>
        internal IEnumerable<string> AcceptedItems()
        {
            IEnumerable<string> all = AllowedItems ?? Enumerable.Empty<string>();
            if (AllowUpgradeItems) all = all.Concat(UpgradeItems());
            if (AllowFeastItems) all = all.Concat(FeastItems());

            // Duplicates across the three lists collapse here; the hash set would drop them
            // anyway.
            return all.Distinct();
        }

        /// <summary>
        /// Is an item of this prefab hash allowed to go in a storage?
        /// Race chests are never accepted. An unknown item is always
        /// refused once restriction is on.
        /// </summary>
        internal bool Accepts(int prefabHash)
        {
            // The race check comes before RestrictItems, so race chests are refused even with
            // restriction off.
            for (int tier = 0; tier < ClansPrefabs.RaceTiers; tier++)
            {
                if (prefabHash == ClansPrefabs.RaceChest(tier).GetStableHashCode())
                    return false;
            }

            if (!RestrictItems) return true;

            if (allowedHashes == null)
            {
                // Built once per settings object from AcceptedItems(), so later list or flag
                // changes are ignored until ForgetAccepted() clears it.
                allowedHashes = new HashSet<int>(AcceptedItems().Select(name => name.GetStableHashCode()));
            }

            return allowedHashes.Contains(prefabHash);
        }

        /// <summary><c>false</c> for null. </summary>
        internal bool Accepts(ItemDrop.ItemData item)
        {
            // An item without a drop prefab is checked as hash 0, which only passes when
            // restriction is off.
            return item != null && Accepts(item.m_dropPrefab != null
                                               ? item.m_dropPrefab.name.GetStableHashCode()
                                               : 0);
        }
    }

    /// <summary>A buyable storage tab.</summary>
    public class StorageTabDef
    {
        public int Cost { get; set; }
        public int MinClanLevel { get; set; }
    }
}
