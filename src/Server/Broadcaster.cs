/*
 * Collects change marks and turns them into pushes to clients: the Mark methods set flags or add
 * ids, and Tick calls Flush every half second. Directory and roster go to everyone as full
 * snapshots, each carrying a version that goes up with every broadcast. Account info goes to each
 * marked account that is online, and clan detail goes to that clan's connected members. Flush
 * raises the API change event whenever anything was marked. SendEverythingTo gives one session the
 * current state directly.
 */
using System.Collections.Generic;
using System.Linq;
using Clans.Core;
using Clans.Net;
using Clans.Server.Model;
using Clans.Settings;

namespace Clans.Server;

internal static class Broadcaster
{
    private const float FlushSeconds = 0.5f;

    private static float timer;
    private static bool directoryDirty;
    private static bool rosterDirty;
    /// <summary>
    /// Incremented before each broadcast and written first. SendEverythingTo sends the current
    /// value without incrementing, and Reset leaves both counters as they are.
    /// </summary>
    private static int directoryVersion;
    private static int rosterVersion;
    private static readonly HashSet<long> detailDirty = new HashSet<long>();
    private static readonly HashSet<string> accountDirty = new HashSet<string>();

    internal static void MarkDirectory() { directoryDirty = true; }
    internal static void MarkRoster() { rosterDirty = true; }

    internal static void MarkDetail(long clanId)
    {
        // A zero id is ignored, the same ClanId that WriteRoster uses for accounts without a
        // record.
        if (clanId != 0) detailDirty.Add(clanId);
    }

    internal static void MarkAccount(string account)
    {
        if (!string.IsNullOrEmpty(account)) accountDirty.Add(account);
    }

    // Anything that changes what a roster entry shows uses this.
    internal static void MarkMember(long clanId, string account)
    {
        MarkDetail(clanId);
        MarkAccount(account);
        MarkRoster();
        MarkDirectory();
    }

    /// <summary>
    /// Accounts are marked only for the sessions that are online now, and clans only when state is
    /// loaded.
    /// </summary>
    internal static void MarkAll()
    {
        directoryDirty = true;
        rosterDirty = true;
        foreach (ClanSender sender in Sessions.All)
        {
            accountDirty.Add(sender.Account);
        }

        if (ClanStore.State != null)
        {
            foreach (long id in ClanStore.State.Clans.Keys)
            {
                detailDirty.Add(id);
            }
        }
    }

    internal static void Reset()
    {
        directoryDirty = false;
        rosterDirty = false;
        detailDirty.Clear();
        accountDirty.Clear();
        timer = 0;
    }

    /// <summary>
    /// Flush runs every interval even with nothing marked, because it also flushes ActivityService.
    /// </summary>
    internal static void Tick(float dt)
    {
        timer -= dt;
        if (timer > 0) return;
        timer = FlushSeconds;
        Flush();
    }

    internal static void Flush()
    {
        if (ClanStore.State == null) return;

        // Taken before the flags are cleared, so it reflects what this flush sends.
        bool changed = directoryDirty || rosterDirty || accountDirty.Count > 0 || detailDirty.Count > 0;

        if (directoryDirty)
        {
            directoryDirty = false;
            directoryVersion++;
            ClanNet.Broadcast(Op.DirectoryFull, WriteDirectory);
        }

        if (rosterDirty)
        {
            rosterDirty = false;
            rosterVersion++;
            ClanNet.Broadcast(Op.RosterFull, WriteRoster);
        }

        if (accountDirty.Count > 0)
        {
            // Iterates a copy. Marked accounts that are no longer online are dropped by the Clear.
            foreach (string account in accountDirty.ToList())
            {
                ClanSender sender = Sessions.Get(account);
                if (sender != null) SendMyAccount(sender);
            }

            accountDirty.Clear();
        }

        // Called on every flush, between the account sends and the detail sends.
        ActivityService.Flush();
        if (detailDirty.Count > 0)
        {
            foreach (long id in detailDirty.ToList())
            {
                ClanRecord clan = ClanRules.Clan(id);
                if (clan == null) continue;
                var members = clan.Members.Keys.Select(Sessions.Get).Where(s => s != null).ToList();
                if (members.Count == 0) continue;  // detail only goes to who is connected now
                SendDetail(members, clan);
            }

            // Marks for clans with no one connected are discarded here, not kept for later.
            detailDirty.Clear();
        }

        if (changed) ApiEvents.RaiseChanged();
    }

    internal static void SendEverythingTo(ClanSender sender)
    {
        ClanNet.Send(sender, Op.DirectoryFull, 0, WriteDirectory);
        ClanNet.Send(sender, Op.RosterFull, 0, WriteRoster);
        SendMyAccount(sender);
        ClanRecord clan = ClanRules.ClanOf(sender.Account);
        if (clan != null) SendDetail(sender, clan);
        ActivityService.SendTo(sender);
        rosterDirty = true; // everyone else sees the roster gain this player
    }

    internal static void SendMyAccount(ClanSender sender)
    {
        AccountRecord record = ClanRules.Account(sender.Account, false);
        ClanRecord clan = record == null ? null : ClanRules.Clan(record.ClanId);
        MemberRecord member = ClanRules.Member(clan, sender.Account);
        // Non-members get rank 0.
        int rankId = member?.RankId ?? 0;
        ClanPermission permissions = ClanRules.Permissions(clan, member);

        ClanNet.Send(sender, Op.MyAccount, 0, pkg => MyAccountInfo.Write(pkg, sender.Account, record, rankId, permissions));
    }

    internal static void SendDetail(ClanSender sender, ClanRecord clan)
    {
        SendDetail(new[] { sender }, clan);
    }

    internal static void SendDetail(IEnumerable<ClanSender> recipients, ClanRecord clan)
    {
        // The level and the log size are worked out once and shared by all recipients.
        int level = ClanRules.Level(clan);
        int logEntries = ClansConfig.LogEntriesKept.Value;
        ClanNet.SendToEach(recipients, Op.ClanDetail,
            pkg => ClanDetailInfo.Write(pkg, clan, level, Sessions.IsOnline, logEntries));
    }

    private static void WriteDirectory(ZPackage pkg)
    {
        ClansWorldState state = ClanStore.State;
        pkg.Write(directoryVersion);
        pkg.Write(state.Clans.Count);
        foreach (ClanRecord clan in state.Clans.Values)
        {
            ClanSummary.Write(pkg, clan, ClanRules.Level(clan), ClanRules.Leader(clan));
        }

        // Ended wars are left out of the directory.
        List<WarRecord> records = state.Wars.Where(w => w.State != WarState.Ended).ToList();
        pkg.Write(records.Count);
        foreach (WarRecord war in records)
        {
            WarSummary.Write(pkg, war);
        }
    }

    private static void WriteRoster(ZPackage pkg)
    {
        pkg.Write(rosterVersion);
        // The sessions are copied once, so the written count matches the entries that follow.
        List<ClanSender> online = Sessions.All.ToList();
        pkg.Write(online.Count);
        foreach (ClanSender sender in online)
        {
            AccountRecord record = ClanRules.Account(sender.Account, false);
            RosterEntry entry = new RosterEntry
            {
                Account = sender.Account,
                Name = sender.CharacterName,
                ClanId = record?.ClanId ?? 0
            };

            ClanRecord clan = ClanRules.Clan(entry.ClanId);
            MemberRecord member = ClanRules.Member(clan, sender.Account);
            if (member != null)
            {
                entry.RankId = member.RankId;
                entry.RankIndex = ClanRules.RankIndex(clan, member.RankId);
                // A negative rank index gives an empty rank name instead of indexing Ranks.
                entry.RankName = entry.RankIndex >= 0 ? clan.Ranks[entry.RankIndex].Name ?? "" : "";
            }

            PartyService.FillRoster(entry);
            entry.Write(pkg);
        }
    }
}
