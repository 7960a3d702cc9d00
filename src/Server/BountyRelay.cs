/*
 * Keeps each account's shared Epic Loot bounties in saved server state and pushes every clan's
 * open bounties to its connected members. OnReport rebuilds the reporter's stored list from a
 * client report, sanitising each entry and merging progress already recorded. OnTargetSlain counts
 * kills against the stored copies, finding the owner through ownerById, a bounty-id-to-account map
 * that OnStateLoaded must rebuild after state loads. Changes mark the clan in dirtyClans, and Tick
 * sends the full open list for marked clans with at least FlushSeconds between sends. Housekeeping
 * drops the lists of accounts that have been offline too long.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clans.Compat;
using Clans.Net;
using Clans.Server.Model;
using Clans.Settings;
using UnityEngine;

namespace Clans.Server;

// Epic Loot bounty sharing through the saved server data. Clients keep their own bounty
// state; owner reports are stored as the shared version.
internal static class BountyRelay
{
    /// <summary>
    /// After a send, the next one waits at least this long in Tick time, so clan marks made in
    /// between are batched into one send.
    /// </summary>
    private const float FlushSeconds = 1f;
    /// <summary>
    /// Fourteen days in seconds. An offline account whose LastSeenUtc is older than this loses its
    /// bounties in Housekeeping.
    /// </summary>
    private const long StaleSeconds = 14L * 24 * 60 * 60;
    /// <summary>
    /// Housekeeping scans the accounts at most once per ten minutes of the time it is given.
    /// </summary>
    private const long StaleCheckSeconds = 10L * 60;

    /// <summary>
    /// Clans whose open list must be resent. Being a set, repeated marks within one flush window
    /// produce one send per clan.
    /// </summary>
    private static readonly HashSet<long> dirtyClans = new HashSet<long>();
    /// <summary>
    /// Maps a bounty id to its owning account, so OnTargetSlain finds the stored record without
    /// scanning every account. OnReport and Clear keep it in step with the stored lists.
    /// </summary>
    private static readonly Dictionary<string, string> ownerById = new Dictionary<string, string>();
    private static bool listening;
    private static float flushTimer;
    private static long nextStaleCheck;

    internal static bool Enabled => ClansConfig.ClanBounties.Value && EpicLootApi.BountiesAvailable;

    internal static void Register()
    {
        ClanNet.RegisterServer(Op.BountyReport, OnReport);
        ClansConfig.ClanBounties.SettingChanged += (_, _) => MarkAllClans();

        if (!listening && EpicLootApi.BountiesAvailable)
        {
            // Set from the listener result, so if adding fails, a later Register call tries again.
            listening = EpicLootApi.AddBountyTargetSlainListener(OnTargetSlain);
        }
    }

    internal static void Reset()
    {
        // The listening flag is not reset, so the slain listener is not added a second time after
        // a reset.
        dirtyClans.Clear();
        ownerById.Clear();
        flushTimer = 0;
        nextStaleCheck = 0;
    }

    internal static void OnStateLoaded()
    {
        ownerById.Clear();
        foreach (AccountRecord account in ClanStore.State.Accounts.Values)
        {
            foreach (SharedBountyRecord bounty in account.Bounties)
            {
                ownerById[bounty.Id] = account.Account;
            }
        }
    }

    /// <summary>
    /// The timer keeps counting down while nothing is marked, so the first mark after an idle spell
    /// is sent on the next Tick instead of a full second later.
    /// </summary>
    internal static void Tick(float dt)
    {
        flushTimer -= dt;
        if (flushTimer > 0 || dirtyClans.Count == 0)
        {
            return;
        }

        flushTimer = FlushSeconds;
        foreach (long id in dirtyClans)
        {
            ClanRecord clan = ClanRules.Clan(id);
            if (clan == null)
            {
                continue;
            }

            // Only members with a live session receive the list. For a clan with none connected,
            // the mark is still dropped by the Clear below.
            List<ClanSender> recipients = clan.Members.Keys.Select(Sessions.Get).Where(s => s != null).ToList();
            if (recipients.Count == 0)
            {
                continue;
            }

            // The list is built once per clan and written for each recipient.
            List<Open> open = OpenBounties(clan);
            ClanNet.SendToEach(recipients, Op.ClanBounties, pkg => WriteList(pkg, open));
        }

        dirtyClans.Clear();
    }

    /// <summary>
    /// Uses seconds, like LastSeenUtc. For example, an offline account last seen 15 days ago gives
    /// 1,296,000, which is over 1,209,600, so it is cleared. Online accounts are always skipped.
    /// </summary>
    internal static void Housekeeping(long now)
    {
        if (now < nextStaleCheck)
        {
            return;
        }

        nextStaleCheck = now + StaleCheckSeconds;
        foreach (AccountRecord account in ClanStore.State.Accounts.Values)
        {
            if (account.Bounties.Count == 0 || Sessions.IsOnline(account.Account) || now - account.LastSeenUtc <= StaleSeconds)
            {
                continue;
            }

            Clear(account);
            ClanRecord clan = ClanRules.Clan(account.ClanId);
            if (clan != null)
            {
                dirtyClans.Add(clan.Id);
            }
        }
    }

    internal static void OnAccountOnline(ClanSender sender)
    {
        ClanRecord clan = ClanRules.ClanOf(sender.Account);
        if (clan == null)
        {
            return;
        }

        List<Open> open = OpenBounties(clan);
        // Sent at once, bypassing the flush timer, and only to this session.
        ClanNet.Send(sender, Op.ClanBounties, 0, pkg => WriteList(pkg, open));
    }

    internal static void OnMemberAdded(ClanRecord clan, string account)
    {
        // The whole clan is resent, so the new member gets the list along with everyone else.
        dirtyClans.Add(clan.Id);
    }

    internal static void OnMemberRemoved(ClanRecord clan, string account)
    {
        // The leaver's bounties are removed from the store and the map, so they stop appearing to
        // the clan. If the leaver is online, they get an empty list.
        AccountRecord leaving = ClanRules.Account(account, false);
        if (leaving != null)
        {
            Clear(leaving);
        }

        dirtyClans.Add(clan.Id);
        ClanSender online = Sessions.Get(account);
        if (online != null)
        {
            // A count of zero, the same shape WriteList produces for no entries.
            ClanNet.Send(online, Op.ClanBounties, 0, pkg => pkg.Write(0));
        }
    }

    private static void MarkAllClans()
    {
        if (ClanStore.State == null)
        {
            return;
        }

        foreach (long id in ClanStore.State.Clans.Keys)
        {
            dirtyClans.Add(id);
        }
    }

    /// <summary>
    /// Drops the account's bounties and their map entries, and saves only when there was something
    /// to drop.
    /// </summary>
    private static void Clear(AccountRecord account)
    {
        if (account.Bounties.Count == 0)
        {
            return;
        }

        foreach (SharedBountyRecord bounty in account.Bounties)
        {
            ownerById.Remove(bounty.Id);
        }

        account.Bounties.Clear();
        ClanStore.MarkDirty();
    }

    private static void OnReport(ServerRequest request)
    {
        ZPackage pkg = request.Body;
        // The whole package is read before the account checks, and more than 20 entries fails the
        // request.
        bool announce = pkg.ReadBool();
        int count = pkg.ReadInt();
        if (count < 0 || count > 20)
        {
            request.Fail("$clans_err_bad_request");
            return;
        }

        List<ReportedBounty> reports = new List<ReportedBounty>();
        for (int i = 0; i < count; i++)
        {
            reports.Add(ReportedBounty.Read(pkg));
        }

        ClanSender sender = request.Sender;
        AccountRecord account = ClanRules.Account(sender.Account, false);
        // Unknown accounts are ignored without failing the request.
        if (account == null)
        {
            return;
        }

        ClanRecord clan = ClanRules.Clan(account.ClanId);
        if (clan == null || !Enabled)
        {
            // With no clan or sharing disabled, the report counts as empty. The removal loop below
            // then clears whatever the sender had stored.
            reports.Clear();
        }

        long now = ClanStore.Now;
        Dictionary<string, SharedBountyRecord> previous = new Dictionary<string, SharedBountyRecord>();
        foreach (SharedBountyRecord bounty in account.Bounties)
        {
            previous[bounty.Id] = bounty;
        }

        // next becomes the stored list. shared holds new, incomplete bounties to log and announce.
        // completed holds bounties that turned complete in this report.
        List<SharedBountyRecord> next = new List<SharedBountyRecord>();
        List<SharedBountyRecord> shared = new List<SharedBountyRecord>();
        List<SharedBountyRecord> completed = new List<SharedBountyRecord>();
        bool changed = false;
        foreach (ReportedBounty report in reports)
        {
            SharedBountyRecord bounty = Clean(report, now);
            // Invalid entries are dropped, and so are repeated ids within one report, where the
            // first one wins.
            if (bounty == null || next.Exists(b => b.Id == bounty.Id))
            {
                continue;
            }

            if (previous.TryGetValue(bounty.Id, out SharedBountyRecord old))
            {
                // Progress is merged before the comparison, so a report whose only difference is
                // regressed progress that KeepProgress restores is not a change.
                KeepProgress(old, bounty);
                if (!old.Complete && bounty.Complete)
                {
                    completed.Add(bounty);
                }

                if (!Same(old, bounty))
                {
                    changed = true;
                }
            }
            else
            {
                // A new bounty that is already complete is stored but not logged or announced as
                // shared.
                if (!bounty.Complete)
                {
                    shared.Add(bounty);
                }

                changed = true;
            }

            next.Add(bounty);
        }

        // Bounties missing from the report are dropped from the map, and their records go when
        // next replaces the list.
        foreach (string id in previous.Keys)
        {
            if (!next.Exists(b => b.Id == id))
            {
                ownerById.Remove(id);
                changed = true;
            }
        }

        // With nothing changed, there is no save, log or resend.
        if (!changed)
        {
            return;
        }

        foreach (SharedBountyRecord bounty in next)
        {
            // Each id now points at the reporter, even if another account stored the same id
            // before.
            ownerById[bounty.Id] = sender.Account;
        }

        account.Bounties = next;
        ClanStore.MarkDirty();
        // Without a clan the new list is saved, but nothing is logged or sent.
        if (clan == null)
        {
            return;
        }

        foreach (SharedBountyRecord bounty in shared)
        {
            ClanRules.Log(clan, "$clans_log_bounty_shared", sender.CharacterName, bounty.Name);
            if (announce)
            {
                ChatService.PostBounty(sender, bounty);
            }
        }

        foreach (SharedBountyRecord bounty in completed)
        {
            ClanRules.Log(clan, "$clans_log_bounty_done", sender.CharacterName, bounty.Name);
        }

        dirtyClans.Add(clan.Id);
    }

    /// <summary>
    /// Returns null when the id is empty or any coordinate fails Usable. Radius becomes 5 if NaN
    /// and is otherwise clamped to 5–500, so 2 gives 5 and 800 gives 500. Biome keeps letters only.
    /// At most BountyLimits.MaxAdds adds are kept, each count clamped to 0–1000. SharedUtc is the
    /// current time until KeepProgress restores the original.
    /// </summary>
    private static SharedBountyRecord Clean(ReportedBounty report, long now)
    {
        string id = ChatService.Clip(report.Id, 128);
        Vector3 p = report.Position;
        if (string.IsNullOrEmpty(id) || !Usable(p.x) || !Usable(p.y) || !Usable(p.z))
        {
            return null;
        }

        SharedBountyRecord bounty = new SharedBountyRecord
        {
            Id = id,
            MonsterId = ChatService.Clip(ChatService.NoMarkup(report.MonsterId), 64),
            Name = ChatService.Clip(ChatService.NoMarkup(report.Name).Trim(), 64),
            Biome = ChatService.Clip(new string((report.Biome ?? "").Where(char.IsLetter).ToArray()), 32),
            X = p.x,
            Y = p.y,
            Z = p.z,
            Radius = float.IsNaN(report.Radius) ? 5 : Mathf.Clamp(report.Radius, 5, 500),
            Slain = report.Slain,
            Complete = report.Complete,
            SharedUtc = now
        };

        foreach (ReportedBountyAdd add in report.Adds.Take(BountyLimits.MaxAdds))
        {
            bounty.Adds.Add(new BountyAddRecord
            {
                MonsterId = ChatService.Clip(ChatService.NoMarkup(add.MonsterId), 64),
                Count = Mathf.Clamp(add.Count, 0, 1000)
            });
        }

        return bounty;
    }

    /// <summary>
    /// Rejects NaN, infinities and any coordinate beyond 100000 in either direction.
    /// </summary>
    private static bool Usable(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value) && Mathf.Abs(value) <= 100000f;
    }

    /// <summary>
    /// Slain and Complete can only turn true, and the first share time is kept. Add counts only go
    /// down, and only when both lists have the same length and the entry's monster matches at that
    /// position. For example, stored [wolf 1] and reported [wolf 3] stays 1. If the lengths differ,
    /// the reported adds stand unchanged.
    /// </summary>
    private static void KeepProgress(SharedBountyRecord old, SharedBountyRecord bounty)
    {
        bounty.SharedUtc = old.SharedUtc;
        bounty.Slain |= old.Slain;
        bounty.Complete |= old.Complete;
        if (old.Adds.Count != bounty.Adds.Count)
        {
            return;
        }

        for (int i = 0; i < bounty.Adds.Count; i++)
        {
            if (old.Adds[i].MonsterId == bounty.Adds[i].MonsterId)
            {
                bounty.Adds[i].Count = Mathf.Min(bounty.Adds[i].Count, old.Adds[i].Count);
            }
        }
    }

    /// <summary>
    /// Id and SharedUtc are not compared, and adds must match in order.
    /// </summary>
    private static bool Same(SharedBountyRecord a, SharedBountyRecord b)
    {
        if (a.Name != b.Name || a.Biome != b.Biome || a.MonsterId != b.MonsterId || a.Slain != b.Slain ||
            a.Complete != b.Complete || a.X != b.X || a.Y != b.Y || a.Z != b.Z || a.Radius != b.Radius ||
            a.Adds.Count != b.Adds.Count)
        {
            return false;
        }

        for (int i = 0; i < a.Adds.Count; i++)
        {
            if (a.Adds[i].MonsterId != b.Adds[i].MonsterId || a.Adds[i].Count != b.Adds[i].Count)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Kills only count for bounties in ownerById that are still incomplete. An add kill decrements
    /// the first matching add with a count above zero. A target kill sets Slain once, and only for
    /// the bounty's own monster.
    /// </summary>
    private static void OnTargetSlain(string json)
    {
        if (ClanStore.State == null || !EpicLootBounties.TryParseKill(json, out string id, out string monsterId, out bool add))
        {
            return;
        }

        if (!ownerById.TryGetValue(id, out string owner))
        {
            return;
        }

        AccountRecord account = ClanRules.Account(owner, false);
        SharedBountyRecord bounty = account?.Bounties.Find(b => b.Id == id);
        if (bounty == null || bounty.Complete)
        {
            return;
        }

        if (add)
        {
            BountyAddRecord living = bounty.Adds.Find(a => a.MonsterId == monsterId && a.Count > 0);
            if (living == null)
            {
                return;
            }

            living.Count--;
        }
        else
        {
            if (bounty.MonsterId != monsterId || bounty.Slain)
            {
                return;
            }

            bounty.Slain = true;
        }

        // Progress is saved, but the clan is resent only when the bounty completes.
        ClanStore.MarkDirty();
        // Completes once the target is slain and every add count is zero. For example, Slain with
        // adds [wolf 1] completes on the next wolf add kill.
        if (!bounty.Slain || bounty.Adds.Any(a => a.Count > 0))
        {
            return;
        }

        bounty.Complete = true;
        ClanRecord clan = ClanRules.Clan(account.ClanId);
        if (clan == null)
        {
            return;
        }

        // The member's last character name is preferred, falling back to the account's own.
        string name = ClanRules.Member(clan, owner)?.LastCharacterName;
        ClanRules.Log(clan, "$clans_log_bounty_done",
            string.IsNullOrEmpty(name) ? account.LastCharacterName : name, bounty.Name);
        dirtyClans.Add(clan.Id);
    }

    /// <summary>
    /// One row per incomplete bounty, pairing it with its owner account and that member's last
    /// character name.
    /// </summary>
    private struct Open
    {
        internal string Account;
        internal string OwnerName;
        internal SharedBountyRecord Bounty;
    }

    private static List<Open> OpenBounties(ClanRecord clan)
    {
        List<Open> open = new List<Open>();
        // When sharing is off, every send carries an empty list.
        if (!Enabled)
        {
            return open;
        }

        foreach (KeyValuePair<string, MemberRecord> member in clan.Members)
        {
            AccountRecord accountRecord = ClanRules.Account(member.Key, false);
            if (accountRecord == null)
            {
                continue;
            }

            foreach (SharedBountyRecord bounty in accountRecord.Bounties)
            {
                if (!bounty.Complete)
                {
                    open.Add(new Open { Account = member.Key, OwnerName = member.Value.LastCharacterName, Bounty = bounty });
                }
            }
        }

        return open;
    }

    private static void WriteList(ZPackage pkg, List<Open> open)
    {
        // A count-prefixed list, matching the zero-count message sent to a leaving member.
        pkg.Write(open.Count);
        foreach (Open item in open)
        {
            SharedBounty.Write(pkg, item.Account, item.OwnerName, item.Bounty);
        }
    }

    /// <summary>
    /// Yields one text line for every stored bounty, complete ones included, across all clans or
    /// only the clan whose Id matches the one given. Bounties of accounts that are not listed as
    /// members of a clan are not shown.
    /// </summary>
    internal static IEnumerable<string> Describe(ClanRecord only)
    {
        if (ClanStore.State == null)
        {
            yield break;
        }

        foreach (ClanRecord clan in ClanStore.State.Clans.Values)
        {
            if (only != null && clan.Id != only.Id)
            {
                continue;
            }

            foreach (KeyValuePair<string, MemberRecord> member in clan.Members)
            {
                AccountRecord accountRecord = ClanRules.Account(member.Key, false);
                if (accountRecord == null)
                {
                    continue;
                }

                foreach (SharedBountyRecord bounty in accountRecord.Bounties)
                {
                    // The remaining count is the sum of all add counts, for example adds of 2 and
                    // 1 give 3.
                    int remaining = bounty.Adds.Sum(a => a.Count);
                    string state = bounty.Complete ? "complete" :
                        bounty.Slain ? $"target slain, {remaining} adds left" : $"target alive, {remaining} adds left";
                    yield return $"[{clan.Name}] {member.Value.LastCharacterName}: {bounty.Name} ({bounty.Biome}) at {bounty.X:0}, {bounty.Z:0} r {bounty.Radius:0}, {state} - {bounty.Id}";
                }
            }
        }
    }
}
