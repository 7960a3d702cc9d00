/*
 * Each clan permission is one bit of a uint, so a set of permissions is combined with OR and
 * tested with AND.
 */
using System;

namespace Clans.Core
{
    /// <summary>
    /// Seventeen single bits run from 1 to 65536. For example, Invite | Kick is 6, and None (0) is
    /// the empty set.
    /// </summary>
    [Flags]
    public enum ClanPermission : uint
    {
        None = 0u,
        ManageApplications = 1u,
        Invite = 2u,
        Kick = 4u,
        Promote = 8u,
        Demote = 16u,
        EditInfo = 32u,
        EditEmblem = 64u,
        ManageWar = 128u,
        StartActivities = 256u,
        UpgradeStorage = 512u,
        StorageDeposit = 1024u,
        StorageWithdraw = 2048u,
        TreasuryDonate = 4096u,
        TreasuryWithdraw = 8192u,
        EditRanks = 16384u,
        UpgradeClan = 32768u,
        ClanFeasts = 65536u,
    }
}
