using System;
using System.Collections.Generic;
using System.Linq;

namespace Clans;

/// <summary>
/// Static facade for other mods. Every call forwards to whichever receiver is current when it is
/// made, so the same call can answer from server data at one moment and client data at another.
/// </summary>
public static class API
{
    public const int ApiVersion = 1;

    /// <summary>
    /// Read on every call rather than cached, because the active receiver can switch between server
    /// and client at run time.
    /// </summary>
    private static IApiReceiver Receiver => ApiReceiver.Current;

    public static int GetApiVersion() => ApiVersion;
    public static string GetPluginVersion() => "1.0.1";
    public static string GetPluginId() => "BralaDex.Clans";

    /// <summary>True when this build of the API has a public method with the given name.</summary>
    public static bool HasEndpoint(string name) => GetEndpointNames().Contains(name);

    /// <summary>
    /// Every member name this build actually has, sorted and without duplicates.
    /// </summary>
    public static List<string> GetEndpointNames()
    {
        // Reflection also returns each overload, so Distinct keeps one entry per name; ordinal
        // sorting keeps the order culture independent.
        return typeof(API).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Select(m => m.Name).Distinct().OrderBy(n => n, StringComparer.Ordinal).ToList();
    }

    // State

    public static bool IsReady() => Receiver.IsReady();
    /// <summary>
    /// The answer can differ from IsReady, so callers that need member, treasury or storage detail
    /// should check this one too.
    /// </summary>
    public static bool HasFullData() => Receiver.HasFullData();
    public static string GetLocalAccountId() => Receiver.GetLocalAccountId();

    // Identity

    public static string GetAccountId(Player player) => Receiver.GetAccountId(player);
    /// <summary>
    /// Empty or missing ids come from the receiver; check before use.
    /// </summary>
    public static string GetAccountIdOfPeer(long peerId) => Receiver.GetAccountIdOfPeer(peerId);
    public static string GetAccountIdOfPlayerId(long playerId) => Receiver.GetAccountIdOfPlayerId(playerId);
    public static string GetPlayerName(string accountId) => Receiver.GetPlayerName(accountId);
    public static bool IsOnline(string accountId) => Receiver.IsOnline(accountId);

    // Clans: existence, settings, membership

    public static List<long> GetClanIds() => Receiver.GetClanIds();
    public static bool ClanExists(long clanId) => Receiver.ClanExists(clanId);
    public static string GetClanName(long clanId) => Receiver.GetClanName(clanId);
    /// <summary>
    /// Zero stands for "not in a clan" elsewhere in this API, so treat a zero result here as not
    /// found.
    /// </summary>
    public static long FindClanByName(string name) => Receiver.FindClanByName(name);
    public static int GetClanLevel(long clanId) => Receiver.GetClanLevel(clanId);
    /// <summary>
    /// Read from settings rather than from a clan, so it is the same whichever receiver is active.
    /// </summary>
    public static int GetMaxClanLevel() => Receiver.GetMaxClanLevel();
    public static int GetMemberCount(long clanId) => Receiver.GetMemberCount(clanId);
    public static string GetLeaderId(long clanId) => Receiver.GetLeaderId(clanId);
    public static bool AreAtWar(long clanA, long clanB) => Receiver.AreAtWar(clanA, clanB);
    /// <summary>
    /// An empty string, not "null" or "{}", is returned when the clan is unknown.
    /// </summary>
    public static string GetClanJson(long clanId) => Receiver.GetClanJson(clanId);
    public static string GetClansJson() => Receiver.GetClansJson();

    /// <summary>
    /// Zero means the account belongs to no clan; IsInClan and AreClanmates depend on this.
    /// </summary>
    public static long GetClanIdOf(string accountId) => Receiver.GetClanIdOf(accountId);
    public static long GetClanIdOfPlayer(Player player) => Receiver.GetClanIdOfPlayer(player);
    public static bool IsInClan(string accountId) => Receiver.IsInClan(accountId);
    /// <summary>
    /// Two accounts that are both clanless are not clanmates, because zero never counts as a match.
    /// </summary>
    public static bool AreClanmates(string accountA, string accountB) => Receiver.AreClanmates(accountA, accountB);
    public static List<string> GetMemberIds(long clanId) => Receiver.GetMemberIds(clanId);
    public static List<string> GetOnlineMemberIds(long clanId) => Receiver.GetOnlineMemberIds(clanId);
    public static string GetMembersJson(long clanId) => Receiver.GetMembersJson(clanId);

    // Ranks and permissions

    public static int GetRankIndex(string accountId) => Receiver.GetRankIndex(accountId);
    /// <summary>
    /// The rank id stays the same if ranks are reordered; the index does not. Index 0 is the leader
    /// rank.
    /// </summary>
    public static int GetRankId(string accountId) => Receiver.GetRankId(accountId);
    public static string GetRankName(string accountId) => Receiver.GetRankName(accountId);
    public static bool IsLeader(string accountId) => Receiver.IsLeader(accountId);

    /// <summary>
    /// <paramref name="permission"/> is a permission name as returned by <see cref="GetPermissionNames"/>.
    /// </summary>
    public static bool HasPermission(string accountId, string permission) => Receiver.HasPermission(accountId, permission);

    public static List<string> GetPermissionNames() => Receiver.GetPermissionNames();
    public static string GetRanksJson(long clanId) => Receiver.GetRanksJson(clanId);

    // Parties and raids

    public static long GetPartyId(string accountId) => Receiver.GetPartyId(accountId);
    /// <summary>
    /// As with clans, zero means no party, and two accounts without a party are not partymates.
    /// </summary>
    public static bool ArePartymates(string accountA, string accountB) => Receiver.ArePartymates(accountA, accountB);
    public static string GetPartyLeaderId(long partyId) => Receiver.GetPartyLeaderId(partyId);
    public static List<string> GetPartyMemberIds(long partyId) => Receiver.GetPartyMemberIds(partyId);
    public static string GetPartyJson(long partyId) => Receiver.GetPartyJson(partyId);

    public static long GetRaidId(string accountId) => Receiver.GetRaidId(accountId);
    /// <summary>
    /// Zero when the account has no party.
    /// </summary>
    public static int GetSquad(string accountId) => Receiver.GetSquad(accountId);
    public static bool AreRaidmates(string accountA, string accountB) => Receiver.AreRaidmates(accountA, accountB);
    public static string GetRaidLeaderId(long raidId) => Receiver.GetRaidLeaderId(raidId);
    public static List<string> GetRaidMemberIds(long raidId) => Receiver.GetRaidMemberIds(raidId);
    public static string GetRaidJson(long raidId) => Receiver.GetRaidJson(raidId);

    // Treasury and storage

    public static long GetTreasury(long clanId) => Receiver.GetTreasury(clanId);
    /// <summary>
    /// Returns false when the change is refused; the reason text is passed on to the receiver
    /// unchanged.
    /// </summary>
    public static bool AddTreasury(long clanId, long coins, string reason) => Receiver.AddTreasury(clanId, coins, reason);
    public static bool TakeTreasury(long clanId, long coins, string reason) => Receiver.TakeTreasury(clanId, coins, reason);

    /// <summary>
    /// -1 means the count is unknown to this receiver, which is different from zero tabs.
    /// </summary>
    public static int GetSharedTabCount(long clanId) => Receiver.GetSharedTabCount(clanId);

    /// <summary>
    /// A snapshot of the clan's shared storage. Empty when no snapshot is available.
    /// Use <see cref="RequestStorageJson"/> for an up-to-date copy.
    /// </summary>
    public static string GetStorageJson(long clanId) => Receiver.GetStorageJson(clanId);

    /// <summary>
    /// How many of one item prefab there are in the storage snapshot. -1 when there is no snapshot; 0 is a different, real answer.
    /// </summary>
    public static int CountStorageItem(long clanId, string prefab) => Receiver.CountStorageItem(clanId, prefab);

    /// <summary>
    /// Fetches an up-to-date copy of the clan's shared storage from the server, rather than the copy this client already has locally.
    /// </summary>
    public static void RequestStorageJson(Action<bool, string> callback) => Receiver.RequestStorageJson(callback);

    /// <summary>
    /// itemsJson is passed to the receiver as it is; on failure the reason is given in error.
    /// </summary>
    public static bool TakeStorageItems(long clanId, string itemsJson, string reason, out string error) => Receiver.TakeStorageItems(clanId, itemsJson, reason, out error);

    public static bool AddStorageItems(long clanId, string itemsJson, string reason, out string error) => Receiver.AddStorageItems(clanId, itemsJson, reason, out error);

    /// <summary>
    /// Takes a live item instance rather than JSON, for callers that already hold an
    /// ItemDrop.ItemData.
    /// </summary>
    public static bool AddStorageItem(long clanId, ItemDrop.ItemData item, string reason, out string error) => Receiver.AddStorageItem(clanId, item, reason, out error);

    // Events and messaging

    /// <summary>
    /// Fires when the client's clan directory, roster, account, clan detail or party state changes.
    /// </summary>
    public static void AddChangedListener(Action listener) => Receiver.AddChangedListener(listener);

    /// <summary>
    /// A listener that was never added is ignored without an error.
    /// </summary>
    public static void RemoveChangedListener(Action listener) => Receiver.RemoveChangedListener(listener);

    /// <summary>
    /// Receives each server-side event as a JSON object whose "event" field is one of:
    /// clanFounded, clanDisbanded, memberJoined, memberLeft, rankChanged, ranksChanged, levelChanged, treasuryChanged, storageChanged,
    /// partyJoined, partyLeft, partyLeaderChanged, partyDisbanded, raidJoined, raidLeft, raidLeaderChanged, raidDisbanded.
    /// </summary>
    public static void AddServerEventListener(Action<string> listener) => Receiver.AddServerEventListener(listener);

    /// <summary>
    /// Removal matches by delegate equality, so pass the same delegate instance that was added.
    /// </summary>
    public static void RemoveServerEventListener(Action<string> listener) => Receiver.RemoveServerEventListener(listener);
}
