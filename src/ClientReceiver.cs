using System.Collections.Generic;
using System.Linq;
using Clans.Client;
using Clans.Core;
using Clans.Net;
using Clans.Server;
using Clans.Server.Model;

namespace Clans
{
    /// <summary>
    /// A player's view, answered from what the server has sent this client: the directory, the
    /// online roster, the wars, the party state and the full detail of the player's own clan only.
    /// Only the server changes clans, so every write is refused here.
    /// </summary>
    internal sealed class ClientReceiver : ApiReceiver
    {
        private const string NoServer = "noServer";

        public override bool IsReady() => ClanClient.Welcomed;
        /// <summary>
        /// Other clans' members, treasury and storage are never sent to a player.
        /// </summary>
        public override bool HasFullData() => false;

        public override string GetAccountId(Player player) => PlayerMap.AccountOf(player) ?? "";
        public override string GetAccountIdOfPeer(long peerId) => PlayerMap.AccountOfPeer(peerId) ?? "";

        public override string GetAccountIdOfPlayerId(long playerId)
        {
            if (playerId == 0) return "";
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && player.GetPlayerID() == playerId) return GetAccountId(player);
            }
            return "";
        }

        public override string GetPlayerName(string accountId)
        {
            if (string.IsNullOrEmpty(accountId)) return "";
            RosterEntry entry = ClanClient.RosterOf(accountId);
            if (entry != null) return entry.Name;
            // Offline clanmates are in the clan detail, offline party or raid mates in the squads.
            return MyMember(accountId)?.Name
                ?? PartyClient.Squads.SelectMany(s => s.Members).FirstOrDefault(m => m.Account == accountId)?.Name ?? "";
        }

        public override bool IsOnline(string accountId) => ClanClient.RosterOf(accountId) != null;

        public override List<long> GetClanIds() => new List<long>(ClanClient.Clans.Keys);
        public override bool ClanExists(long clanId) => ClanClient.Clans.ContainsKey(clanId);
        public override string GetClanName(long clanId) => ClanClient.Clan(clanId)?.Name ?? "";

        public override long FindClanByName(string name) =>
            ClanClient.Clans.Values.FirstOrDefault(c => ClanRules.NameKey(c.Name) == ClanRules.NameKey(name))?.Id ?? 0;

        public override int GetClanLevel(long clanId) => ClanClient.Clan(clanId)?.Level ?? 0;
        public override bool AreAtWar(long clanA, long clanB) => ClanClient.ActiveWar(clanA, clanB) != null;

        protected override List<long> Enemies(long clanId) => ClanClient.Wars
            .Where(w => w.State == WarState.Active && w.Involves(clanId)).Select(w => w.Other(clanId)).ToList();

        protected override ClanView Clan(long clanId)
        {
            ClanSummary clan = ClanClient.Clan(clanId);
            if (clan == null) return null;
            ClanDetailInfo detail = MyClan(clanId);
            return new ClanView
            {
                Id = clan.Id,
                Name = clan.Name ?? "",
                Description = clan.Description ?? "",
                Level = clan.Level,
                MemberCount = clan.MemberCount,
                Recruiting = clan.Recruiting,
                LeaderAccount = clan.LeaderAccount ?? "",
                LeaderName = clan.LeaderName ?? "",
                Detail = detail != null,
                Xp = detail?.Xp ?? -1,
                Treasury = detail?.Treasury ?? -1,
                SharedTabs = detail?.SharedTabs ?? -1
            };
        }

        // Offline clanmates are not on the roster, but the player's own clan detail lists them.
        public override long GetClanIdOf(string accountId) =>
            ClanClient.RosterOf(accountId) == null && MyMember(accountId) != null ? ClanClient.MyClan.Id : ClanClient.ClanIdOf(accountId);

        protected override bool TryRank(string accountId, out RankInfo rank)
        {
            MemberInfo member = MyMember(accountId);
            if (member != null) return Rank(ClanClient.MyClan.Id, member.RankId, ClanClient.MyClan.Ranks, out rank);

            // Players of other clans are known only while online, with the rank the roster gives.
            RosterEntry entry = ClanClient.RosterOf(accountId);
            if (entry == null || entry.ClanId == 0 || entry.RankIndex < 0)
            {
                rank = new RankInfo();
                return false;
            }
            rank = new RankInfo { ClanId = entry.ClanId, Id = entry.RankId, Index = entry.RankIndex, StoredName = entry.RankName ?? "" };
            return true;
        }

        protected override List<MemberView> Members(long clanId)
        {
            var members = new List<MemberView>();
            ClanDetailInfo detail = MyClan(clanId);
            if (detail != null)
            {
                foreach (MemberInfo member in detail.Members)
                {
                    Rank(detail.Id, member.RankId, detail.Ranks, out RankInfo rank);
                    members.Add(new MemberView
                    {
                        Account = member.Account,
                        Name = member.Name ?? "",
                        RankId = rank.Id,
                        RankIndex = rank.Index,
                        RankName = rank.StoredName,
                        Online = member.Online,
                        JoinedUtc = member.JoinedUtc,
                        LastSeenUtc = member.LastSeenUtc
                    });
                }
                return members;
            }
            // Another clan: only its members who are online now.
            foreach (RosterEntry entry in ClanClient.Roster.Values)
            {
                if (clanId == 0 || entry.ClanId != clanId) continue;
                members.Add(new MemberView
                {
                    Account = entry.Account,
                    Name = entry.Name ?? "",
                    RankId = entry.RankId,
                    RankIndex = entry.RankIndex,
                    RankName = entry.RankName ?? "",
                    Online = true
                });
            }
            return members;
        }

        public override List<string> GetOnlineMemberIds(long clanId)
        {
            if (clanId == 0) return new List<string>();
            return ClanClient.Roster.Values.Where(e => e.ClanId == clanId).Select(e => e.Account).ToList();
        }

        protected override List<RankDef> Ranks(long clanId) => MyClan(clanId)?.Ranks;

        protected override ClanPermission Permissions(string accountId)
        {
            if (accountId == ClanClient.MyAccount) return ClanClient.Me.Permissions;
            MemberInfo member = MyMember(accountId);
            if (member == null) return ClanPermission.None;
            List<RankDef> ranks = ClanClient.MyClan.Ranks;
            int index = IndexOf(ranks, member.RankId);
            return index < 0 ? ClanPermission.None
                : ClanPermissions.Effective(index, index > 0 ? ranks[index].Permissions : ClanPermission.None);
        }

        protected override bool TryParty(string accountId, out PartyInfo party)
        {
            RosterEntry entry = ClanClient.RosterOf(accountId);
            // Offline members of the player's own party or raid are not on the roster, but in its squads.
            int squad = entry == null ? PartyClient.Squads.FindIndex(s => s.Members.Exists(m => m.Account == accountId)) : -1;
            if (squad >= 0)
            {
                PartyView view = View(squad);
                party = new PartyInfo { PartyId = view.Id, RaidId = view.RaidId, Squad = view.Squad };
                return true;
            }
            if (entry == null || entry.PartyId == 0)
            {
                party = new PartyInfo();
                return false;
            }
            party = new PartyInfo { PartyId = entry.PartyId, RaidId = entry.RaidId, Squad = entry.Squad };
            return true;
        }

        /// <summary>
        /// Only the player's own party and the squads of its raid are known here.
        /// </summary>
        protected override PartyView Party(long partyId)
        {
            int index = PartyClient.Squads.FindIndex(s => s.PartyId == partyId);
            return index < 0 ? null : View(index);
        }

        protected override RaidView Raid(long raidId)
        {
            if (raidId == 0 || raidId != PartyClient.RaidId) return null;
            var view = new RaidView { Id = raidId, Leader = PartyClient.RaidLeader ?? "" };
            for (int i = 0; i < PartyClient.Squads.Count; i++) view.Squads.Add(View(i));
            return view;
        }

        private static PartyView View(int index)
        {
            PartyClient.Squad squad = PartyClient.Squads[index];
            var view = new PartyView
            {
                Id = squad.PartyId,
                Leader = squad.Leader ?? "",
                RaidId = PartyClient.RaidId,
                Squad = PartyClient.InRaid ? index + 1 : 0
            };
            foreach (PartyClient.Member member in squad.Members)
            {
                view.Members.Add(new PartyMemberView
                {
                    Account = member.Account,
                    Name = member.Name ?? "",
                    Online = member.Online,
                    ClanId = member.ClanId
                });
            }
            return view;
        }

        public override long GetTreasury(long clanId) => MyClan(clanId)?.Treasury ?? -1;
        public override int GetSharedTabCount(long clanId) => MyClan(clanId)?.SharedTabs ?? -1;

        /// <summary>
        /// A player holds no copy of the storage; RequestStorageJson fetches one from the server.
        /// </summary>
        protected override StorageContents Storage(long clanId) => null;

        public override bool AddTreasury(long clanId, long coins, string reason) => false;
        public override bool TakeTreasury(long clanId, long coins, string reason) => false;

        public override bool TakeStorageItems(long clanId, string itemsJson, string reason, out string error)
        {
            error = NoServer;
            return false;
        }

        public override bool AddStorageItems(long clanId, string itemsJson, string reason, out string error)
        {
            error = NoServer;
            return false;
        }

        public override bool AddStorageItem(long clanId, ItemDrop.ItemData item, string reason, out string error)
        {
            error = NoServer;
            return false;
        }

        private static ClanDetailInfo MyClan(long clanId)
        {
            ClanDetailInfo detail = ClanClient.MyClan;
            return detail != null && clanId != 0 && detail.Id == clanId ? detail : null;
        }

        private static MemberInfo MyMember(string accountId) =>
            ClanClient.MyClan?.Members.FirstOrDefault(m => m.Account == accountId);
    }
}
