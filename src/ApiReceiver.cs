/*
 * Carries out the Clans API calls over two data sources. Current returns the server receiver while
 * ServerReceiver.Active is true and the client receiver otherwise. Subclasses supply raw lookups
 * for clans, members, ranks, permissions, parties, raids and storage. The abstract base turns
 * those lookups into public answers: fallback values such as 0, -1 or an empty string for missing
 * data, membership comparisons by shared non-zero ids, and JSON built through JsonOut's nested
 * Object, Array and End calls. ClanView is the flat clan record behind those answers. Listener
 * calls are forwarded to ApiEvents, and RequestStorageJson sends a network request and answers
 * through a callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clans.Client;
using Clans.Core;
using Clans.Net;
using Clans.Settings;

namespace Clans;

/// <summary>
/// Xp, Treasury and SharedTabs start at -1 and go into the clan JSON unchanged, so a view that
/// never sets them reports -1 for each.
/// </summary>
internal sealed class ClanView
{
    internal long Id;
    internal string Name = "";
    internal string Description = "";
    internal int Level;
    internal int MemberCount;
    internal string LeaderAccount = "";
    internal string LeaderName = "";
    internal bool Recruiting;
    internal bool Detail;
    internal long Xp = -1;
    internal long Treasury = -1;
    internal int SharedTabs = -1;
}

internal abstract class ApiReceiver : IApiReceiver
{
    // Receiver

    // The server receiver takes precedence while it is active.
    internal static IApiReceiver Current => ServerReceiver.Active ? server : client;

    /// <summary>
    /// Both receivers are created once. Current re-checks ServerReceiver.Active on every access and
    /// switches between these two instances without making new ones.
    /// </summary>
    private static readonly ServerReceiver server = new();
    private static readonly ClientReceiver client = new();

    public abstract bool IsReady();
    public abstract bool HasFullData();
    public abstract string GetAccountId(Player player);
    public abstract string GetAccountIdOfPeer(long peerId);
    public abstract string GetAccountIdOfPlayerId(long playerId);
    public abstract string GetPlayerName(string accountId);
    public abstract bool IsOnline(string accountId);
    public abstract List<long> GetClanIds();
    public abstract bool ClanExists(long clanId);
    public abstract string GetClanName(long clanId);
    public abstract long FindClanByName(string name);
    public abstract int GetClanLevel(long clanId);
    public abstract bool AreAtWar(long clanA, long clanB);
    public abstract long GetClanIdOf(string accountId);
    public abstract List<string> GetOnlineMemberIds(long clanId);
    public abstract long GetTreasury(long clanId);
    public abstract int GetSharedTabCount(long clanId);
    public abstract bool AddTreasury(long clanId, long coins, string reason);
    public abstract bool TakeTreasury(long clanId, long coins, string reason);
    public abstract bool TakeStorageItems(long clanId, string itemsJson, string reason, out string error);
    public abstract bool AddStorageItems(long clanId, string itemsJson, string reason, out string error);
    public abstract bool AddStorageItem(long clanId, ItemDrop.ItemData item, string reason, out string error);

    /// <summary>
    /// The base methods treat null from Clan, Party, Raid, Storage and Ranks as "not found".
    /// Results from Members and Enemies are enumerated directly, so those must return a list and
    /// never null.
    /// </summary>
    protected abstract ClanView Clan(long clanId);
    protected abstract List<long> Enemies(long clanId);
    protected abstract bool TryRank(string accountId, out RankInfo rank);
    protected abstract List<MemberView> Members(long clanId);
    protected abstract List<RankDef> Ranks(long clanId);
    protected abstract ClanPermission Permissions(string accountId);
    protected abstract bool TryParty(string accountId, out PartyInfo party);
    protected abstract PartyView Party(long partyId);
    protected abstract RaidView Raid(long raidId);
    protected abstract StorageContents Storage(long clanId);

    /// <summary>
    /// This always reads the client's own account, whichever receiver is active, and gives an empty
    /// string when none is known.
    /// </summary>
    public string GetLocalAccountId() => ClanClient.MyAccount ?? "";
    public int GetMaxClanLevel() => ClansSettings.Levels.MaxLevel;
    /// <summary>
    /// A missing clan gives 0 members and an empty leader id.
    /// </summary>
    public int GetMemberCount(long clanId) => Clan(clanId)?.MemberCount ?? 0;
    public string GetLeaderId(long clanId) => Clan(clanId)?.LeaderAccount ?? "";

    public string GetClanJson(long clanId)
    {
        var clan = Clan(clanId);
        // A missing clan gives an empty string, not a JSON null.
        return clan == null ? "" : ClanJson(new JsonOut(), clan).ToString();
    }

    public string GetClansJson()
    {
        // Ids whose Clan lookup returns null are skipped, so the array can be shorter than
        // GetClanIds. With no clans the result is an empty array.
        var json = new JsonOut().Array();
        foreach (var id in GetClanIds())
        {
            var clan = Clan(id);
            if (clan != null) ClanJson(json, clan);
        }

        return json.End().ToString();
    }

    public long GetClanIdOfPlayer(Player player) => GetClanIdOf(GetAccountId(player));
    /// <summary>
    /// Clan id 0 means "no clan" here and in AreClanmates.
    /// </summary>
    public bool IsInClan(string accountId) => GetClanIdOf(accountId) != 0;

    public bool AreClanmates(string accountA, string accountB)
    {
        // The non-zero check stops two clanless accounts from counting as clanmates: A and B both
        // giving 0 returns false.
        var clan = GetClanIdOf(accountA);
        return clan != 0 && clan == GetClanIdOf(accountB);
    }

    public List<string> GetMemberIds(long clanId) => Members(clanId).Select(m => m.Account).ToList();

    public string GetMembersJson(long clanId)
    {
        var json = new JsonOut().Array();
        foreach (var m in Members(clanId))
        {
            // "leader" is true only for rank index 0, the same test IsLeader uses.
            json.Object().Field("id", m.Account).Field("name", m.Name)
                .Field("rankId", (long)m.RankId).Field("rankIndex", (long)m.RankIndex).Field("rank", Localize(m.RankName))
                .Field("leader", m.RankIndex == 0).Field("online", m.Online)
                .Field("joinedUtc", m.JoinedUtc).Field("lastSeenUtc", m.LastSeenUtc)
                .End();
        }

        return json.End().ToString();
    }

    private JsonOut ClanJson(JsonOut json, ClanView clan)
    {
        var levels = ClansSettings.Levels;
        // maxMembers comes from the level settings for the clan's current level, not from the
        // view.
        json.Object().Field("id", clan.Id).Field("name", clan.Name).Field("description", clan.Description)
            .Field("level", (long)clan.Level).Field("maxLevel", (long)levels.MaxLevel)
            .Field("maxMembers", (long)levels.Get(clan.Level).MaxMembers).Field("memberCount", (long)clan.MemberCount)
            .Field("recruiting", clan.Recruiting)
            .Field("leaderId", clan.LeaderAccount).Field("leaderName", clan.LeaderName)
            .Array("enemies");
        // Each enemy clan id becomes one array value. The End below closes the array before the
        // remaining fields, and the last End closes the clan object.
        foreach (var enemy in Enemies(clan.Id)) json.Value(enemy);
        return json.End().Field("detail", clan.Detail)
            .Field("xp", clan.Xp).Field("treasury", clan.Treasury).Field("sharedTabs", (long)clan.SharedTabs).End();
    }

    /// <summary>
    /// When TryRank fails, these give index -1, id 0 and an empty name. IsLeader treats index 0 as
    /// the top rank.
    /// </summary>
    public int GetRankIndex(string accountId) => TryRank(accountId, out var rank) ? rank.Index : -1;
    public int GetRankId(string accountId) => TryRank(accountId, out var rank) ? rank.Id : 0;
    public string GetRankName(string accountId) => TryRank(accountId, out var rank) ? Localize(rank.StoredName) : "";
    public bool IsLeader(string accountId) => GetRankIndex(accountId) == 0;

    /// <summary>
    /// An unknown permission name returns false without calling Permissions.
    /// </summary>
    public bool HasPermission(string accountId, string permission) =>
        TryPermission(permission, out var flag) && ClanPermissions.Has(Permissions(accountId), flag);

    /// <summary>
    /// Built on first use from each flag in ClanPermissions.All, keyed by the flag's ToString with
    /// a case-insensitive comparer, so HasPermission accepts names in any letter case.
    /// </summary>
    private static Dictionary<string, ClanPermission> permissionsByName;

    private static bool TryPermission(string name, out ClanPermission flag)
    {
        if (permissionsByName == null)
        {
            permissionsByName = new Dictionary<string, ClanPermission>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in ClanPermissions.Split(ClanPermissions.All)) permissionsByName[p.ToString()] = p;
        }

        // A null name is looked up as an empty string, so TryGetValue does not throw on a null
        // key.
        return permissionsByName.TryGetValue(name ?? "", out flag);
    }

    /// <summary>
    /// Lists names with the same ToString spelling that TryPermission uses as keys.
    /// </summary>
    public List<string> GetPermissionNames() =>
        ClanPermissions.Split(ClanPermissions.All).Select(p => p.ToString()).ToList();

    public string GetRanksJson(long clanId)
    {
        var json = new JsonOut().Array();
        var ranks = Ranks(clanId);
        if (ranks != null)
        {
            for (var i = 0; i < ranks.Count; i++)
            {
                var rank = ranks[i];
                // Position decides the role: the first rank is marked leader and the last is
                // marked entry. With three ranks, index 0 is leader, 2 is entry and 1 is neither.
                // "name" is localized and "storedName" is the raw text.
                json.Object().Field("id", (long)rank.Id).Field("index", (long)i).Field("name", Localize(rank.Name))
                    .Field("storedName", rank.Name ?? "").Field("leader", i == 0).Field("entry", i == ranks.Count - 1).Array("permissions");
                // The listed permissions come from ClanPermissions.Effective, which uses the
                // rank's index together with its stored flags rather than the stored flags alone.
                foreach (var p in ClanPermissions.Split(ClanPermissions.Effective(i, rank.Permissions))) json.Value(p.ToString());
                json.End().End();
            }
        }

        return json.End().ToString();
    }

    /// <summary>
    /// Party id 0 means "not in a party", and ArePartymates applies the same non-zero rule.
    /// </summary>
    public long GetPartyId(string accountId) => TryParty(accountId, out var party) ? party.PartyId : 0;

    public bool ArePartymates(string accountA, string accountB)
    {
        var party = GetPartyId(accountA);
        return party != 0 && party == GetPartyId(accountB);
    }

    public string GetPartyLeaderId(long partyId) => Party(partyId)?.Leader ?? "";
    /// <summary>
    /// A missing party gives a new empty list, never null.
    /// </summary>
    public List<string> GetPartyMemberIds(long partyId) => Party(partyId)?.Members.Select(m => m.Account).ToList()
        ?? new List<string>();

    public string GetPartyJson(long partyId)
    {
        var party = Party(partyId);
        return party == null ? "" : PartyJson(new JsonOut(), party).ToString();
    }

    /// <summary>
    /// Raid id and squad come from the same party info, and both are 0 when TryParty fails.
    /// </summary>
    public long GetRaidId(string accountId) => TryParty(accountId, out var party) ? party.RaidId : 0;
    public int GetSquad(string accountId) => TryParty(accountId, out var party) ? party.Squad : 0;

    public bool AreRaidmates(string accountA, string accountB)
    {
        var raid = GetRaidId(accountA);
        return raid != 0 && raid == GetRaidId(accountB);
    }

    public string GetRaidLeaderId(long raidId) => Raid(raidId)?.Leader ?? "";
    /// <summary>
    /// Members are flattened squad by squad in squad order. A missing raid gives an empty list.
    /// </summary>
    public List<string> GetRaidMemberIds(long raidId) => Raid(raidId)?.Squads
        .SelectMany(s => s.Members).Select(m => m.Account).ToList() ?? new List<string>();

    public string GetRaidJson(long raidId)
    {
        var raid = Raid(raidId);
        if (raid == null) return "";
        // Each squad is written as a full party object through PartyJson. The two Ends then close
        // the squads array and the raid object.
        var json = new JsonOut().Object().Field("id", raid.Id).Field("leaderId", raid.Leader).Array("squads");
        foreach (var squad in raid.Squads) PartyJson(json, squad);
        return json.End().End().ToString();
    }

    private static JsonOut PartyJson(JsonOut json, PartyView party)
    {
        // PartyJson appends to the writer it is given, so it serves both a single party and the
        // raid's squads array. "leader" is set by comparing each account with party.Leader.
        json.Object().Field("id", party.Id).Field("leaderId", party.Leader).Field("raidId", party.RaidId)
            .Field("squad", (long)party.Squad).Array("members");
        foreach (var m in party.Members)
        {
            json.Object().Field("id", m.Account).Field("name", m.Name).Field("leader", m.Account == party.Leader)
                .Field("online", m.Online).Field("clanId", m.ClanId).End();
        }

        return json.End().End();
    }

    public string GetStorageJson(long clanId)
    {
        var contents = Storage(clanId);
        return contents == null ? "" : StorageJson(contents);
    }

    /// <summary>
    /// Returns -1 when there is no snapshot. Otherwise it adds the stacks of every item whose
    /// prefab matches exactly, across all tabs. Stacks of 50 and 30 give 80, and no match gives 0.
    /// The sum is a long clamped to int.MaxValue so it cannot wrap around.
    /// </summary>
    public int CountStorageItem(long clanId, string prefab)
    {
        var contents = Storage(clanId);
        if (contents == null) return -1;
        long total = 0;
        foreach (var item in contents.Items) if (item.Prefab == prefab) total += item.Stack;
        return (int)Math.Min(int.MaxValue, total);
    }

    /// <summary>
    /// A null callback does nothing. Before the client is welcomed, the callback runs at once with
    /// false and "notReady". Otherwise it runs when the request completes, with true and the
    /// storage JSON read from result.Extra, or false and an error code.
    /// </summary>
    public void RequestStorageJson(Action<bool, string> callback)
    {
        if (callback == null) return;
        if (!ClanClient.Welcomed)
        {
            callback(false, "notReady");
            return;
        }

        ClanRequests.Send(Op.ReadStorage, _ => { }, result =>
        {
            if (result.Ok) callback(true, StorageJson(StorageContents.Read(result.Extra))); else callback(false, RequestError(result));
        });
    }

    /// <summary>
    /// A timeout is checked before the token. Known tokens map to short codes, and any other token
    /// is returned with its leading '$' characters removed, so "$clans_err_x" becomes
    /// "clans_err_x".
    /// </summary>
    private static string RequestError(NetResult result)
    {
        if (result.TimedOut) return "timeout";
        switch (result.Token)
        {
            case "$clans_err_not_in_clan": return "notInClan";
            case "$clans_err_no_permission": return "noPermission";
            case "$clans_err_storage_off": return "storageOff";
            case "$clans_err_no_server": return "noServer";
            default: return result.Token.TrimStart('$');
        }
    }

    /// <summary>
    /// One tab object is written per OpenBy entry, so OpenBy.Count sets the number of tabs. Items
    /// whose Tab is outside that range appear nowhere. With two OpenBy entries, an item on tab 1
    /// appears only under the second tab.
    /// </summary>
    private static string StorageJson(StorageContents contents)
    {
        var json = new JsonOut().Object().Field("clan", contents.ClanId).Array("tabs");
        for (var t = 0; t < contents.OpenBy.Count; t++)
        {
            json.Object().Field("index", (long)t).Field("openBy", contents.OpenBy[t]).Array("items");
            foreach (var item in contents.Items)
            {
                if (item.Tab != t) continue;
                json.Object().Field("prefab", item.Prefab).Field("stack", (long)item.Stack).Field("quality", (long)item.Quality)
                    .Field("x", (long)item.X).Field("y", (long)item.Y).Field("custom", item.Custom).End();
            }

            json.End().End();
        }

        return json.End().End().ToString();
    }

    /// <summary>
    /// Registration goes to ApiEvents' static lists, so listeners added through either receiver
    /// share the same lists.
    /// </summary>
    public void AddChangedListener(Action listener) => ApiEvents.AddChanged(listener);
    public void RemoveChangedListener(Action listener) => ApiEvents.RemoveChanged(listener);
    public void AddServerEventListener(Action<string> listener) => ApiEvents.AddServer(listener);
    public void RemoveServerEventListener(Action<string> listener) => ApiEvents.RemoveServer(listener);

    // Shared helpers

    internal static string Localize(string text) => string.IsNullOrEmpty(text)
        ? ""
        : Localization.instance == null ? text : Localization.instance.Localize(text);

    /// <summary>
    /// An unknown rankId falls back to the last rank. For ids 10, 20, 30 and rankId 99 the result
    /// is 2. An empty list gives -1.
    /// </summary>
    protected static int IndexOf(List<RankDef> ranks, int rankId)
    {
        for (var i = 0; i < ranks.Count; i++) if (ranks[i].Id == rankId) return i;
        return ranks.Count - 1;
    }

    /// <summary>
    /// The index is below 0 only for an empty rank list. In that case StoredName is an empty string
    /// and the method returns false.
    /// </summary>
    protected static bool Rank(long clanId, int rankId, List<RankDef> ranks, out RankInfo rank)
    {
        var index = IndexOf(ranks, rankId);
        rank = new RankInfo
        {
            ClanId = clanId,
            Id = rankId,
            Index = index,
            StoredName = index < 0 ? "" : ranks[index].Name ?? ""
        };
        return index >= 0;
    }
}
