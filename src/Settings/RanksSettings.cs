/*
 * Sets out the rank templates that each new clan starts with, and a cap on their number. The first
 * template is the leader rank and the last is the rank new members join at, so Validate needs at
 * least two templates and keeps both ends when it trims the list to MaxRanks. CreateClanRanks
 * turns the templates into numbered RankDef entries. It grants the leader every permission,
 * whatever its template lists, and marks the first and last ranks as fixed.
 */
using Clans.Core;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using YamlDotNet.Serialization;

namespace Clans.Settings
{
    /// <summary>
    /// Rank templates for new clans.
    /// </summary>
    public class RanksSettings
    {
        /// <summary>
        /// Validate raises values below 2 to 2.
        /// </summary>
        [DefaultValue(8)]
        public int MaxRanks { get; set; } = 8;

        public List<RankTemplate> DefaultRanks { get; set; } = new List<RankTemplate>();

        internal static RanksSettings BuildDefaults()
        {
            // The leader template lists every permission, although CreateClanRanks grants the
            // leader ClanPermissions.All regardless.
            return new RanksSettings
            {
                MaxRanks = 8,
                // The names are localisation keys.
                DefaultRanks = new List<RankTemplate>
                {
                    new RankTemplate { Name = "$clans_rank_leader", Permissions = ClanPermissions.Split(ClanPermissions.All) },
                    new RankTemplate { Name = "$clans_rank_elder", Permissions = new List<ClanPermission> { ClanPermission.ManageApplications, ClanPermission.Invite, ClanPermission.Kick, ClanPermission.Promote, ClanPermission.Demote, ClanPermission.EditInfo, ClanPermission.EditEmblem, ClanPermission.ManageWar, ClanPermission.StartActivities, ClanPermission.UpgradeStorage, ClanPermission.StorageDeposit, ClanPermission.StorageWithdraw, ClanPermission.TreasuryDonate, ClanPermission.UpgradeClan, ClanPermission.ClanFeasts } },
                    new RankTemplate { Name = "$clans_rank_respected", Permissions = new List<ClanPermission> { ClanPermission.ManageApplications, ClanPermission.Invite, ClanPermission.StorageDeposit, ClanPermission.StorageWithdraw, ClanPermission.TreasuryDonate } },
                    new RankTemplate { Name = "$clans_rank_known", Permissions = new List<ClanPermission> { ClanPermission.StorageDeposit, ClanPermission.StorageWithdraw, ClanPermission.TreasuryDonate } },
                    new RankTemplate { Name = "$clans_rank_welp", Permissions = new List<ClanPermission> { ClanPermission.StorageDeposit, ClanPermission.TreasuryDonate } }
                }
            };
        }

        internal static ValidationReport Validate(RanksSettings next, RanksSettings previous)
        {
            var report = new ValidationReport();
            // Fewer than two templates could not give a distinct leader rank and joining rank.
            if (next.DefaultRanks == null || next.DefaultRanks.Count < 2)
            {
                return report.Error("DefaultRanks needs at least two ranks: a leader rank and a rank new members join at");
            }
            if (next.MaxRanks < 2)
            {
                report.Warn($"MaxRanks is {next.MaxRanks}; using 2.");
                next.MaxRanks = 2;
            }
            if (next.DefaultRanks.Count > next.MaxRanks)
            {
                report.Warn($"DefaultRanks has {next.DefaultRanks.Count} ranks but MaxRanks is {next.MaxRanks}; the extra ranks in the middle are dropped.");
                // For example, 10 templates with MaxRanks 8 keep the first 7 and the 10th,
                // dropping the 8th and 9th.
                var kept = next.DefaultRanks.Take(next.MaxRanks - 1).ToList();
                kept.Add(next.DefaultRanks.Last());
                next.DefaultRanks = kept;
            }
            return report;
        }

        internal List<RankDef> CreateClanRanks()
        {
            // Rank Ids are positions counted from 1, so the leader is 1 and the joining rank is
            // DefaultRanks.Count.
            var ranks = new List<RankDef>();
            for (int i = 0; i < DefaultRanks.Count; i++)
            {
                RankTemplate template = DefaultRanks[i];
                bool leader = i == 0;
                bool recruit = i == DefaultRanks.Count - 1;
                // Only the ranks between the leader and the joining rank take their permissions
                // from the template, combined by ClanPermissions.Combine.
                ranks.Add(new RankDef
                {
                    Id = i + 1,
                    Name = template.Name ?? "",
                    Permissions = leader ? ClanPermissions.All : ClanPermissions.Combine(template.Permissions),
                    Fixed = leader || recruit
                });
            }
            return ranks;
        }
    }

    /// <summary>
    /// A rank template's Name may be a localisation key; a null Name becomes an empty string in
    /// CreateClanRanks.
    /// </summary>
    public class RankTemplate
    {
        public string Name { get; set; } = "";

        public List<ClanPermission> Permissions { get; set; } = new List<ClanPermission>();
    }
}
