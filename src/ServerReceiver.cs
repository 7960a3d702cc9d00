/*
 * Answers the API's queries on the server by reading the clan store, the live session list and the
 * party service in memory, and applies treasury and shared-storage changes to that same store.
 * Each read builds a fresh view object from the records. Each write checks its input first; on a
 * rejection it returns false and sets a short error key, and on success it logs a row carrying the
 * caller's reason. The storage writes share StorageClan for the clan lookup and the storage
 * switch, AddItems for the accept, room and logging steps, and LogReason for cleaning the reason
 * and writing the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clans.Core;
using Clans.Net;
using Clans.Server;
using Clans.Server.Model;
using Clans.Settings;
using UnityEngine;

namespace Clans
{
    /// <summary>
    /// The server's view. Every read mirrors the server's own store, so it is served from
    /// memory and has nothing to wait for.
    /// </summary>
    internal sealed class ServerReceiver : ApiReceiver
    {
        /// <summary>
        /// The longest reason text, in characters, that LogReason passes to CleanText before
        /// writing a log row.
        /// </summary>
        private const int MaxReason = 120;

        /// <summary>
        /// Readiness needs two things: this process must be the server, and the clan store must
        /// have finished loading. On a client, or before the load, IsReady reports false.
        /// </summary>
        internal static bool Active => ZNet.instance != null && ZNet.instance.IsServer() &&
                                       ClanStore.Loaded;

        public override bool IsReady() => Active;
        public override bool HasFullData() => true;

        public override string GetAccountId(Player player)
        {
            if (player == null) return "";
            // The local player is resolved through GetLocalAccountId. Every other player is looked
            // up by the peer id held in the UserID of its ZDOID.
            if (player == Player.m_localPlayer) return GetLocalAccountId();
            return GetAccountIdOfPeer(player.GetZDOID().UserID);
        }

        public override string GetAccountIdOfPeer(long peerId)
        {
            // The lookup runs in order: first the session list, then the host's own session id,
            // then a connected peer through AccountId.ForPeer. A peer that none of these know
            // gives an empty string.
            string account = Sessions.AccountOfPeer(peerId);
            if (account != null) return account;
            // The host is not on its own list.
            if (peerId == ZDOMan.GetSessionID()) return GetLocalAccountId();
            ZNetPeer peer = ZNet.instance.GetPeer(peerId);
            return peer == null ? "" : AccountId.ForPeer(peer);
        }

        public override string GetAccountIdOfPlayerId(long playerId)
        {
            // A player id of 0 gives an empty string at once. Players spawned in the world are
            // searched first, then the PlayerId stored on each session, and the first match wins.
            if (playerId == 0) return "";
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && player.GetPlayerID() == playerId)
                    return GetAccountId(player);
            }
            foreach (ClanSender sender in Sessions.All)
            {
                if (sender.PlayerId == playerId) return sender.Account;
            }
            return "";
        }

        public override string GetPlayerName(string accountId)
        {
            if (string.IsNullOrEmpty(accountId)) return "";
            ClanSender sender = Sessions.Get(accountId);
            // A live session supplies the current character name. An offline account falls back to
            // the stored last character name, and an unknown account gives an empty string.
            if (sender != null) return sender.CharacterName;
            return ClanRules.Account(accountId, false)?.LastCharacterName ?? "";
        }

        public override bool IsOnline(string accountId) => Sessions.IsOnline(accountId);

        /// <summary>
        /// Returns a new list, so changes made by the caller leave the store's dictionary
        /// untouched.
        /// </summary>
        public override List<long> GetClanIds() => new List<long>(ClanStore.State.Clans.Keys);
        public override bool ClanExists(long clanId) => ClanRules.Clan(clanId) != null;
        public override string GetClanName(long clanId) => ClanRules.Clan(clanId)?.Name ?? "";
        public override long FindClanByName(string name) => ClanRules.ClanByName(name)?.Id ?? 0;

        public override int GetClanLevel(long clanId)
        {
            ClanRecord clan = ClanRules.Clan(clanId);
            return clan == null ? 0 : ClanRules.Level(clan);
        }

        public override bool AreAtWar(long clanA, long clanB)
        {
            // Clan id 0 means no clan, and a clan is never at war with itself. Otherwise any
            // Active war that involves both ids makes this true.
            if (clanA == 0 || clanB == 0 || clanA == clanB) return false;
            foreach (WarRecord war in ClanStore.State.Wars)
            {
                if (war.State == WarState.Active &&
                    war.Involves(clanA) && war.Involves(clanB)) return true;
            }
            return false;
        }

        protected override List<long> Enemies(long clanId)
        {
            var enemies = new List<long>();
            foreach (WarRecord war in ClanStore.State.Wars)
            {
                // Adds the opposing side of every Active war that involves this clan, in the order
                // the wars are stored.
                if (war.State == WarState.Active && war.Involves(clanId)) enemies.Add(war.Other(clanId));
            }
            return enemies;
        }

        protected override ClanView Clan(long clanId)
        {
            ClanRecord clan = ClanRules.Clan(clanId);
            if (clan == null) return null;

            // Always sets Detail and fills the server-side fields Xp, Treasury and the count of
            // shared tabs. The leader is looked up once for the account and once again for the
            // name.
            return new ClanView
            {
                Id = clan.Id,
                Name = clan.Name ?? "",
                Description = clan.Description ?? "",
                Level = ClanRules.Level(clan),
                MemberCount = clan.Members.Count,
                Recruiting = clan.Recruiting,
                LeaderAccount = ClanRules.Leader(clan)?.Account ?? "",
                LeaderName = ClanRules.Leader(clan)?.LastCharacterName ?? "",
                Detail = true,
                Xp = clan.Xp,
                Treasury = clan.Treasury,
                SharedTabs = clan.Storage.SharedTabs.Count
            };
        }

        /// <summary>
        /// Gives 0 when the account is unknown or has no stored clan.
        /// </summary>
        public override long GetClanIdOf(string accountId) => ClanRules.Account(accountId, false)?.ClanId ?? 0;

        protected override bool TryRank(string accountId, out RankInfo rank)
        {
            ClanRecord clan = ClanRules.ClanOf(accountId);
            MemberRecord member = ClanRules.Member(clan, accountId);
            // With no member record, the rank is left as a default RankInfo and the method returns
            // false. Otherwise Rank resolves the member's RankId against the clan's own rank list.
            if (member == null)
            {
                rank = new RankInfo();
                return false;
            }
            return Rank(clan.Id, member.RankId, clan.Ranks, out rank);
        }

        protected override List<MemberView> Members(long clanId)
        {
            var members = new List<MemberView>();
            ClanRecord clan = ClanRules.Clan(clanId);
            if (clan == null) return members;

            foreach (MemberRecord record in clan.Members.Values)
            {
                // The result of Rank is not checked here, so the view takes whatever RankInfo Rank
                // filled in.
                Rank(clan.Id, record.RankId, clan.Ranks, out RankInfo rank);
                members.Add(new MemberView
                {
                    Account = record.Account,
                    Name = record.LastCharacterName ?? "",
                    RankId = rank.Id,
                    RankIndex = rank.Index,
                    RankName = rank.StoredName,
                    Online = Sessions.IsOnline(record.Account),
                    JoinedUtc = record.JoinedUtc,
                    LastSeenUtc = record.LastSeenUtc
                });
            }
            return members;
        }

        public override List<string> GetOnlineMemberIds(long clanId)
        {
            var accounts = new List<string>();
            // Clan 0 gives an empty list. The loop keeps each live session whose stored account
            // belongs to this clan.
            if (clanId == 0) return accounts;
            // Reads the same live sessions the server's own fan-out uses.
            foreach (ClanSender sender in Sessions.All)
            {
                if (ClanRules.Account(sender.Account, false)?.ClanId == clanId) accounts.Add(sender.Account);
            }
            return accounts;
        }

        /// <summary>
        /// Gives null, not an empty list, when the clan does not exist.
        /// </summary>
        protected override List<RankDef> Ranks(long clanId) => ClanRules.Clan(clanId)?.Ranks;

        protected override ClanPermission Permissions(string accountId)
        {
            ClanRecord clan = ClanRules.ClanOf(accountId);
            return ClanRules.Permissions(clan, ClanRules.Member(clan, accountId));
        }

        protected override bool TryParty(string accountId, out PartyInfo party)
        {
            PartyService.Party record = PartyService.PartyOf(accountId);
            party = record == null
                ? new PartyInfo()
                : new PartyInfo
                {
                    PartyId = record.Id,
                    RaidId = record.RaidId,
                    Squad = PartyService.SquadOf(record)
                };
            // When the account is in no party, party is a default PartyInfo and the method returns
            // false.
            return record != null;
        }

        protected override PartyView Party(long partyId)
        {
            PartyService.Party party = PartyService.Find(partyId);
            return party == null ? null : View(party);
        }

        protected override RaidView Raid(long raidId)
        {
            PartyService.Raid raid = PartyService.FindRaid(raidId);
            if (raid == null) return null;

            var view = new RaidView { Id = raid.Id, Leader = raid.Leader ?? "" };
            foreach (long partyId in raid.Parties)
            {
                PartyService.Party party = PartyService.Find(partyId);
                // Party ids that no longer resolve are skipped, so Squads can hold fewer entries
                // than raid.Parties.
                if (party != null) view.Squads.Add(View(party));
            }
            return view;
        }

        private PartyView View(PartyService.Party party)
        {
            var view = new PartyView
            {
                Id = party.Id,
                Leader = party.Leader ?? "",
                RaidId = party.RaidId,
                Squad = PartyService.SquadOf(party)
            };
            foreach (string account in party.Members)
            {
                view.Members.Add(new PartyMemberView
                {
                    Account = account,
                    Name = GetPlayerName(account),
                    Online = Sessions.IsOnline(account),
                    ClanId = GetClanIdOf(account)
                });
            }
            return view;
        }

        // ------------------------------------------------------------- treasury

        public override long GetTreasury(long clanId) => ClanRules.Clan(clanId)?.Treasury ?? -1;

        public override bool AddTreasury(long clanId, long coins, string reason)
        {
            ClanRecord clan = ClanRules.Clan(clanId);
            // Rejects a missing clan, an amount of zero or less, and any amount that would
            // overflow. For example, with a treasury of 100, an amount of long.MaxValue - 50 is
            // larger than long.MaxValue - 100 and is refused.
            if (clan == null || coins <= 0 || coins > long.MaxValue - clan.Treasury) return false;
            ClanRules.AddTreasury(clan, coins);
            LogReason(clan, "$clans_log_api_treasury_in", reason, coins.ToString());
            return true;
        }

        public override bool TakeTreasury(long clanId, long coins, string reason)
        {
            ClanRecord clan = ClanRules.Clan(clanId);
            // Refuses to go below zero: a treasury of 30 cannot give 50. Taking exactly 30 is
            // allowed and leaves 0.
            if (clan == null || coins <= 0 || clan.Treasury < coins) return false;
            ClanRules.AddTreasury(clan, -coins);
            LogReason(clan, "$clans_log_api_treasury_out", reason, coins.ToString());
            return true;
        }

        // ------------------------------------------------------------- storage

        public override int GetSharedTabCount(long clanId) =>
            ClanRules.Clan(clanId)?.Storage.SharedTabs.Count ?? -1;

        protected override StorageContents Storage(long clanId)
        {
            ClanRecord clan = ClanRules.Clan(clanId);
            // Gives null for a missing clan.
            return clan == null ? null : StorageService.Contents(clan);
        }

        public override bool TakeStorageItems(long clanId, string itemsJson, string reason, out string error)
        {
            ClanRecord clan = StorageClan(clanId, out error);
            if (clan == null) return false;
            // The JSON becomes a map from prefab name to count. A result of null means it could
            // not be parsed.
            Dictionary<string, int> items = JsonOut.ParseItems(itemsJson);
            if (items == null) { error = "badItems"; return false; }

            // Only Short and TabOpen map to errors. Any other result counts as success and writes
            // one log row per item, named by its display token.
            switch (StorageService.TryTakeShared(clan, items, out _))
            {
                case StorageService.TakeResult.Short: error = "notEnough"; return false;
                case StorageService.TakeResult.TabOpen: error = "tabOpen"; return false;
            }
            foreach (KeyValuePair<string, int> taken in items)
                LogReason(clan, "$clans_log_api_storage_out", reason, taken.Value.ToString(), ItemToken(taken.Key));
            return true;
        }

        public override bool AddStorageItems(long clanId, string itemsJson, string reason, out string error)
        {
            ClanRecord clan = StorageClan(clanId, out error);
            if (clan == null) return false;
            Dictionary<string, int> added = JsonOut.ParseItems(itemsJson);
            if (added == null) { error = "badItems"; return false; }

            // Every item is built before anything is added, so a single unknown prefab aborts the
            // whole call with nothing stored.
            var items = new List<global::ItemDrop.ItemData>();
            foreach (KeyValuePair<string, int> pair in added)
            {
                global::ItemDrop.ItemData item = NewItem(pair.Key, pair.Value);
                if (item == null) { error = "unknownItem"; return false; }
                items.Add(item);
            }
            return AddItems(clan, items, reason, out error);
        }

        public override bool AddStorageItem(long clanId, global::ItemDrop.ItemData item, string reason, out string error)
        {
            ClanRecord clan = StorageClan(clanId, out error);
            if (clan == null) return false;
            // Needs a stack of at least 1 and shared item data. A missing drop prefab is reported
            // separately as unknownItem.
            if (item == null || item.m_stack < 1 || item.m_shared == null)
            {
                error = "badItems";
                return false;
            }
            if (item.m_dropPrefab == null) { error = "unknownItem"; return false; }
            // Hands the storage a clone of the item, not the caller's own object.
            return AddItems(clan, new List<global::ItemDrop.ItemData> { item.Clone() }, reason, out error);
        }

        private static bool AddItems(ClanRecord clan, List<global::ItemDrop.ItemData> items, string reason,
                                     out string error)
        {
            error = "";
            // All items must pass the storage settings before any are added, so one rejected item
            // stops the whole batch.
            foreach (var item in items)
            {
                if (!ClansSettings.Storage.Accepts(item)) { error = "notAccepted"; return false; }
            }
            if (!StorageService.TryAddShared(clan, items, out string full))
            {
                // When no item is named as full, the error is noRoom; when one is named, the error
                // is tabOpen.
                error = full == null ? "noRoom" : "tabOpen";
                return false;
            }
            foreach (var item in items)
                LogReason(clan, "$clans_log_api_storage_in", reason, item.m_stack.ToString(), item.m_shared.m_name);
            return true;
        }

        private static ClanRecord StorageClan(long clanId, out string error)
        {
            error = "";
            ClanRecord clan = ClanRules.Clan(clanId);
            // The clan is checked before the storage switch, so a missing clan reports noClan even
            // when storage is disabled.
            if (clan == null) { error = "noClan"; return null; }
            if (!ClansConfig.EnableStorage.Value) { error = "storageOff"; return null; }
            return clan;
        }

        private static global::ItemDrop.ItemData NewItem(string prefabName, int stack)
        {
            // Returns null when ObjectDB is not loaded or the prefab has no ItemDrop. A new item
            // gets the given stack, quality 1, full durability and the current world level, so
            // ("X", 5) gives a stack of 5 at quality 1.
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            var drop = prefab != null ? prefab.GetComponent<global::ItemDrop>() : null;
            if (drop == null) return null;
            global::ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = stack;
            item.m_quality = 1;
            item.m_durability = item.GetMaxDurability();
            item.m_worldLevel = (byte)Game.m_worldLevel;
            return item;
        }

        private static string ItemToken(string prefab)
        {
            GameObject gameObject = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var drop = gameObject != null ? gameObject.GetComponent<global::ItemDrop>() : null;
            // Falls back to the prefab name when the prefab does not resolve to an ItemDrop.
            return drop != null ? drop.m_itemData.m_shared.m_name : prefab;
        }

        private static void LogReason(ClanRecord clan, string token, string reason, params string[] args)
        {
            // The cleaned reason goes first, followed by the amounts. Taking 10 coins with the
            // reason "tax" logs the arguments ["tax", "10"]. An empty reason skips only the log
            // row; the change itself has already been made.
            string cleaned = ClanRules.CleanText(reason, MaxReason);
            if (cleaned.Length == 0) return;    // an empty reason writes no row
            ClanRules.Log(clan, token, new[] { cleaned }.Concat(args).ToArray());
        }
    }
}
