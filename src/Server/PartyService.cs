/*
 * Holds every party, raid and pending invite in static dictionaries, serves the client requests
 * wired up in Register, and sends PartyState snapshots to online accounts. Each handler validates
 * the request, changes parties, raids, partyOf or invites, then calls MarkParty or MarkRaid. Those
 * calls queue party ids in dirtyParties and mark the clan roster. Tick runs at most every quarter
 * second: it closes expired invites, drops accounts whose disconnect grace has run out, then sends
 * one snapshot to each member of every queued party. Parties, raids and invites take their ids
 * from one counter, so 0 can mean "none".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clans.Net;
using Clans.Settings;
using UnityEngine;

namespace Clans.Server
{
    /// <summary>
    /// Parties and raids. A party is a persistent fireteam; a raid links parties
    /// into a configured number of squads, led by one raid leader. Membership and
    /// leadership changes are pushed to the affected online accounts as PartyState
    /// snapshots; full lists reach everyone through the clan roster broadcast.
    /// </summary>
    internal static class PartyService
    {
        /// <summary>
        /// SendInvite writes this value as a byte in the invite packet, so the numbers are part of
        /// that packet.
        /// </summary>
        internal enum InviteKind : byte
        {
            Party = 0,
            Raid = 1,
        }

        /// <summary>
        /// Leader is kept among Members by every handler that changes membership or leadership. A
        /// RaidId of 0 means no raid. Members stays in join order, and when a leader leaves, the
        /// new leader is picked from that order.
        /// </summary>
        internal sealed class Party
        {
            internal long Id;
            internal string Leader;
            internal long RaidId;
            internal readonly List<string> Members = new List<string>();
        }

        /// <summary>
        /// The order of Parties sets the squad numbers: SquadOf is index + 1, so removing a party
        /// moves every later squad down by one. Leader is an account name, not a party id.
        /// </summary>
        internal sealed class Raid
        {
            internal long Id;
            internal string Leader;
            internal readonly List<long> Parties = new List<long>();
        }

        /// <summary>
        /// Both kinds store the inviter's own party in PartyId; a raid invite finds its raid only
        /// when it is accepted. Expires is on the Time.unscaledTime clock.
        /// </summary>
        private sealed class Invite
        {
            internal long Id;
            internal InviteKind Kind;
            internal string From;
            internal string FromName;
            internal string To;
            internal long PartyId;
            internal float Expires;
        }

        private static readonly Dictionary<long, Party> parties = new Dictionary<long, Party>();
        private static readonly Dictionary<long, Raid> raids = new Dictionary<long, Raid>();
        /// <summary>
        /// Lookup from account to party id. Join, RemoveFromParty and MoveToSquad update it
        /// together with Party.Members; the two must never disagree.
        /// </summary>
        private static readonly Dictionary<string, long> partyOf = new Dictionary<string, long>();
        private static readonly Dictionary<long, Invite> invites = new Dictionary<long, Invite>();
        /// <summary>
        /// Disconnect time for each offline account that is still in a party. Tick removes the
        /// account from its party once the grace period has passed.
        /// </summary>
        private static readonly Dictionary<string, float> offlineSince = new Dictionary<string, float>();
        /// <summary>
        /// Party ids waiting for a PartyState push. Tick sends them all at once, so several changes
        /// within one tick lead to a single snapshot per member.
        /// </summary>
        private static readonly HashSet<long> dirtyParties = new HashSet<long>();
        /// <summary>
        /// Reset does not set this back, so ids are not reused after a reset. Starting at 1 keeps 0
        /// free to mean "no party" or "no raid".
        /// </summary>
        private static long nextId = 1;

        /// <summary>
        /// Tick does its work at most once per this many seconds.
        /// </summary>
        private const float TickSeconds = 0.25f;
        private static float tickTimer;

        /// <summary>
        /// This is the live dictionary view, so changing parties while a caller enumerates it
        /// throws.
        /// </summary>
        internal static IEnumerable<Party> AllParties => parties.Values;

        /// <summary>
        /// Registration must run before clients send these ops. Leave, kick, respond, leader, squad
        /// and raid-leave requests skip CheckEnabled.
        /// </summary>
        internal static void Register()
        {
            ClanNet.RegisterServer(Op.CreateParty, OnCreate);
            ClanNet.RegisterServer(Op.InviteParty, OnInvite);
            ClanNet.RegisterServer(Op.RespondInvite, OnRespond);
            ClanNet.RegisterServer(Op.LeaveParty, OnLeave);
            ClanNet.RegisterServer(Op.KickParty, OnKick);
            ClanNet.RegisterServer(Op.SetPartyLeader, OnSetLeader);
            ClanNet.RegisterServer(Op.InviteSquadToRaid, OnInviteRaid);
            ClanNet.RegisterServer(Op.LeaveRaid, OnLeaveRaid);
            ClanNet.RegisterServer(Op.MoveToSquad, OnMoveToSquad);
            ClanNet.RegisterServer(Op.SetRaidLeader, OnSetRaidLeader);
        }

        /// <summary>
        /// The config value is read on every access, so a toggle takes effect with the next
        /// request.
        /// </summary>
        internal static bool Enabled => ClansConfig.EnableParties.Value;

        /// <summary>
        /// tickTimer and nextId are left as they are.
        /// </summary>
        internal static void Reset()
        {
            parties.Clear();
            raids.Clear();
            partyOf.Clear();
            invites.Clear();
            offlineSince.Clear();
            dirtyParties.Clear();
        }

        internal static Party PartyOf(string account)
        {
            // Checking for null first matters, because a Dictionary lookup with a null key throws.
            if (account == null || !partyOf.TryGetValue(account, out long id)) return null;
            parties.TryGetValue(id, out Party p);
            return p;
        }

        internal static Raid RaidOf(Party party)
        {
            // Because a null party returns null here, chains such as RaidOf(PartyOf(x)) need no
            // separate null check.
            if (party == null || party.RaidId == 0) return null;
            raids.TryGetValue(party.RaidId, out Raid r);
            return r;
        }

        internal static Party Find(long partyId)
        {
            parties.TryGetValue(partyId, out Party p);
            return p;
        }

        internal static Raid FindRaid(long raidId)
        {
            raids.TryGetValue(raidId, out Raid r);
            return r;
        }

        /// <summary>1-based squad number within the party's raid, 0 with no raid.</summary>
        internal static int SquadOf(Party party)
        {
            Raid raid = RaidOf(party);
            // Example: with Parties [12, 7, 30], party 7 is at index 1, so it is squad 2. A party
            // missing from the list gives IndexOf -1, which becomes 0.
            return raid == null ? 0 : raid.Parties.IndexOf(party.Id) + 1;
        }

        internal static bool IsOnline(string account) => Sessions.IsOnline(account);

        /// <summary>
        /// The query is lazy and skips raid entries whose party id is no longer in parties.
        /// </summary>
        internal static IEnumerable<string> RaidMembers(Raid raid) => raid.Parties.Select(id =>
            parties.TryGetValue(id, out Party p) ? p : null).Where(p => p != null).SelectMany(p => p.Members);

        /// <summary>The account's party, created on the spot if it has none.</summary>
        internal static Party EnsureParty(string account) => PartyOf(account) ?? Create(account);

        /// <summary>Admits the sender into the party of the account that posted a party
        /// link in chat — membership re-checked, the invite itself never needed.</summary>
        internal static void JoinFromChat(ServerRequest request, long partyId, string poster)
        {
            if (!CheckEnabled(request)) return;
            // The link only works while the party exists and the poster still leads it. A change
            // of leader or a disband makes old links fail.
            if (!parties.TryGetValue(partyId, out Party party) || party.Leader != poster)
            {
                request.Fail("$clans_err_invite_gone");
                return;
            }
            if (PartyOf(request.Sender.Account) != null)
            {
                request.Fail("$clans_err_in_party");
                return;
            }
            // The limit is checked with >=, so with MaxPartySize 5 a party of 5 refuses the sixth
            // member.
            if (party.Members.Count >= ClansConfig.MaxPartySize.Value)
            {
                request.Fail("$clans_err_party_full", ClansConfig.MaxPartySize.Value.ToString());
                return;
            }
            Join(party, request.Sender);
            request.Ok();
        }

        /// <summary>The whole raid when the party is in one, otherwise just the party.</summary>
        internal static IEnumerable<string> Companions(Party party)
        {
            // Callers must pass a non-null party: RaidOf accepts null, but the fallback branch
            // reads party.Members.
            Raid raid = RaidOf(party);
            return raid != null
                ? raid.Parties.Select(id => parties.TryGetValue(id, out Party p) ? p : null).Where(p => p != null).SelectMany(p => p.Members)
                : party.Members;
        }

        /// <summary>Fills party fields of a roster entry.</summary>
        internal static void FillRoster(RosterEntry entry)
        {
            Party party = PartyOf(entry.Account);
            // An account without a party leaves the entry's party fields as they were.
            if (party == null) return;
            entry.PartyId = party.Id;
            entry.RaidId = party.RaidId;
            entry.Squad = SquadOf(party);
            entry.PartyLeader = party.Leader == entry.Account;
            // With no raid, ?. gives null, which never equals a non-null account, so the flag is
            // false.
            entry.RaidLeader = RaidOf(party)?.Leader == entry.Account;
        }

        /// <summary>Called on disconnect: the grace timer starts now.</summary>
        internal static void OnAccountOffline(string account)
        {
            // Only party members get a grace timer. Marking the party lets the rest of the party
            // see this member go offline in the next snapshot, since SendState writes IsOnline for
            // each member.
            if (PartyOf(account) != null)
            {
                offlineSince[account] = Time.unscaledTime;
                MarkParty(PartyOf(account));
            }
            // ToList copies the matches first, because CloseInvite removes entries from invites
            // during the loop. Invites the account sent and invites it received are both closed at
            // once.
            foreach (Invite invite in invites.Values.Where(i => i.To == account || i.From == account).ToList())
                CloseInvite(invite, "$clans_invite_closed_offline");
        }

        /// <summary>Called on (re)login.</summary>
        internal static void OnAccountOnline(ClanSender sender)
        {
            // Removing the entry cancels the pending timeout. If the grace period already ran out,
            // the account is no longer in a party and SendState sends it an empty state.
            offlineSince.Remove(sender.Account);
            Party party = PartyOf(sender.Account);
            if (party != null) MarkParty(party);
            // This sends state to the returning account at once; the other members get theirs on
            // the next flush.
            SendState(sender.Account);
        }

        /// <summary>Clan life-cycle changes refresh the party state of the account.</summary>
        internal static void OnClanChanged(string account)
        {
            Party party = PartyOf(account);
            if (party != null) MarkParty(party);
        }

        internal static void Tick(float dt)
        {
            // The timer is reset to TickSeconds, not increased by it, so a long frame (dt 1.0)
            // still runs the work only once.
            tickTimer -= dt;
            if (tickTimer > 0f) return;
            tickTimer = TickSeconds;
            float now = Time.unscaledTime;

            // Invites are closed when Expires <= now. For example, an invite created at 100 with a
            // 60-second expiry closes at the first tick at or after 160.
            foreach (Invite invite in invites.Values.Where(i => i.Expires <= now).ToList())
                CloseInvite(invite, "$clans_invite_closed_expired");

            float grace = ClansConfig.DisconnectGraceSeconds.Value;
            // The timeout requires strictly more than grace. ToList is needed because the loop
            // removes entries, and RemoveFromParty removes from offlineSince as well.
            foreach (KeyValuePair<string, float> entry in offlineSince.Where(e => now - e.Value > grace).ToList())
            {
                offlineSince.Remove(entry.Key);
                RemoveFromParty(entry.Key, "$clans_party_log_timed_out", "timedOut");
            }

            // Flushing runs last, so removals made in this tick are pushed in the same tick.
            // PushParty skips ids of parties disbanded since they were queued.
            if (dirtyParties.Count > 0)
            {
                foreach (long id in dirtyParties.ToList()) PushParty(id);
                dirtyParties.Clear();
            }
        }

        private static bool CheckEnabled(ServerRequest request)
        {
            if (Enabled) return true;
            request.Fail("$clans_err_parties_off");
            return false;
        }

        private static void OnCreate(ServerRequest request)
        {
            if (!CheckEnabled(request)) return;
            if (PartyOf(request.Sender.Account) != null)
            {
                request.Fail("$clans_err_in_party");
                return;
            }
            Create(request.Sender.Account);
            request.Ok();
        }

        /// <summary>
        /// Callers must first check that the leader has no party; otherwise partyOf is overwritten
        /// and the account ends up in two member lists. MarkParty queues a snapshot for the new
        /// leader.
        /// </summary>
        private static Party Create(string leader)
        {
            var party = new Party { Id = nextId++, Leader = leader };
            party.Members.Add(leader);
            parties[party.Id] = party;
            partyOf[leader] = party.Id;
            // Creating your own party supersedes invites addressed to you as a stranger.
            foreach (Invite invite in invites.Values.Where(i => i.To == leader && i.Kind == InviteKind.Party).ToList())
                CloseInvite(invite, "$clans_invite_closed_joined");
            MarkParty(party);
            ApiEvents.PartyJoined(party.Id, leader);
            return party;
        }

        private static void OnInvite(ServerRequest request)
        {
            // The target is an account name. A sender with no party becomes leader of a new one
            // here, so the leader check below passes for them.
            string target = request.Body.ReadString();
            if (!CheckEnabled(request)) return;
            ClanSender sender = request.Sender;
            if (target == sender.Account)
            {
                request.Fail("$clans_err_bad_request");
                return;
            }
            ClanSender to = Sessions.Get(target);
            if (to == null)
            {
                request.Fail("$clans_err_not_online");
                return;
            }
            if (PartyOf(target) != null)
            {
                request.Fail("$clans_err_target_in_party", to.CharacterName);
                return;
            }
            Party party = PartyOf(sender.Account) ?? Create(sender.Account);
            if (party.Leader != sender.Account)
            {
                request.Fail("$clans_err_party_leader_only");
                return;
            }
            if (party.Members.Count >= ClansConfig.MaxPartySize.Value)
            {
                request.Fail("$clans_err_party_full", ClansConfig.MaxPartySize.Value.ToString());
                return;
            }
            // Only an invite from the same sender to the same target blocks a new one; other
            // leaders can still invite the same target.
            if (invites.Values.Any(i => i.To == target && i.From == sender.Account && i.Kind == InviteKind.Party))
            {
                request.Fail("$clans_err_already_invited", to.CharacterName);
                return;
            }

            // Expires is now plus InviteExpirySeconds. For example, at time 100 with a 60-second
            // setting it is 160.
            var invite = new Invite
            {
                Id = nextId++,
                Kind = InviteKind.Party,
                From = sender.Account,
                FromName = sender.CharacterName,
                To = target,
                PartyId = party.Id,
                Expires = Time.unscaledTime + ClansConfig.InviteExpirySeconds.Value,
            };
            invites[invite.Id] = invite;
            SendInvite(invite, to, party);
            request.Ok();
        }

        // --- Invites (shared by party and raid) ------------------------------

        private static void SendInvite(Invite invite, ClanSender to, Party party)
        {
            // Packet order: invite id, kind byte, sender account, sender name, member count of the
            // inviter's party, then seconds left, never below 0. Whoever reads it must use the
            // same order.
            ClanNet.Send(to, Op.Invite, 0, pkg =>
            {
                pkg.Write(invite.Id);
                pkg.Write((byte)invite.Kind);
                pkg.Write(invite.From);
                pkg.Write(invite.FromName ?? "");
                pkg.Write(party?.Members.Count ?? 0);
                pkg.Write(Mathf.Max(0f, invite.Expires - Time.unscaledTime));
            });
        }

        /// <summary>
        /// The invite is removed before anything else. Only the recipient is told, and only when
        /// online; the sender gets nothing. A null reason is sent as "".
        /// </summary>
        private static void CloseInvite(Invite invite, string reasonToken)
        {
            invites.Remove(invite.Id);
            if (Sessions.Get(invite.To) is ClanSender to)
                ClanNet.Send(to, Op.InviteClosed, 0, pkg =>
                {
                    pkg.Write(invite.Id);
                    pkg.Write(reasonToken ?? "");
                });
        }

        private static void OnRespond(ServerRequest request)
        {
            long id = request.Body.ReadLong();
            bool accept = request.Body.ReadBool();
            // Only the addressed account can answer. An unknown id and someone else's invite give
            // the same error.
            if (!invites.TryGetValue(id, out Invite invite) || invite.To != request.Sender.Account)
            {
                request.Fail("$clans_err_invite_gone");
                return;
            }
            // The invite is used up before the accept checks run, so a failed accept cannot be
            // tried again with the same id.
            CloseInvite(invite, null);

            if (!accept)
            {
                // On decline the inviter gets a notice with the responder's character name.
                ClanService.Notify(invite.From, "$clans_notice_invite_declined", request.Sender.CharacterName);
                request.Ok();
                return;
            }
            if (invite.Kind == InviteKind.Raid)
            {
                // AcceptRaidInvite calls Ok or Fail on the request itself.
                AcceptRaidInvite(request, invite);
                return;
            }
            // The inviter's party may have disbanded or changed since the invite was sent, so
            // membership and size are checked again here.
            if (!parties.TryGetValue(invite.PartyId, out Party party))
            {
                request.Fail("$clans_err_invite_gone");
                return;
            }
            if (PartyOf(request.Sender.Account) != null)
            {
                request.Fail("$clans_err_in_party");
                return;
            }
            if (party.Members.Count >= ClansConfig.MaxPartySize.Value)
            {
                request.Fail("$clans_err_party_full", ClansConfig.MaxPartySize.Value.ToString());
                return;
            }
            Join(party, request.Sender);
            request.Ok();
        }

        /// <summary>
        /// Callers make sure the joiner has no party. The joiner is left out of the join notice.
        /// MarkParty pushes to the whole raid when the party is in one.
        /// </summary>
        private static void Join(Party party, ClanSender joiner)
        {
            party.Members.Add(joiner.Account);
            partyOf[joiner.Account] = party.Id;
            // Once the account is in a party, its other pending party invites can no longer be
            // accepted, so they are closed now.
            foreach (Invite invite in invites.Values.Where(i => i.To == joiner.Account && i.Kind == InviteKind.Party).ToList())
                CloseInvite(invite, "$clans_invite_closed_joined");
            NotifyParty(party, joiner.Account, "$clans_notice_party_joined", joiner.CharacterName);
            MarkParty(party);
            ApiEvents.PartyJoined(party.Id, joiner.Account);
        }

        // --- Membership ------------------------------------------------------

        private static void OnLeave(ServerRequest request)
        {
            if (PartyOf(request.Sender.Account) == null)
            {
                request.Fail("$clans_err_not_in_party");
                return;
            }
            // The leaving account is removed and sent its empty state inside RemoveFromParty.
            RemoveFromParty(request.Sender.Account, "$clans_notice_party_left", "left");
            request.Ok();
        }

        private static void OnKick(ServerRequest request)
        {
            string target = request.Body.ReadString();
            Party party = PartyOf(request.Sender.Account);
            if (party == null)
            {
                request.Fail("$clans_err_not_in_party");
                return;
            }
            if (party.Leader != request.Sender.Account)
            {
                request.Fail("$clans_err_party_leader_only");
                return;
            }
            // A leader cannot kick themselves this way; they must leave instead.
            if (target == request.Sender.Account || !party.Members.Contains(target))
            {
                request.Fail("$clans_err_not_in_your_party");
                return;
            }
            RemoveFromParty(target, "$clans_notice_party_kicked", "kicked");
            // This notice comes after the removal, which has already sent the kicked account an
            // empty PartyState.
            ClanService.Notify(target, "$clans_notice_you_were_kicked_party");
            request.Ok();
        }

        private static void OnSetLeader(ServerRequest request)
        {
            string target = request.Body.ReadString();
            Party party = PartyOf(request.Sender.Account);
            if (party == null)
            {
                request.Fail("$clans_err_not_in_party");
                return;
            }
            if (party.Leader != request.Sender.Account)
            {
                request.Fail("$clans_err_party_leader_only");
                return;
            }
            if (!party.Members.Contains(target))
            {
                request.Fail("$clans_err_not_in_your_party");
                return;
            }
            // The target may be offline. If the sender also led the raid, raid leadership moves
            // with party leadership; otherwise the raid leader stays the same.
            party.Leader = target;
            ApiEvents.PartyLeaderChanged(party.Id, target);
            Raid raid = RaidOf(party);
            if (raid != null && raid.Leader == request.Sender.Account)
            {
                raid.Leader = target;
                ApiEvents.RaidLeaderChanged(raid.Id, target);
                MarkRaid(raid);
            }
            NotifyParty(party, null, "$clans_notice_party_leader", NameOf(target));
            MarkParty(party);
            request.Ok();
        }

        /// <summary>Removes an account from its party for any reason — leave, kick,
        /// grace timeout. The party notice is pushed here; callers add their own
        /// player notification on top.</summary>
        internal static void RemoveFromParty(string account, string noticeToken, string reason)
        {
            Party party = PartyOf(account);
            if (party == null) return;
            // partyOf and offlineSince are cleared before SendState, so the removed account
            // receives a snapshot with no party.
            party.Members.Remove(account);
            partyOf.Remove(account);
            offlineSince.Remove(account);
            if (Sessions.Get(account) != null) SendState(account);
            Broadcaster.MarkRoster();
            ApiEvents.PartyLeft(party.Id, account, reason);

            // The last member leaving disbands the party. No notice is sent and no new leader is
            // picked.
            if (party.Members.Count == 0)
            {
                Disband(party);
                return;
            }
            if (party.Leader == account)
            {
                // The new leader is the first online member in join order, or else the first
                // member. Example: [A, B, C], A leaves, B offline and C online, so C leads.
                party.Leader = party.Members.FirstOrDefault(IsOnline) ?? party.Members[0];
                ApiEvents.PartyLeaderChanged(party.Id, party.Leader);
            }
            Raid raid = RaidOf(party);
            if (raid != null && raid.Leader == account)
            {
                // This runs after the party leader was replaced, so party.Leader is the successor.
                // The raid goes to that successor if online, else to the first online leader of
                // any squad (including this party's), else to the successor anyway.
                var leaders = raid.Parties.Select(id => parties.TryGetValue(id, out Party p) ? p.Leader : null).Where(l => l != null).ToList();
                raid.Leader = IsOnline(party.Leader) ? party.Leader
                    : leaders.FirstOrDefault(IsOnline) ?? party.Leader;
                ApiEvents.RaidLeaderChanged(raid.Id, raid.Leader);
                MarkRaid(raid);
            }
            // NameOf still works after removal, because it reads the session or the stored account
            // record.
            NotifyParty(party, null, noticeToken, NameOf(account));
            MarkParty(party);
        }

        private static void Disband(Party party)
        {
            // Disband is only called with an empty member list, so there are no partyOf entries
            // left to clear.
            parties.Remove(party.Id);
            // Raid invites store the inviter's party too, so both kinds of invite sent from this
            // party close here.
            foreach (Invite invite in invites.Values.Where(i => i.PartyId == party.Id).ToList())
                CloseInvite(invite, "$clans_invite_closed_gone");
            // RaidId is still set at this point, so RaidOf finds the raid and RemoveFromRaid can
            // detach the party.
            Raid raid = RaidOf(party);
            if (raid != null) RemoveFromRaid(raid, party);
            Broadcaster.MarkRoster();
            ApiEvents.PartyDisbanded(party.Id);
        }

        // --- Raids -----------------------------------------------------------

        private static void OnInviteRaid(ServerRequest request)
        {
            string target = request.Body.ReadString();
            if (!CheckEnabled(request)) return;
            Party mine = PartyOf(request.Sender.Account);
            // Both sides must be party leaders, and the target must be online and in a different
            // party that is not in a raid.
            if (mine == null || mine.Leader != request.Sender.Account)
            {
                request.Fail("$clans_err_party_leader_only");
                return;
            }
            Party their = PartyOf(target);
            ClanSender to = Sessions.Get(target);
            if (their == null || their.Leader != target || to == null)
            {
                request.Fail("$clans_err_target_not_leader");
                return;
            }
            if (their.Id == mine.Id)
            {
                request.Fail("$clans_err_bad_request");
                return;
            }
            if (their.RaidId != 0)
            {
                request.Fail("$clans_err_target_in_raid", to.CharacterName);
                return;
            }
            Raid raid = RaidOf(mine);
            if (raid != null && raid.Leader != request.Sender.Account)
            {
                request.Fail("$clans_err_raid_leader_only");
                return;
            }
            // With no raid yet, the sender's party counts as one squad. For example,
            // MaxSquadsPerRaid 1 refuses any raid invite, and a raid at 4 of 4 refuses more.
            if ((raid?.Parties.Count ?? 1) >= ClansConfig.MaxSquadsPerRaid.Value)
            {
                request.Fail("$clans_err_raid_full", ClansConfig.MaxSquadsPerRaid.Value.ToString());
                return;
            }

            var invite = new Invite
            {
                Id = nextId++,
                Kind = InviteKind.Raid,
                From = request.Sender.Account,
                FromName = request.Sender.CharacterName,
                To = target,
                PartyId = mine.Id,
                Expires = Time.unscaledTime + ClansConfig.InviteExpirySeconds.Value,
            };
            invites[invite.Id] = invite;
            SendInvite(invite, to, mine);
            request.Ok();
        }

        /// <summary>
        /// Everything is checked again, because either party may have changed since the invite was
        /// sent. The accepting account must still lead a party with no raid, and the inviter must
        /// still lead their party and, if there is a raid, the raid.
        /// </summary>
        private static void AcceptRaidInvite(ServerRequest request, Invite invite)
        {
            Party mine = PartyOf(request.Sender.Account);
            if (mine == null || mine.Leader != request.Sender.Account)
            {
                request.Fail("$clans_err_party_leader_only");
                return;
            }
            if (mine.RaidId != 0)
            {
                request.Fail("$clans_err_in_raid");
                return;
            }
            if (!parties.TryGetValue(invite.PartyId, out Party inviter))
            {
                request.Fail("$clans_err_invite_gone");
                return;
            }
            Raid raid = RaidOf(inviter);
            if (inviter.Leader != invite.From || (raid != null && raid.Leader != invite.From))
            {
                request.Fail("$clans_err_invite_gone");
                return;
            }
            if (inviter.Id == mine.Id)
            {
                request.Fail("$clans_err_bad_request");
                return;
            }
            if (raid == null)
            {
                // The raid is created only on the first acceptance, with the inviter's party as
                // squad 1 and the inviter as raid leader.
                raid = new Raid { Id = nextId++, Leader = inviter.Leader };
                raid.Parties.Add(inviter.Id);
                raids[raid.Id] = raid;
                inviter.RaidId = raid.Id;
                ApiEvents.RaidJoined(raid.Id, inviter.Id, 1);
            }
            // The capacity check comes after the raid may have been created, so the count includes
            // the inviter's party.
            if (raid.Parties.Count >= ClansConfig.MaxSquadsPerRaid.Value)
            {
                request.Fail("$clans_err_raid_full", ClansConfig.MaxSquadsPerRaid.Value.ToString());
                return;
            }
            raid.Parties.Add(mine.Id);
            mine.RaidId = raid.Id;
            // The squad number passed is the new count. For example, the third party to join is
            // squad 3.
            ApiEvents.RaidJoined(raid.Id, mine.Id, raid.Parties.Count);
            // The notice goes out after the party is added, so the accepting party receives it
            // too.
            NotifyRaid(raid, null, "$clans_notice_raid_joined", request.Sender.CharacterName);
            MarkRaid(raid);
            request.Ok();
        }

        private static void OnLeaveRaid(ServerRequest request)
        {
            Party party = PartyOf(request.Sender.Account);
            Raid raid = RaidOf(party);
            // A sender with no party gives a null raid, so this check also covers party being null
            // before party.Leader is read.
            if (raid == null)
            {
                request.Fail("$clans_err_not_in_raid");
                return;
            }
            if (party.Leader != request.Sender.Account)
            {
                request.Fail("$clans_err_party_leader_only");
                return;
            }
            // The notice is sent before removal so the departing squad is included.
            NotifyRaid(raid, null, "$clans_notice_raid_left", request.Sender.CharacterName);
            RemoveFromRaid(raid, party);
            request.Ok();
        }

        /// <summary>Detaches a squad; a raid left with one squad falls apart entirely.
        /// Squads that follow it learn of the change through the next raid snapshot.</summary>
        private static void RemoveFromRaid(Raid raid, Party party)
        {
            raid.Parties.Remove(party.Id);
            party.RaidId = 0;
            // RaidId is cleared first, so MarkParty queues only this party instead of the raid it
            // just left.
            MarkParty(party);
            ApiEvents.RaidLeft(raid.Id, party.Id);
            // A raid with one squad left, or none, is dissolved. The remaining party gets RaidId 0
            // and its own RaidLeft event.
            if (raid.Parties.Count <= 1)
            {
                foreach (long id in raid.Parties)
                {
                    if (!parties.TryGetValue(id, out Party kept)) continue;
                    kept.RaidId = 0;
                    MarkParty(kept);
                    ApiEvents.RaidLeft(raid.Id, kept.Id);
                }
                raids.Remove(raid.Id);
                ApiEvents.RaidDisbanded(raid.Id);
            }
            else
            {
                // The raid leader is replaced when they were in the departing party, or when their
                // account is no longer in this raid. A leader with no party gives null, which also
                // counts. The leader of squad 1 takes over.
                if (party.Members.Contains(raid.Leader) || PartyOf(raid.Leader)?.RaidId != raid.Id)
                {
                    raid.Leader = parties[raid.Parties[0]].Leader;
                    ApiEvents.RaidLeaderChanged(raid.Id, raid.Leader);
                }
                MarkRaid(raid);
            }
            Broadcaster.MarkRoster();
        }

        private static void OnMoveToSquad(ServerRequest request)
        {
            string account = request.Body.ReadString();
            // Squads are 1-based. With Parties [12, 7, 30], squad 3 is index 2, which is party 30.
            int squad = request.Body.ReadInt();
            Raid raid = RaidOf(PartyOf(request.Sender.Account));
            if (raid == null)
            {
                request.Fail("$clans_err_not_in_raid");
                return;
            }
            if (raid.Leader != request.Sender.Account)
            {
                request.Fail("$clans_err_raid_leader_only");
                return;
            }
            Party mover = PartyOf(account);
            if (mover == null || mover.RaidId != raid.Id || squad < 1 || squad > raid.Parties.Count)
            {
                request.Fail("$clans_err_bad_request");
                return;
            }
            Party dest = parties[raid.Parties[squad - 1]];
            // Moving into one's own squad succeeds and changes nothing.
            if (dest.Id == mover.Id)
            {
                request.Ok();
                return;
            }
            if (dest.Members.Count >= ClansConfig.MaxPartySize.Value)
            {
                request.Fail("$clans_err_party_full", ClansConfig.MaxPartySize.Value.ToString());
                return;
            }
            mover.Members.Remove(account);
            dest.Members.Add(account);
            partyOf[account] = dest.Id;
            ApiEvents.PartyLeft(mover.Id, account, "moved");
            ApiEvents.PartyJoined(dest.Id, account);
            // A leader who moves out hands leadership to the first remaining member, whether or
            // not that member is online. A moved raid leader keeps the raid, since they are still
            // in it.
            if (mover.Leader == account && mover.Members.Count > 0)
            {
                mover.Leader = mover.Members[0];
                ApiEvents.PartyLeaderChanged(mover.Id, mover.Leader);
            }
            // An emptied squad disbands, which takes it out of the raid and moves later squads
            // down by one.
            if (mover.Members.Count == 0) Disband(mover);
            else MarkParty(mover);
            MarkRaid(raid);
            Broadcaster.MarkRoster();
            request.Ok();
        }

        private static void OnSetRaidLeader(ServerRequest request)
        {
            string account = request.Body.ReadString();
            Raid raid = RaidOf(PartyOf(request.Sender.Account));
            if (raid == null)
            {
                request.Fail("$clans_err_not_in_raid");
                return;
            }
            if (raid.Leader != request.Sender.Account)
            {
                request.Fail("$clans_err_raid_leader_only");
                return;
            }
            // The new leader may be any member of any squad, offline included. An account with no
            // party gives null, which fails this check.
            if (PartyOf(account)?.RaidId != raid.Id)
            {
                request.Fail("$clans_err_bad_request");
                return;
            }
            raid.Leader = account;
            ApiEvents.RaidLeaderChanged(raid.Id, account);
            NotifyRaid(raid, null, "$clans_notice_raid_leader", NameOf(account));
            MarkRaid(raid);
            request.Ok();
        }

        // --- State push ------------------------------------------------------

        private static void MarkParty(Party party)
        {
            // A party in a raid queues every squad, because each member's snapshot shows the whole
            // raid.
            if (party == null) return;
            Raid raid = RaidOf(party);
            if (raid != null) MarkRaid(raid);
            else
            {
                dirtyParties.Add(party.Id);
                Broadcaster.MarkRoster();
            }
        }

        private static void MarkRaid(Raid raid)
        {
            foreach (long id in raid.Parties) dirtyParties.Add(id);
            Broadcaster.MarkRoster();
        }

        private static void PushParty(long id)
        {
            if (!parties.TryGetValue(id, out Party party)) return;
            // SendState skips members who are offline.
            foreach (string member in party.Members) SendState(member);
        }

        /// <summary>PartyState to one account: its own party or raid, whichever applies.</summary>
        internal static void SendState(string account)
        {
            // Packet order: party id, raid id, raid leader (0 or "" when absent), then the party
            // count. Each party writes its id, leader and member count, and each member writes
            // account, name, online flag and clan id. In a raid all squads are listed in squad
            // order; outside a raid only the own party; with no party the count is 0.
            ClanSender sender = Sessions.Get(account);
            if (sender == null) return;
            Party party = PartyOf(account);
            Raid raid = RaidOf(party);
            ClanNet.Send(sender, Op.PartyState, 0, pkg =>
            {
                pkg.Write(party?.Id ?? 0L);
                pkg.Write(raid?.Id ?? 0L);
                pkg.Write(raid?.Leader ?? "");
                List<Party> list = raid != null
                    ? raid.Parties.Select(id => parties.TryGetValue(id, out Party p) ? p : null).Where(p => p != null).ToList()
                    : party != null ? new List<Party> { party } : new List<Party>();
                pkg.Write(list.Count);
                foreach (Party p in list)
                {
                    pkg.Write(p.Id);
                    pkg.Write(p.Leader ?? "");
                    pkg.Write(p.Members.Count);
                    foreach (string m in p.Members)
                    {
                        pkg.Write(m);
                        pkg.Write(NameOf(m));
                        pkg.Write(IsOnline(m));
                        pkg.Write(ClanRules.Account(m, false)?.ClanId ?? 0L);
                    }
                }
            });
        }

        private static string NameOf(string account)
        {
            ClanSender sender = Sessions.Get(account);
            // The name comes from the online character, then the stored last character name, then
            // the raw account.
            return sender != null ? sender.CharacterName : ClanRules.Account(account, false)?.LastCharacterName ?? account;
        }

        private static void NotifyParty(Party party, string except, string token, params string[] args)
        {
            // A null or empty token sends nothing, which lets callers skip notices. Offline
            // members are still passed to ClanService.Notify.
            if (string.IsNullOrEmpty(token)) return;
            foreach (string member in party.Members)
                if (member != except) ClanService.Notify(member, token, args);
        }

        private static void NotifyRaid(Raid raid, string except, string token, params string[] args)
        {
            // Each squad is notified through NotifyParty, which applies the same token check and
            // except filter.
            foreach (long id in raid.Parties)
                if (parties.TryGetValue(id, out Party p)) NotifyParty(p, except, token, args);
        }
    }
}
