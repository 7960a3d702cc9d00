/*
 * Builds, splits and tests ClanPermission flag sets and derives the set a member actually holds
 * from rank index and config.
 */
using System;
using System.Collections.Generic;
using Clans.Settings;

namespace Clans.Core;

internal static class ClanPermissions
{
    /// <summary>
    /// Combines every enum value, so a newly added flag is in All without further changes.
    /// </summary>
    internal static readonly ClanPermission All = Combine((ClanPermission[])Enum.GetValues(typeof(ClanPermission)));

    internal static ClanPermission Combine(IEnumerable<ClanPermission> flags)
    {
        ClanPermission result = ClanPermission.None;
        if (flags == null) return result;
        foreach (var flag in flags)
            result |= flag;
        return result;
    }

    internal static List<ClanPermission> Split(ClanPermission value)
    {
        var result = new List<ClanPermission>();
        foreach (ClanPermission flag in Enum.GetValues(typeof(ClanPermission)))
        {
            if (flag == ClanPermission.None) continue;
            // A flag is listed only when all its bits are set; None is skipped since every value
            // contains it.
            if ((value & flag) == flag) result.Add(flag);
        }
        return result;
    }

    internal static bool Has(this ClanPermission value, ClanPermission flag) => (value & flag) == flag;

    /// <summary>
    /// What a member may actually do. Leader (index 0) gets every permission; other ranks get what is stored.
    /// Treasury withdrawal is removed for everyone while ClansConfig disables it.
    /// </summary>
    internal static ClanPermission Effective(int rankIndex, ClanPermission stored)
    {
        ClanPermission result = rankIndex == 0 ? All : stored;
        if (!ClansConfig.TreasuryWithdrawEnabled.Value)
            result &= ~ClanPermission.TreasuryWithdraw;
        return result;
    }

    /// <summary>
    /// Builds a localization key from the flag name, e.g. TreasuryWithdraw gives
    /// $clans_perm_treasurywithdraw.
    /// </summary>
    internal static string Token(ClanPermission flag) => "$clans_perm_" + flag.ToString().ToLowerInvariant();
}
