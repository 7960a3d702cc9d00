/*
 * Passes two kinds of notifications on to partner-mod listeners kept in two static lists. Init
 * hooks RaiseChanged to client-side change events, so each such change calls every registered
 * Action with no arguments. The server-side methods, from ClanFounded to RaidDisbanded, each build
 * one JSON object that starts with an "event" name and a clan, party or raid id. Send then gives
 * that same string to every registered string listener. Both dispatch loops walk a copy of their
 * list, and they log a listener's exception instead of letting it stop the remaining listeners.
 */
using System;
using System.Collections.Generic;
using Clans.Client;
using Clans.Core;
using Clans.Net;
using Clans.Server;
using Clans.Server.Model;

namespace Clans;

/// <summary>Local change listeners and server-side JSON events for partner mods.</summary>
internal static class ApiEvents
{
    /// <summary>
    /// Each call adds one more subscription to every event. If this runs twice, each change calls
    /// RaiseChanged twice, and so every listener runs twice.
    /// </summary>
    internal static void Init()
    {
        ClanClient.DirectoryChanged += RaiseChanged;
        ClanClient.RosterChanged += RaiseChanged;
        ClanClient.AccountChanged += RaiseChanged;
        ClanClient.DetailChanged += RaiseChanged;
        PartyClient.Changed += RaiseChanged;
    }

    internal static void AddChanged(Action listener)
    {
        // Null and repeat registrations are ignored. Delegate equality compares the target and the
        // method, so passing the same method group twice counts as a repeat.
        if (listener != null && !changed.Contains(listener)) changed.Add(listener);
    }

    /// <summary>
    /// Removing a listener that was never added, or null, does nothing, because List.Remove just
    /// returns false.
    /// </summary>
    internal static void RemoveChanged(Action listener) => changed.Remove(listener);

    internal static void AddServer(Action<string> listener)
    {
        if (listener != null && !serverEvents.Contains(listener)) serverEvents.Add(listener);
    }

    internal static void RemoveServer(Action<string> listener) => serverEvents.Remove(listener);

    internal static void RaiseChanged()
    {
        if (changed.Count == 0) return;
        // The loop walks a snapshot, so a listener can add or remove listeners, itself included,
        // during dispatch without the list-modified exception.
        foreach (var listener in changed.ToArray())
        {
            try
            {
                listener();
            }
            catch (Exception e)
            {
                // The failure is logged and the loop goes on, so one broken listener does not keep
                // the others from being called.
                Logger.LogError($"A Clans API changed listener failed: {e}");
            }
        }
    }

    internal static void ClanFounded(ClanRecord clan, string account, string name)
    {
        // The early return skips building JSON and name lookups when nobody listens. Every server
        // event method below starts with the same guard.
        if (serverEvents.Count == 0) return;
        // "name" is the clan's name here, while "playerName" is the founder's character name
        // passed in by the caller.
        Send(Start("clanFounded", clan).Field("name", clan.Name).Field("account", account).Field("playerName", name));
    }

    internal static void ClanDisbanded(ClanRecord clan)
    {
        if (serverEvents.Count == 0) return;
        Send(Start("clanDisbanded", clan).Field("name", clan.Name));
    }

    internal static void MemberJoined(ClanRecord clan, string account)
    {
        if (serverEvents.Count == 0) return;
        // Rank adds the member's account, name and rank fields, read from the clan as it is after
        // the join.
        Send(Rank(Start("memberJoined", clan), clan, account));
    }

    internal static void MemberLeft(ClanRecord clan, string account, string name, string reason)
    {
        if (serverEvents.Count == 0) return;
        // The member is no longer looked up, so the caller's name is used, and null becomes an
        // empty string.
        Send(Start("memberLeft", clan).Field("account", account).Field("playerName", name ?? "").Field("reason", reason));
    }

    internal static void RankChanged(ClanRecord clan, string account)
    {
        if (serverEvents.Count == 0) return;
        Send(Rank(Start("rankChanged", clan), clan, account));
    }

    internal static void RanksChanged(ClanRecord clan)
    {
        if (serverEvents.Count == 0) return;
        Send(Start("ranksChanged", clan));
    }

    internal static void LevelChanged(ClanRecord clan, int previous)
    {
        if (serverEvents.Count == 0) return;
        // "level" is computed from the record through ClanRules.Level, so it shows the state after
        // the change. "previous" is whatever the caller passes.
        Send(Start("levelChanged", clan)
            .Field("level", (long)ClanRules.Level(clan)).Field("previous", (long)previous));
    }

    internal static void TreasuryChanged(ClanRecord clan, long change)
    {
        if (serverEvents.Count == 0) return;
        // "treasury" is the balance now stored on the record, and "change" is the amount passed
        // in.
        Send(Start("treasuryChanged", clan).Field("treasury", clan.Treasury).Field("change", change));
    }

    internal static void StorageChanged(ClanRecord clan, int tab)
    {
        if (serverEvents.Count == 0) return;
        Send(Start("storageChanged", clan).Field("tab", (long)tab));
    }

    internal static void PartyJoined(long partyId, string account)
    {
        if (serverEvents.Count == 0) return;
        Send(Party("partyJoined", partyId).Field("account", account).Field("playerName", NameOf(account)));
    }

    internal static void PartyLeft(long partyId, string account, string reason)
    {
        if (serverEvents.Count == 0) return;
        Send(Party("partyLeft", partyId)
            .Field("account", account).Field("playerName", NameOf(account)).Field("reason", reason));
    }

    internal static void PartyLeaderChanged(long partyId, string account)
    {
        if (serverEvents.Count == 0) return;
        Send(Party("partyLeaderChanged", partyId).Field("account", account).Field("playerName", NameOf(account)));
    }

    internal static void PartyDisbanded(long partyId)
    {
        if (serverEvents.Count == 0) return;
        Send(Party("partyDisbanded", partyId));
    }

    internal static void RaidJoined(long raidId, long partyId, int squad)
    {
        if (serverEvents.Count == 0) return;
        // Raid join and leave events name the party and squad rather than an account.
        Send(Raid("raidJoined", raidId).Field("party", partyId).Field("squad", (long)squad));
    }

    internal static void RaidLeft(long raidId, long partyId)
    {
        if (serverEvents.Count == 0) return;
        Send(Raid("raidLeft", raidId).Field("party", partyId));
    }

    internal static void RaidLeaderChanged(long raidId, string account)
    {
        if (serverEvents.Count == 0) return;
        Send(Raid("raidLeaderChanged", raidId).Field("account", account).Field("playerName", NameOf(account)));
    }

    internal static void RaidDisbanded(long raidId)
    {
        if (serverEvents.Count == 0) return;
        Send(Raid("raidDisbanded", raidId));
    }

    /// <summary>
    /// Start, Party and Raid open an object and write the event name and id. Callers chain more
    /// fields, and Send closes the object with End.
    /// </summary>
    private static JsonOut Start(string name, ClanRecord clan) =>
        new JsonOut().Object().Field("event", name).Field("clan", clan.Id);

    private static JsonOut Party(string name, long partyId) =>
        new JsonOut().Object().Field("event", name).Field("party", partyId);

    private static JsonOut Raid(string name, long raidId) =>
        new JsonOut().Object().Field("event", name).Field("raid", raidId);

    /// <summary>
    /// Prefers the live session's character name. If there is none, it falls back to the stored
    /// account's last character name, and then to an empty string.
    /// </summary>
    private static string NameOf(string account)
    {
        var s = Sessions.Get(account);
        return s != null ? s.CharacterName : ClanRules.Account(account, false)?.LastCharacterName ?? "";
    }

    /// <summary>
    /// A non-member gives rankId 0, rankIndex -1 and an empty playerName and rank. A member with
    /// RankId 7 stored at position 2 gives rankIndex 2 and the localized name of Ranks[2].
    /// </summary>
    private static JsonOut Rank(JsonOut json, ClanRecord clan, string account)
    {
        var m = ClanRules.Member(clan, account);
        var idx = m == null ? -1 : ClanRules.RankIndex(clan, m.RankId);
        return json.Field("account", account).Field("playerName", m?.LastCharacterName ?? "")
            .Field("rankId", (long)(m?.RankId ?? 0)).Field("rankIndex", (long)idx)
            .Field("rank", idx >= 0 ? ApiReceiver.Localize(clan.Ranks[idx].Name) : "");
    }

    private static void Send(JsonOut json)
    {
        // The object is closed and turned into a string once, and every listener gets that same
        // string.
        var payload = json.End().ToString();
        foreach (var listener in serverEvents.ToArray())
        {
            try
            {
                listener(payload);
            }
            catch (Exception e)
            {
                Logger.LogError($"A Clans API event listener failed: {e}");
            }
        }
    }

    /// <summary>
    /// Registration order is dispatch order, because both loops iterate these lists front to back.
    /// </summary>
    private static readonly List<Action> changed = new();
    private static readonly List<Action<string>> serverEvents = new();
}
