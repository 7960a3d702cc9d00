/*
 * Declares the types an outside caller uses to read and change clan, party, raid, treasury and
 * storage state: a delegate that produces option lists, two enums, two plain value structs and one
 * interface. Players are named by account-id strings and groups by numeric clan, party and raid
 * ids. Many reads return JSON text rather than typed objects. Storage can be read either directly
 * or through a callback. Paired add and remove methods let a caller subscribe to change
 * notifications and server events.
 */
using System;
using System.Collections.Generic;

namespace Clans
{
    /// <summary>
    /// Takes the input already split into strings and returns the candidate option strings for it.
    /// </summary>
    internal delegate System.Collections.Generic.List<string> OptionProvider(string[] input);

    /// <summary>
    /// Backed by a byte and counted in declared order, so Info is 0, Detail 1, Warning 2 and Error
    /// 3.
    /// </summary>
    internal enum OutputLevel : byte
    {
        Info,
        Detail,
        Warning,
        Error,
    }

    /// What to do when a response section carries a key the mod doesn't recognize.
    internal enum UnknownKeyPolicy
    {
        /// <summary>
        /// As the first member this is value 0, which is what a field of this type holds before
        /// anything is assigned.
        /// </summary>
        WarnAndContinue,
        Strict,
        Silent,
    }

    /// <summary>
    /// A default instance has PartyId 0, RaidId 0 and Squad 0.
    /// </summary>
    internal struct PartyInfo
    {
        internal long PartyId;
        internal long RaidId;
        internal int Squad;
    }

    internal struct RankInfo
    {
        internal long ClanId;
        internal int Id;
        internal int Index;
        /// <summary>
        /// Being a reference field in a struct, this is null rather than text in a default
        /// instance.
        /// </summary>
        internal string StoredName;
    }

    /// <summary>
    /// Accounts cross this interface as strings, while clans, parties and raids are identified by
    /// 64-bit numbers.
    /// </summary>
    internal interface IApiReceiver
    {
        bool IsReady();
        bool HasFullData();
        string GetLocalAccountId();

        string GetAccountId(Player player);
        string GetAccountIdOfPeer(long peerId);
        string GetAccountIdOfPlayerId(long playerId);
        string GetPlayerName(string accountId);
        bool IsOnline(string accountId);

        List<long> GetClanIds();
        bool ClanExists(long clanId);
        string GetClanName(long clanId);
        long FindClanByName(string name);
        int GetClanLevel(long clanId);
        int GetMaxClanLevel();
        int GetMemberCount(long clanId);
        string GetLeaderId(long clanId);
        bool AreAtWar(long clanA, long clanB);
        string GetClanJson(long clanId);
        string GetClansJson();

        long GetClanIdOf(string accountId);
        long GetClanIdOfPlayer(Player player);
        bool IsInClan(string accountId);
        bool AreClanmates(string accountA, string accountB);
        List<string> GetMemberIds(long clanId);
        List<string> GetOnlineMemberIds(long clanId);
        string GetMembersJson(long clanId);
        int GetRankIndex(string accountId);
        int GetRankId(string accountId);
        string GetRankName(string accountId);
        bool IsLeader(string accountId);
        bool HasPermission(string accountId, string permission);
        List<string> GetPermissionNames();
        string GetRanksJson(long clanId);

        long GetPartyId(string accountId);
        bool ArePartymates(string accountA, string accountB);
        string GetPartyLeaderId(long partyId);
        List<string> GetPartyMemberIds(long partyId);
        string GetPartyJson(long partyId);

        long GetRaidId(string accountId);
        int GetSquad(string accountId);
        bool AreRaidmates(string accountA, string accountB);
        string GetRaidLeaderId(long raidId);
        List<string> GetRaidMemberIds(long raidId);
        string GetRaidJson(long raidId);

        /// <summary>
        /// Coin amounts are 64-bit on both reads and writes.
        /// </summary>
        long GetTreasury(long clanId);
        bool AddTreasury(long clanId, long coins, string reason);
        bool TakeTreasury(long clanId, long coins, string reason);
        int GetSharedTabCount(long clanId);
        string GetStorageJson(long clanId);
        int CountStorageItem(long clanId, string prefab);
        /// <summary>
        /// The result arrives through the callback as a flag and a string, not as a return value.
        /// </summary>
        void RequestStorageJson(Action<bool, string> callback);
        /// <summary>
        /// Each bulk storage write returns a flag and also hands back a string through the out
        /// parameter.
        /// </summary>
        bool TakeStorageItems(long clanId, string itemsJson, string reason, out string error);
        bool AddStorageItems(long clanId, string itemsJson, string reason, out string error);
        bool AddStorageItem(long clanId, ItemDrop.ItemData item, string reason, out string error);

        /// <summary>
        /// Listeners are attached and detached in pairs, so a caller should keep the delegate it
        /// attached in order to remove it later.
        /// </summary>
        void AddChangedListener(Action listener);
        void RemoveChangedListener(Action listener);

        void AddServerEventListener(Action<string> listener);
        void RemoveServerEventListener(Action<string> listener);
    }
}
