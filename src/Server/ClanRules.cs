/*
 * Two static classes. ClanRules answers questions about clans, accounts, ranks and names by
 * reading ClanStore.State afresh on every call, and its write helpers (Log, AddXp, AddTreasury)
 * change a clan, then flag it for the Broadcaster and for saving. ClanServer registers the request
 * handlers, drives the per-frame ticks with a once-per-second housekeeping pass, runs the Hello
 * handshake, and clears per-world state when the game disconnects a peer or shuts the network
 * down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clans.Core;
using Clans.Net;
using Clans.Server.Model;
using Clans.Settings;

namespace Clans.Server
{
    /// <summary>
    /// Read-only queries and name checks shared by the services. Everything here derives from the one
    /// state object; nothing holds its own copy of a clan.
    /// </summary>
    internal static class ClanRules
    {
        /// <summary>
        /// Read on each access, so a query made while no world is loaded sees null and returns null
        /// or an empty result.
        /// </summary>
        internal static ClansWorldState State => ClanStore.State;

        /// <summary>
        /// With create set, an unknown account gets a new record stored under its key, and later
        /// calls return that same record; without it, an unknown account yields null.
        /// </summary>
        internal static AccountRecord Account(string account, bool create = false)
        {
            if (State == null || string.IsNullOrEmpty(account)) return null;
            if (State.Accounts.TryGetValue(account, out var found)) return found;
            if (!create) return null;

            var made = new AccountRecord { Account = account };
            State.Accounts[account] = made;
            return made;
        }

        internal static ClanRecord Clan(long id)
        {
            // Id 0 means no clan, so an account record with ClanId 0 resolves to null in ClanOf.
            if (State == null || id == 0) return null;
            State.Clans.TryGetValue(id, out var found);
            return found;
        }

        internal static ClanRecord ClanOf(string account)
        {
            var record = Account(account);
            return record != null ? Clan(record.ClanId) : null;
        }

        internal static ClanRecord ClanByName(string name)
        {
            if (State == null || string.IsNullOrEmpty(name)) return null;
            string key = NameKey(name);
            // Names are compared through NameKey, so "Iron Wolves " matches "iron wolves"; every
            // clan is scanned on each call.
            return State.Clans.Values.FirstOrDefault(c => NameKey(c.Name) == key);
        }

        internal static MemberRecord Member(ClanRecord clan, string account)
        {
            return clan != null && account != null && clan.Members.TryGetValue(account, out var m) ? m : null;
        }

        internal static int Level(ClanRecord clan)
        {
            // Clamps the stored level into 1..MaxLevel: a stored 0 reads as 1, and a value above
            // the cap reads as the cap, so Perks and NextLevel always look up a level in that
            // range.
            return Math.Max(1, Math.Min(clan.Level, ClansSettings.Levels.MaxLevel));
        }

        internal static ClanLevelDef Perks(ClanRecord clan) => ClansSettings.Levels.Get(Level(clan));

        /// <summary>Null at the level cap.</summary>
        internal static ClanLevelDef NextLevel(ClanRecord clan)
        {
            int level = Level(clan);
            return level >= ClansSettings.Levels.MaxLevel ? null : ClansSettings.Levels.Get(level + 1);
        }

        internal static int MaxMembers(ClanRecord clan) => Perks(clan).MaxMembers;

        /// <summary>
        /// Ranks are ordered from leader at index 0 to entry rank at the end; an empty list gives
        /// null for both.
        /// </summary>
        internal static RankDef LeaderRank(ClanRecord clan) => clan.Ranks.Count > 0 ? clan.Ranks[0] : null;
        internal static RankDef EntryRank(ClanRecord clan) => clan.Ranks.Count > 0 ? clan.Ranks[clan.Ranks.Count - 1] : null;

        internal static int RankIndex(ClanRecord clan, int rankId)
        {
            int index = clan.Ranks.FindIndex(r => r.Id == rankId);
            // With no ranks at all this returns -1.
            return index >= 0 ? index : clan.Ranks.Count - 1;   // a member on a removed rank sinks to the bottom
        }

        internal static bool IsLeader(ClanRecord clan, string account)
        {
            var member = Member(clan, account);
            return member != null && RankIndex(clan, member.RankId) == 0;
        }

        internal static MemberRecord Leader(ClanRecord clan)
        {
            // Null when no member sits on rank index 0.
            return clan.Members.Values.FirstOrDefault(m => RankIndex(clan, m.RankId) == 0);
        }

        internal static ClanPermission Permissions(ClanRecord clan, MemberRecord member)
        {
            if (clan == null || member == null) return ClanPermission.None;
            int index = RankIndex(clan, member.RankId);
            // The leader's rank flags are ignored and None is passed, leaving
            // ClanPermissions.Effective to decide what index 0 gets; other ranks pass their own
            // flags.
            return ClanPermissions.Effective(index, index > 0 ? clan.Ranks[index].Permissions : ClanPermission.None);
        }

        internal static bool Can(ClanRecord clan, string account, ClanPermission permission)
        {
            return ClanPermissions.Has(Permissions(clan, Member(clan, account)), permission);
        }

        internal static bool Outranks(ClanRecord clan, string actor, string target)
        {
            var a = Member(clan, actor);
            var t = Member(clan, target);
            // Lower index means higher rank, so equal ranks do not outrank each other, and a
            // non-member on either side gives false.
            return a != null && t != null && RankIndex(clan, a.RankId) < RankIndex(clan, t.RankId);
        }

        internal static string NameKey(string name) => (name ?? "").Trim().ToLowerInvariant();

        /// <summary>Trims control characters and markup-breaking angle brackets; those arrive from clients.</summary>
        internal static string CleanText(string text, int maxLength)
        {
            if (text == null) return "";
            // Unwanted characters are removed rather than replaced, so "a<b>" becomes "ab"; the
            // length cap is applied after trimming.
            string clean = new string(text.Where(c => c != '\n' && c != '\r' && c != '\t' && c != '<' && c != '>').ToArray()).Trim();
            return clean.Length <= maxLength ? clean : clean.Substring(0, maxLength);
        }

        /// <summary>Keeps newlines, for the motto and the information panel.</summary>
        internal static string CleanMultiline(string text, int maxLength)
        {
            if (text == null) return "";
            // Same as CleanText except '\n' is kept.
            string clean = new string(text.Where(c => c != '<' && c != '>' && c != '\r' && c != '\t').ToArray()).Trim();
            return clean.Length <= maxLength ? clean : clean.Substring(0, maxLength);
        }

        /// <summary>Returns the reason a name is refused, or null when it is fine.</summary>
        internal static string CheckName(string name, long exceptClanId = 0)
        {
            int min = ClansConfig.NameMinLength.Value;
            // Max is raised to at least min, so a config of min 3 and max 2 accepts exactly three
            // characters instead of refusing every name.
            int max = Math.Max(min, ClansConfig.NameMaxLength.Value);
            if (string.IsNullOrEmpty(name) || name.Length < min || name.Length > max) return "$clans_err_name_length";
            // Only letters, digits, space, hyphen, underscore and apostrophe pass.
            if (name.Any(c => !(char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' || c == '\''))) return "$clans_err_name_chars";

            var owner = ClanByName(name);
            // exceptClanId lets a clan keep its own name, so a rename that only changes letter
            // case is not refused as taken.
            return owner != null && owner.Id != exceptClanId ? "$clans_err_name_taken" : null;
        }

        internal static void Log(ClanRecord clan, string token, params string[] args)
        {
            // A null args array is stored as an empty list.
            clan.Log.Add(new LogEntry { Utc = ClanStore.Now, Token = token, Args = new List<string>(args ?? new string[] { }) });

            int keep = ClansConfig.LogEntriesKept.Value;
            // Drops the oldest entries from the front: with 100 kept and 101 present, the first
            // entry is removed.
            if (clan.Log.Count > keep) clan.Log.RemoveRange(0, clan.Log.Count - keep);
            Broadcaster.MarkDetail(clan.Id);
            ClanStore.MarkDirty();
        }

        internal static void AddXp(ClanRecord clan, long amount, string reasonToken)
        {
            // Zero and negative amounts are ignored, so XP never falls through this method.
            if (amount <= 0) return;

            long before = clan.Xp;
            clan.Xp += amount;
            Log(clan, "$clans_log_xp", amount.ToString(), reasonToken ?? "");

            var next = NextLevel(clan);
            // Logs only when this gain crosses the threshold: with 1000 required, 900 plus 200
            // logs once, and a later plus 50 does not log again. The level itself is not raised
            // here.
            if (next != null && before < next.XpRequired && clan.Xp >= next.XpRequired)
                Log(clan, "$clans_log_level_ready", (Level(clan) + 1).ToString());

            Broadcaster.MarkDetail(clan.Id);
            ClanStore.MarkDirty();
        }

        internal static void AddTreasury(ClanRecord clan, long coins)
        {
            long before = clan.Treasury;
            // The balance is floored at 0: 50 plus -80 leaves 0, and the reported change is -50,
            // the amount actually moved.
            clan.Treasury = Math.Max(0, clan.Treasury + coins);
            Broadcaster.MarkDetail(clan.Id);
            ClanStore.MarkDirtySoon();
            // Reported at the source, so every route that changes the treasury is counted alike.
            if (clan.Treasury != before) ApiEvents.TreasuryChanged(clan, clan.Treasury - before);
        }
    }

    /// <summary>
    /// Server bootstrap and dispatch. The services register their handlers from here so ordering is
    /// deterministic.
    /// </summary>
    internal static class ClanServer
    {
        const float HousekeepingSeconds = 1f;

        /// <summary>
        /// Starts at 0, so the first tick after loading runs housekeeping.
        /// </summary>
        static float housekeepingTimer;

        internal static void Init()
        {
            ClanNet.RegisterServer(Op.Hello, OnHello);
            ClanNet.RegisterServer(Op.Ping, OnPing);

            ClanService.Register();
            LevelService.Register();
            MailboxService.Register();
            PartyService.Register();
            XpShareService.Register();
            WarService.Register();
            StorageService.Register();
            ActivityService.Register();
            ChatService.Register();
            PositionRelay.Register();
            BountyRelay.Register();
            LootRolls.Init();
        }

        internal static ClansWorldState State => ClanStore.State;

        internal static void Tick(float dt)
        {
            // Nothing ticks until the store has loaded.
            if (!ClanStore.EnsureLoaded()) return;

            ClanStore.Tick(dt);
            WorldBiomeIndex.Tick(dt);
            PartyService.Tick(dt);
            PositionRelay.Tick(dt);
            BountyRelay.Tick(dt);
            Broadcaster.Tick(dt);

            housekeepingTimer -= dt;
            // One housekeeping pass per tick at most: a long frame does not queue extra passes, it
            // just resets the timer.
            if (housekeepingTimer > 0) return;
            housekeepingTimer = HousekeepingSeconds;

            long now = ClanStore.Now;
            ClanService.Housekeeping(now);
            WarService.Housekeeping(now);
            StorageService.Housekeeping(now);
            // ActivityService also receives the interval length, since the time between passes is
            // HousekeepingSeconds.
            ActivityService.Housekeeping(now, HousekeepingSeconds);
            BountyRelay.Housekeeping(now);
        }

        internal static void OnStateLoaded()
        {
            ClanService.OnStateLoaded();
            ActivityService.OnStateLoaded();
            BountyRelay.OnStateLoaded();
            // Marks everything for broadcast, so clients receive the freshly loaded state.
            Broadcaster.MarkAll();
        }

        internal static void OnWorldUnload()
        {
            // Unloads the store first, then clears sessions and each service's in-memory state,
            // ending with the network session.
            ClanStore.Unload();
            Sessions.Clear();
            Broadcaster.Reset();
            ClanService.Reset();
            PartyService.Reset();
            XpShareService.Reset();
            WarService.Reset();
            StorageService.Reset();
            ActivityService.Reset();
            ChatService.Reset();
            PositionRelay.Reset();
            BountyRelay.Reset();
            WorldBiomeIndex.Reset();
            ClanNet.ResetSession();
        }

        // ---- session -------------------------------------------------------------------------------

        static void OnHello(ServerRequest request)
        {
            // Refused until the store is loaded; the client must send protocol number 2, which the
            // welcome also writes back.
            if (!ClanStore.EnsureLoaded()) { request.Fail("$clans_err_not_ready"); return; }
            if (request.Body.ReadInt() != 2) { request.Fail("$clans_err_version"); return; }

            var sender = request.Sender;
            // The session is recorded before the account goes online, so later steps in this
            // handler can reach the sender.
            Sessions.Touch(sender);
            ClanService.OnAccountOnline(sender);

            ConfigNetwork.SendAllTo(sender);   // the settings before the welcome
            // The reply carries the request's ReqId so the client can match it. The fields must be
            // written in the order the client reads them: protocol, account, server time, weekly
            // period start and end, capability flags.
            ClanNet.Send(sender, Op.Welcome, request.ReqId, pkg =>
            {
                pkg.Write(2);
                pkg.Write(sender.Account);
                pkg.Write(ClanStore.Now);
                pkg.Write(WeeklyClock.PeriodStart(ClanStore.Now));
                pkg.Write(WeeklyClock.PeriodEnd(ClanStore.Now));
                pkg.Write((int)Compat.ModPresence.ServerCapabilities());
            });

            Broadcaster.SendEverythingTo(sender);
            PartyService.OnAccountOnline(sender);   // before the mailbox
            MailboxService.SendPending(sender);
            BountyRelay.OnAccountOnline(sender);

            Logger.LogInfo($"{sender} is online.");
        }

        static void OnPing(ServerRequest request)
        {
            // Echoes the client's own value back so the client can measure the round trip.
            long sent = request.Body.ReadLong();
            ClanNet.Send(request.Sender, Op.Pong, request.ReqId, pkg => pkg.Write(sent));
        }

        // ---- disconnects ---------------------------------------------------------------------------

        /// <summary>
        /// Removes leaving peers from presence and marks their account offline. Runs as a prefix, while
        /// the peer still exists.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
        static class DisconnectPatch
        {
            static void Prefix(ZNetPeer peer)
            {
                // Runs only on the server; a null peer is ignored.
                if (ZNet.instance == null || !ZNet.instance.IsServer() || peer == null) return;

                // Null for a peer that never had a session, such as one that disconnected before
                // Hello, in which case nothing else runs.
                string account = Sessions.RemovePeer(peer.m_uid);
                if (account == null) return;

                ClanService.OnAccountOffline(account);
                Logger.LogInfo($"{peer.m_playerName} ({account}) went offline.");
            }
        }

        /// <summary>
        /// Leaving the world (the game's network shutdown) resets the server state.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class WorldUnloadPatch
        {
            /// <summary>
            /// Runs after the game's shutdown completes, clearing everything OnWorldUnload resets.
            /// </summary>
            static void Postfix() => OnWorldUnload();
        }
    }
}
