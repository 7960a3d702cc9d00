/*
 * Serves the clan war requests that players send: proposing, answering and cancelling a war,
 * offering and answering peace, and reporting a player-versus-player death. Each handler reads its
 * arguments from the request body and passes the sender through the same gate. It then changes a
 * WarRecord held in ClanStore.State.Wars, writes clan logs and notices, and calls Changed so that
 * the directory is rebroadcast and the store is saved. Every way a war finishes goes through End,
 * which moves the record from Wars into the capped WarHistory. Housekeeping must be called with
 * the current store time for proposals to expire and timed wars to finish. Kill reports are
 * deduplicated in two in-memory dictionaries that only Reset clears.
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
    ///     Wars between two clans.
    ///
    ///     A war is proposed by a leader or officer, answered by the other clan's leadership, and
    ///     then runs until either its kill target is reached, the clock runs out, or somebody offers
    ///     peace and the other side accepts. While one runs the clans cannot begin another with each
    ///     other.
    ///
    ///     Kills are counted here, from the death reports that players send, rather than by watching
    ///     damage.
    /// </summary>
    static class WarService
    {
        /// <summary>
        /// End trims WarHistory to the newest this many records. A pairing whose last war has
        /// dropped out of the history therefore has no proposal cooldown left in OnPropose.
        /// </summary>
        const int HistoryKept = 100;

        //a death reported further than this from the killer does not count as a war kill
        const float KillReportRange = 150f;

        //the same killer and victim pairing is counted once only within this many seconds
        const float KillDedupeSeconds = 10f;

        //the last time each killer and victim pairing was counted, so that a repeated report of the
        //same kill does not count twice
        static readonly Dictionary<string, float> recentKills = new Dictionary<string, float>();

        //the character whose death has been reported, so that a repeated report of the same death
        //is not counted twice
        static readonly Dictionary<string, ZDOID> lastDeath = new Dictionary<string, ZDOID>();

        /// <summary>
        /// Binds six operations to their handlers. Every handler except OnPvpDeath answers with
        /// request.Ok or request.Fail; the death report never replies.
        /// </summary>
        internal static void Register()
        {
            ClanNet.RegisterServer(Op.ProposeWar, OnPropose);
            ClanNet.RegisterServer(Op.RespondWar, OnRespond);
            ClanNet.RegisterServer(Op.CancelWarProposal, OnCancel);
            ClanNet.RegisterServer(Op.OfferPeace, OnOfferPeace);
            ClanNet.RegisterServer(Op.RespondPeace, OnRespondPeace);
            ClanNet.RegisterServer(Op.ReportPvpDeath, OnPvpDeath);
        }

        /// <summary>
        /// Clears only the kill-dedupe memory; the wars themselves live in ClanStore.State and are
        /// untouched.
        /// </summary>
        internal static void Reset()
        {
            recentKills.Clear();
            lastDeath.Clear();
        }

        static ClansWorldState State => ClanStore.State;

        /// <summary>
        /// Returns the first unended war involving both clans in either order. A pending proposal
        /// counts, so it blocks a second proposal just as an active war does.
        /// </summary>
        internal static WarRecord Between(long a, long b)
        {
            return State.Wars.FirstOrDefault(w => w.State != WarState.Ended && w.Involves(a) && w.Involves(b));
        }
        
        /// <summary>
        /// Searches only the live Wars list, so an ended war that is now in WarHistory is not found
        /// and the handlers fail with no_such_war.
        /// </summary>
        static WarRecord Find(long id)
        {
            return State.Wars.FirstOrDefault(w => w.Id == id);
        }
        
        /// <summary>
        /// The shared gate: wars must be enabled, the sender must be in a clan, and the sender must
        /// hold ManageWar. On a null result Fail has already been sent, so callers just return.
        /// </summary>
        static ClanRecord WarClan(ServerRequest request)
        {
            if (!ClansConfig.EnableWars.Value)
            {
                request.Fail("$clans_err_wars_off");
                return null;
            }
            
            var clan = ClanRules.ClanOf(request.Sender.Account);
            
            if (clan == null)
            {
                request.Fail("$clans_err_not_in_clan");
                return null;
            }
            
            if (!ClanRules.Can(clan, request.Sender.Account, ClanPermission.ManageWar))
            {
                request.Fail("$clans_err_no_permission");
                return null;
            }
            
            return clan;
        }

        #region Proposing

        static void OnPropose(ServerRequest request)
        {
            long other = request.Body.ReadLong();
            int killTarget = request.Body.ReadInt();

            var clan = WarClan(request);
            
            if (clan == null)
            {
                return;
            }

            var them = ClanRules.Clan(other);
            
            // Rejects an unknown clan id as well as a war against the proposer's own clan.
            if (them == null || them.Id == clan.Id)
            {
                request.Fail("$clans_err_no_such_clan");
                return;
            }

            if (Between(clan.Id, them.Id) != null)
            {
                request.Fail("$clans_err_war_exists", them.Name);
                return;
            }

            var now = ClanStore.Now;
            // Config hours become seconds, the unit of ClanStore.Now; for example, 24 hours gives
            // 86400.
            var cooldown = ClansConfig.WarProposalCooldownHours.Value * 3600L;

            // End appends to WarHistory, so LastOrDefault finds the newest war between the pair.
            // Declined, cancelled and expired proposals are also ended through End, so they start
            // the cooldown too.
            var lastWar = State.WarHistory.LastOrDefault(w => w.Involves(clan.Id) && w.Involves(them.Id));

            if (lastWar != null && now - lastWar.EndedUtc < cooldown)
            {
                // For example, with an 86400 s cooldown and a war that ended 3600 s ago, 82800 s
                // remain and Hours reports 23.
                request.Fail("$clans_err_war_cooldown", Hours(cooldown - (now - lastWar.EndedUtc)));
                return;
            }

            // A kill target of 0 means the war has no target and ends only by clock, peace or
            // disbanding. A maximum of 0 or less forces 0. Otherwise any nonzero request,
            // negatives included, is clamped; with min 5 and max 50, a request of 200 becomes 50
            // and -3 becomes 5.
            int max = ClansConfig.WarKillTargetMax.Value;

            if (max <= 0)
            {
                killTarget = 0;
            }
            else if (killTarget != 0)
            {
                killTarget = UnityEngine.Mathf.Clamp(killTarget, ClansConfig.WarKillTargetMin.Value, max);
            }

            // ClanA is always the proposer and ClanB the receiver, which OnRespond and OnCancel
            // rely on to decide who may act.
            var war = new WarRecord
            {
                Id = State.NextWarId++,
                ClanA = clan.Id,
                ClanB = them.Id,
                State = WarState.Proposed,
                ProposedBy = request.Sender.Account,
                ProposedUtc = now,
                KillTarget = killTarget,
            };

            State.Wars.Add(war);

            ClanRules.Log(clan, "$clans_log_war_declared", request.Sender.CharacterName, them.Name);
            ClanRules.Log(them, "$clans_log_war_received", clan.Name);

            // Only members of the target clan who hold ManageWar are told, since only they can
            // answer.
            NotifyManagers(them, "$clans_notice_war_declared", clan.Name);

            Changed();
            request.Ok();
        }

        static void OnRespond(ServerRequest request)
        {
            long id = request.Body.ReadLong();
            bool accept = request.Body.ReadBool();

            var clan = WarClan(request);
            
            if (clan == null)
            {
                return;
            }

            var war = Find(id);

            // Only the receiving clan may answer, and only while the war is still proposed.
            if (war == null || war.State != WarState.Proposed || war.ClanB != clan.Id)
            {
                request.Fail("$clans_err_no_such_war");
                return;
            }

            // The proposing clan may no longer exist, hence the null guards below.
            var them = ClanRules.Clan(war.ClanA);

            if (!accept)
            {
                // End already calls Changed, so this branch does not call it again.
                End(war, WarEndReason.Declined, 0);

                ClanRules.Log(clan, "$clans_log_war_declined_us", request.Sender.CharacterName, them?.Name ?? "");
                if (them != null) ClanRules.Log(them, "$clans_log_war_declined_them", clan.Name);

                request.Ok();
                return;
            }

            var now = ClanStore.Now;

            war.State = WarState.Active;
            war.StartedUtc = now;
            // For example, 48 hours gives now + 172800. A duration of 0 sets EndsUtc to now, and
            // Housekeeping finishes the war on its next pass.
            war.EndsUtc = now + ClansConfig.WarDurationHours.Value * 3600L;

            ClanRules.Log(clan, "$clans_log_war_started", them?.Name ?? "");

            if (them != null)
            {
                ClanRules.Log(them, "$clans_log_war_started", clan.Name);
                ClanService.NotifyClan(them, null, "$clans_notice_war_started", clan.Name);
            }

            ClanService.NotifyClan(clan, null, "$clans_notice_war_started", them?.Name ?? "");

            Changed();
            request.Ok();
        }

        static void OnCancel(ServerRequest request)
        {
            long id = request.Body.ReadLong();

            var clan = WarClan(request);
            
            if (clan == null)
            {
                return;
            }

            var war = Find(id);

            // Only the proposer's clan may withdraw, and only before the war is answered.
            if (war == null || war.State != WarState.Proposed || war.ClanA != clan.Id)
            {
                request.Fail("$clans_err_no_such_war");
                return;
            }

            // The receiving clan gets neither a log entry nor a notice of the withdrawal.
            End(war, WarEndReason.Cancelled, 0);

            var them = ClanRules.Clan(war.ClanB);

            ClanRules.Log(clan, "$clans_log_war_cancelled", request.Sender.CharacterName, them?.Name ?? "");

            request.Ok();
        }

        #endregion

        #region Peace

        static void OnOfferPeace(ServerRequest request)
        {
            long id = request.Body.ReadLong();

            var clan = WarClan(request);
            
            if (clan == null)
            {
                return;
            }

            var war = Find(id);

            // Either side may offer. A new offer overwrites PeaceOfferedBy, replacing any offer
            // the other clan still has pending.
            if (war == null || war.State != WarState.Active || !war.Involves(clan.Id))
            {
                request.Fail("$clans_err_no_such_war");
                return;
            }

            war.PeaceOfferedBy = clan.Id;

            var them = ClanRules.Clan(war.Other(clan.Id));

            ClanRules.Log(clan, "$clans_log_peace_offered", request.Sender.CharacterName, them?.Name ?? "");
            
            if (them != null)
            {
                ClanRules.Log(them, "$clans_log_peace_received", clan.Name);
                NotifyManagers(them, "$clans_notice_peace_offered", clan.Name);
            }

            Changed();
            request.Ok();
        }

        static void OnRespondPeace(ServerRequest request)
        {
            long id = request.Body.ReadLong();
            bool accept = request.Body.ReadBool();

            var clan = WarClan(request);
            
            if (clan == null)
            {
                return;
            }

            var war = Find(id);

            // A PeaceOfferedBy of 0 means no offer is pending, and the clan that made the offer
            // cannot accept it itself.
            if (war == null || war.State != WarState.Active || !war.Involves(clan.Id) ||
                war.PeaceOfferedBy == 0 || war.PeaceOfferedBy == clan.Id)
            {
                request.Fail("$clans_err_no_peace_offer");
                return;
            }

            var them = ClanRules.Clan(war.Other(clan.Id));

            if (!accept)
            {
                // Clearing the offer lets either side offer again later.
                war.PeaceOfferedBy = 0;

                if (them != null) ClanRules.Log(them, "$clans_log_peace_rejected", clan.Name);

                Changed();
                request.Ok();
                return;
            }

            // A peace ends the war with no winner, recorded as 0.
            End(war, WarEndReason.Peace, 0);

            ClanRules.Log(clan, "$clans_log_peace", them?.Name ?? "");
            if (them != null)
            {
                ClanRules.Log(them, "$clans_log_peace", clan.Name);
                ClanService.NotifyClan(them, null, "$clans_notice_peace", clan.Name);
            }
            ClanService.NotifyClan(clan, null, "$clans_notice_peace", them?.Name ?? "");

            request.Ok();
        }

        #endregion

        #region Kills

        //the victim reports its own death, naming the account that killed it
        static void OnPvpDeath(ServerRequest request)
        {
            // The victim is the sender, and the killer is whatever account its report names.
            string killerAccount = request.Body.ReadString();

            var victim = request.Sender;
            var killer = Sessions.Get(killerAccount);

            // Reports are dropped when the named killer has no session or names the victim itself.
            if (killer == null || killer.Account == victim.Account)
            {
                return;
            }

            var victimClan = ClanRules.ClanOf(victim.Account);
            var killerClan = ClanRules.ClanOf(killer.Account);

            if (victimClan == null || killerClan == null)
            {
                return;
            }

            // Between also returns proposed wars, so the state check below is still needed.
            var war = Between(victimClan.Id, killerClan.Id);

            if (war == null || war.State != WarState.Active)
            {
                return;
            }

            // Only horizontal distance is compared, so height is ignored; killer and victim 200 m
            // apart on the ground do not count.
            if (Utils.DistanceXZ(victim.Position, killer.Position) > KillReportRange)
            {
                return;
            }

            //a character can only die once, so a second report for the same character is ignored
            if (victim.Peer != null)
            {
                // When the victim has no peer, this per-character check is skipped and only the
                // time window below applies.
                var characterId = victim.Peer.m_characterID;

                // A report is rejected when there is no character id, or when this account's last
                // counted death was this same character.
                if (characterId.IsNone() || (lastDeath.TryGetValue(victim.Account, out var last) && last == characterId))
                {
                    return;
                }

                lastDeath[victim.Account] = characterId;
            }

            //one death, one kill, within a few seconds of the same pairing
            var key = killer.Account + ">" + victim.Account;

            // This is real seconds since startup, not store time. With reports at 100 s and 105 s,
            // the second falls inside the 10 s window and is ignored; one at 112 s counts.
            var now = UnityEngine.Time.unscaledTime;

            if (recentKills.TryGetValue(key, out float seenAt) && now - seenAt < KillDedupeSeconds)
            {
                return;
            }

            recentKills[key] = now;

            //a dictionary that could only grow would outlast the session it counts
            if (recentKills.Count > 500)
            {
                // ToList takes a copy first, because entries cannot be removed from a dictionary
                // while enumerating it. Only entries older than the window are dropped, and only
                // once there are more than 500.
                foreach (var stale in recentKills.Where(e => now - e.Value > KillDedupeSeconds).Select(e => e.Key).ToList())
                {
                    recentKills.Remove(stale);
                }
            }

            // Increments the killer's side and keeps the new total; for example, KillsA 9 becomes
            // 10.
            int fromKiller = war.ClanA == killerClan.Id ? ++war.KillsA : ++war.KillsB;

            ClanRules.Log(killerClan, "$clans_log_war_kill", killer.CharacterName, victim.CharacterName);
            ClanRules.Log(victimClan, "$clans_log_war_death", victim.CharacterName, killer.CharacterName);

            // With a target of 10, that tenth kill wins the war. Win reaches Changed through End,
            // so only the else branch calls it directly.
            if (war.KillTarget > 0 && fromKiller >= war.KillTarget)
            {
                Win(war, killerClan, victimClan);
            }
            else
            {
                Changed();
            }
        }

        /// <summary>
        /// Within this class, only a kill-target victory raises WarsWon and grants clan XP. Wars
        /// won on kills when the clock runs out, and wars won through a disbanding, do neither.
        /// </summary>
        static void Win(WarRecord war, ClanRecord winner, ClanRecord loser)
        {
            End(war, WarEndReason.KillTarget, winner.Id);

            winner.WarsWon++;

            ClanRules.Log(winner, "$clans_log_war_won", loser.Name);
            ClanRules.Log(loser, "$clans_log_war_lost", winner.Name);

            ClanService.NotifyClan(winner, null, "$clans_notice_war_won", loser.Name);
            ClanService.NotifyClan(loser, null, "$clans_notice_war_lost", winner.Name);

            ClanRules.AddXp(winner, ClansConfig.WarWinnerClanXp.Value, "$clans_reason_war");
        }

        #endregion

        #region Lifecycle

        /// <summary>
        ///     Expires proposals that went unanswered, and finishes wars whose clock has run out.
        /// </summary>
        internal static void Housekeeping(long now)
        {
            // Config hours become seconds to compare against store time.
            var expiry = ClansConfig.WarProposalExpiryHours.Value * 3600L;
            
            // Iterates over a copy because End removes wars from State.Wars inside the loop.
            foreach (var war in State.Wars.ToList())
            {
                // Proposals expire strictly after the expiry time, while active wars finish at
                // EndsUtc itself; an EndsUtc of 0 never finishes by clock.
                if (war.State == WarState.Proposed && now - war.ProposedUtc > expiry)
                {
                    End(war, WarEndReason.Expired, 0);

                    var a = ClanRules.Clan(war.ClanA);
                    var b = ClanRules.Clan(war.ClanB);

                    if (a != null) ClanRules.Log(a, "$clans_log_war_unanswered", b?.Name ?? "");
                }
                else if (war.State == WarState.Active && war.EndsUtc > 0 && now >= war.EndsUtc)
                {
                    //leading on kills when the clock runs out wins it; all-square is a draw
                    long winner = war.KillsA > war.KillsB ? war.ClanA
                        : war.KillsB > war.KillsA ? war.ClanB : 0;
                    
                    // For example, kills of 7 to 4 make ClanA the winner, and 5 to 5 gives 0, a
                    // draw.
                    End(war, WarEndReason.Expired, winner);

                    var a = ClanRules.Clan(war.ClanA);
                    var b = ClanRules.Clan(war.ClanB);

                    // Each side's log lists its own kills first.
                    if (a != null) ClanRules.Log(a, "$clans_log_war_over", b?.Name ?? "", $"{war.KillsA}", $"{war.KillsB}");
                    if (b != null) ClanRules.Log(b, "$clans_log_war_over", a?.Name ?? "", $"{war.KillsB}", $"{war.KillsA}");
                }
            }
        }

        internal static void OnClanDisbanded(ClanRecord clan)
        {
            // Copied for the same reason as in Housekeeping. An active war goes to the other clan,
            // while a mere proposal ends with no winner.
            foreach (var war in State.Wars.Where(w => w.Involves(clan.Id) && w.State != WarState.Ended).ToList())
            {
                End(war, WarEndReason.Disbanded, war.State == WarState.Active ? war.Other(clan.Id) : 0);

                var other = ClanRules.Clan(war.Other(clan.Id));

                if (other != null) ClanRules.Log(other, "$clans_log_war_disbanded", clan.Name);
            }
        }

        /// <summary>
        /// The single path by which any war finishes. It marks the record ended and clears any
        /// pending peace offer, then moves the record into history. It trims the oldest entries
        /// from the front, so 103 records lose the first 3, and finally flags the change.
        /// </summary>
        internal static void End(WarRecord war, WarEndReason reason, long winner)
        {
            war.State = WarState.Ended;
            war.EndReason = reason;
            war.Winner = winner;
            war.EndedUtc = ClanStore.Now;
            war.PeaceOfferedBy = 0;

            State.Wars.Remove(war);
            State.WarHistory.Add(war);

            if (State.WarHistory.Count > HistoryKept)
            {
                State.WarHistory.RemoveRange(0, State.WarHistory.Count - HistoryKept);
            }

            Changed();
        }

        /// <summary>
        /// Both flags are needed: one refreshes what clients are shown, the other gets the state
        /// saved.
        /// </summary>
        static void Changed()
        {
            Broadcaster.MarkDirectory();
            ClanStore.MarkDirty();
        }
        
        /// <summary>
        /// Permission is checked per member, so the recipients follow the clan's current roles.
        /// </summary>
        static void NotifyManagers(ClanRecord clan, string token, params string[] args)
        {
            foreach (var member in clan.Members.Values)
            {
                if (ClanRules.Can(clan, member.Account, ClanPermission.ManageWar))
                {
                    ClanService.Notify(member.Account, token, args);
                }
            }
        }
        
        static string Hours(long seconds)
        {
            // Rounds up with a floor of 1: 5400 s gives 2, 60 s gives 1, and 0 or a negative value
            // gives 1.
            return Math.Max(1, (int)Math.Ceiling(seconds / 3600.0)).ToString();
        }

        #endregion
    }
}
