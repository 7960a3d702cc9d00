/*
 * Runs the server side of clans: each operation code is bound to a handler that reads its request
 * body, checks membership and rank permissions through ClanRules, changes ClanStore state, marks
 * the affected Broadcaster views and the store dirty, and then replies Ok or Fail. Membership is
 * recorded twice, in a clan's Members dictionary and in each AccountRecord's ClanId. AddMember,
 * RemoveMember and DisbandClan update both sides, and OnStateLoaded repairs them after loading.
 * Applications are likewise held both in the clan's Applications list and in the account's
 * PendingApplications, and RemoveApplication clears both. Founding with a positive fee takes two
 * requests: an in-memory reservation is made first and turned into a clan through Found on
 * confirm, while Housekeeping expires reservations and old applications.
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
    /// Server side of clan management: founding, the application pipeline, and
    /// the ranked hierarchy.
    /// </summary>
    internal static class ClanService
    {
        /// <summary>
        /// Character caps passed to CleanText and CleanMultiline for description, status,
        /// application message and rank names. The clan name is cut to 64 where it is read, and
        /// CheckName then applies the configured minimum and maximum lengths.
        /// </summary>
        private const int MaxDescription = 500;
        private const int MaxStatus = 200;
        private const int MaxApplicationMessage = 200;
        private const int MaxRankName = 24;
        /// <summary>
        /// Lifetime of a founding reservation in seconds. Expires is set to ClanStore.Now plus this
        /// value, so a reservation made at now = 1000 expires at 1060, and Housekeeping removes it
        /// once now reaches 1060.
        /// </summary>
        private const long ReservationSeconds = 60;

        /// <summary>
        /// A founding fee that has been charged conceptually but not yet
        /// confirmed - see CreateClan / ConfirmCreateFee. Removed on
        /// confirm/cancel, and opportunistically once expired.
        /// </summary>
        private sealed class Reservation
        {
            /// <summary>
            /// Key in the reservations dictionary and the value the client sends back to confirm or
            /// cancel. It is taken from nextReservationId, so it is always at least 1.
            /// </summary>
            internal long Id;
            /// <summary>
            /// Owning account. Confirm and cancel ignore a reservation that belongs to a different
            /// account, and a new CreateClan from the same account drops this account's earlier
            /// reservations.
            /// </summary>
            internal string Account;
            internal string Name;
            internal string Description;
            internal EmblemData Emblem;
            internal bool Recruiting;
            /// <summary>
            /// Absolute expiry time, on the same clock as ClanStore.Now, which Housekeeping
            /// compares against its now argument.
            /// </summary>
            internal long Expires;
        }

        /// <summary>
        /// Held only in this static dictionary and never copied into ClanStore.State, so pending
        /// reservations are not part of the saved world state. Reset empties it.
        /// </summary>
        private static readonly Dictionary<long, Reservation> reservations = new Dictionary<long, Reservation>();
        /// <summary>
        /// Only ever incremented and never rewound, not even by Reset, so ids stay unique for the
        /// life of the process and 0 is never handed out.
        /// </summary>
        private static long nextReservationId = 1;

        /// <summary>
        /// Binds every request operation this service answers to its handler. None of the handlers
        /// run until this has been called.
        /// </summary>
        internal static void Register()
        {
            ClanNet.RegisterServer(Op.CreateClan, OnCreateClan);
            ClanNet.RegisterServer(Op.ConfirmCreateFee, OnConfirmCreateFee);
            ClanNet.RegisterServer(Op.CancelCreate, OnCancelCreate);
            ClanNet.RegisterServer(Op.Apply, OnApply);
            ClanNet.RegisterServer(Op.WithdrawApplication, OnWithdrawApplication);
            ClanNet.RegisterServer(Op.ResolveApplication, OnResolveApplication);
            ClanNet.RegisterServer(Op.Leave, OnLeave);
            ClanNet.RegisterServer(Op.Kick, OnKick);
            ClanNet.RegisterServer(Op.SetRank, OnSetRank);
            ClanNet.RegisterServer(Op.TransferLeader, OnTransferLeader);
            ClanNet.RegisterServer(Op.Disband, OnDisband);
            ClanNet.RegisterServer(Op.EditInfo, OnEditInfo);
            ClanNet.RegisterServer(Op.EditEmblem, OnEditEmblem);
            ClanNet.RegisterServer(Op.EditRanks, OnEditRanks);
            ClanNet.RegisterServer(Op.RequestDetail, OnRequestDetail);
            ClanNet.RegisterServer(Op.DonateTreasury, OnDonateTreasury);
            ClanNet.RegisterServer(Op.WithdrawTreasury, OnWithdrawTreasury);
        }

        /// <summary>Startup fix-up on the previously saved data.</summary>
        internal static void OnStateLoaded()
        {
            ClansWorldState state = ClanStore.State;
            // Copies the saved debug week offset onto WeeklyClock before any week-based logic runs
            // against the loaded state.
            WeeklyClock.DebugOffsetSeconds = state.DebugWeekOffsetSeconds;

            // Drop stale memberships of vanished clans, and any index data drift.
            foreach (AccountRecord account in state.Accounts.Values)
            {
                // Detaches an account whose clan no longer exists or whose clan roster lacks it.
                // The second loop then points every rostered member back at its clan, so the
                // roster decides whenever the two sides disagree.
                if (account.ClanId != 0 && (!state.Clans.TryGetValue(account.ClanId, out ClanRecord clan)
                    || !clan.Members.ContainsKey(account.Account)))
                {
                    account.ClanId = 0;
                }
            }
            foreach (ClanRecord clan in state.Clans.Values)
            {
                foreach (MemberRecord member in clan.Members.Values)
                {
                    // create: true makes an account record for a rostered member who has none, so
                    // the account side of the index is complete after loading.
                    ClanRules.Account(member.Account, create: true).ClanId = clan.Id;
                }
                if (clan.Level < 1)
                {
                    // A level below 1 counts as unset and is recomputed from the stored Xp through
                    // the configured level table.
                    clan.Level = ClansSettings.Levels.LevelFor(clan.Xp);
                }
                if (clan.LevelContributions == null)
                {
                    clan.LevelContributions = new Dictionary<string, int>();
                }
                // A clan needs at least two ranks so that a leader rank and a separate entry rank
                // can both exist. A clan with fewer is given the default ranks with every member
                // at entry rank, and the leader check below then promotes one of them.
                if (clan.Ranks.Count < 2)
                {
                    Logger.LogWarning($"Clan '{clan.Name}' had fewer than two ranks; its ranks were reset to the defaults.");
                    clan.Ranks = ClansSettings.Ranks.CreateClanRanks();
                    // Sets the counter one past the rank count, so ranks created later in
                    // OnEditRanks get new ids. With three default ranks, the next new rank gets id
                    // 4.
                    clan.NextRankId = clan.Ranks.Count + 1;
                    foreach (MemberRecord member in clan.Members.Values)
                    {
                        member.RankId = ClanRules.EntryRank(clan).Id;
                    }
                }
                // Promotes the member with the earliest JoinedUtc when no leader exists. For
                // example, after the rank reset above, with members who joined at 500 and 300, the
                // one who joined at 300 becomes leader.
                if (clan.Members.Count > 0 && ClanRules.Leader(clan) == null)
                {
                    MemberRecord oldest = clan.Members.Values.OrderBy(m => m.JoinedUtc).First();
                    oldest.RankId = ClanRules.LeaderRank(clan).Id;
                    Logger.LogWarning($"Clan '{clan.Name}' had no leader; {oldest.LastCharacterName} is now its leader.");
                }
            }
        }

        /// <summary>
        /// Clears only pending founding reservations. Clan state and nextReservationId are left as
        /// they are.
        /// </summary>
        internal static void Reset()
        {
            reservations.Clear();
        }

        /// <summary>Keeps an account's own data fresh when it comes online.</summary>
        internal static void OnAccountOnline(ClanSender sender)
        {
            // Stamps the current character name and last-seen time on the account record, which
            // create: true makes on first login, and also on the member record when the account is
            // on its clan's roster.
            long now = ClanStore.Now;
            AccountRecord account = ClanRules.Account(sender.Account, create: true);
            account.LastCharacterName = sender.CharacterName;
            account.LastSeenUtc = now;
            ClanRecord clan = ClanRules.Clan(account.ClanId);
            MemberRecord member = ClanRules.Member(clan, sender.Account);
            // With no member record, only the account record and the roster view change. The
            // roster is marked in every case because last-seen times changed.
            if (member != null)
            {
                member.LastCharacterName = sender.CharacterName;
                member.LastSeenUtc = now;
                Broadcaster.MarkDetail(clan.Id);
            }
            Broadcaster.MarkRoster();
            ClanStore.MarkDirty();
        }

        internal static void OnAccountOffline(string account)
        {
            long now = ClanStore.Now;
            // create: false, so going offline never creates an account record for an unknown
            // account.
            AccountRecord record = ClanRules.Account(account, create: false);
            if (record != null)
            {
                record.LastSeenUtc = now;
            }
            ClanRecord clan = ClanRules.ClanOf(account);
            MemberRecord member = ClanRules.Member(clan, account);
            if (member != null)
            {
                member.LastSeenUtc = now;
                Broadcaster.MarkDetail(clan.Id);
            }
            // After the clan records are stamped, offline cleanup is passed on to the party,
            // storage and position services in that order.
            PartyService.OnAccountOffline(account);
            StorageService.OnAccountOffline(account);
            PositionRelay.OnAccountOffline(account);
            Broadcaster.MarkRoster();
            ClanStore.MarkDirty();
        }

        internal static void Housekeeping(long now)
        {
            if (reservations.Count > 0)
            {
                // Removes reservations whose expiry is at or before now. The keys are copied with
                // ToList first, because removing entries while enumerating a Dictionary throws.
                foreach (long id in reservations.Where(r => r.Value.Expires <= now).Select(r => r.Key).ToList())
                {
                    reservations.Remove(id);
                }
            }
            // Converts the configured days to seconds as a long. With 7 days this gives 604800, so
            // an application created at time t is removed from t + 604801 onward, since the test
            // is strictly greater than.
            long expiry = ClansConfig.ApplicationExpiryDays.Value * 86400L;
            foreach (ClanRecord clan in ClanStore.State.Clans.Values)
            {
                if (clan.Applications.Count == 0)
                {
                    continue;
                }
                // Takes a ToList snapshot because RemoveApplication deletes from the same
                // clan.Applications list that is being scanned.
                foreach (ApplicationRecord application in clan.Applications.Where(a => now - a.CreatedUtc > expiry).ToList())
                {
                    RemoveApplication(clan, application.Account);
                }
            }
        }

        // ------------------------- notifications ---------------------------

        internal static void Notify(string account, string token, params string[] args)
        {
            // Only accounts with a live session receive the notice. For an offline account the
            // method returns at once and nothing is kept for later.
            ClanSender sender = Sessions.Get(account);
            if (sender == null)
            {
                return;
            }
            // Payload is a leading zero byte, the token, the argument count, then each argument.
            // Null token and null arguments are written as empty strings and a null array as count
            // 0, so the count always matches the strings that follow.
            ClanNet.Send(sender, Op.Notify, 0, pkg =>
            {
                pkg.Write((byte)0);
                pkg.Write(token ?? "");
                pkg.Write(args?.Length ?? 0);
                if (args != null)
                {
                    foreach (string a in args)
                    {
                        pkg.Write(a ?? "");
                    }
                }
            });
        }

        /// <summary>
        /// Sends the same notice to every rostered account except exceptAccount. Passing null
        /// excludes nobody, because dictionary keys are never null.
        /// </summary>
        internal static void NotifyClan(ClanRecord clan, string exceptAccount, string token, params string[] args)
        {
            foreach (string account in clan.Members.Keys)
            {
                if (account != exceptAccount)
                {
                    Notify(account, token, args);
                }
            }
        }

        /// <summary>
        /// Prefers the last known character name and falls back to the raw account id when there is
        /// no record or the stored name is empty.
        /// </summary>
        private static string NameOf(string account)
        {
            AccountRecord record = ClanRules.Account(account, create: false);
            return record != null && !string.IsNullOrEmpty(record.LastCharacterName) ? record.LastCharacterName : account;
        }

        // ------------------------ founding ---------------------------------

        private static void OnCreateClan(ServerRequest request)
        {
            // The whole body is read in wire order before any check runs: name cut to 64
            // characters, description cleaned as multiline, emblem sanitized, then the recruiting
            // flag.
            string name = ClanRules.CleanText(request.Body.ReadString(), 64);
            string description = ClanRules.CleanMultiline(request.Body.ReadString(), MaxDescription);
            EmblemData emblem = ClansSettings.Emblems.Sanitize(EmblemData.Read(request.Body));
            bool recruiting = request.Body.ReadBool();

            // create: true registers a first-time account before the membership check.
            if (ClanRules.Account(request.Sender.Account, create: true).ClanId != 0)
            {
                request.Fail("$clans_err_already_in_clan");
                return;
            }
            string nameError = ClanRules.CheckName(name, exceptClanId: 0);
            if (nameError != null)
            {
                // The failure carries the configured minimum and maximum name lengths as arguments
                // for the message.
                request.Fail(nameError, ClansConfig.NameMinLength.Value.ToString(), ClansConfig.NameMaxLength.Value.ToString());
                return;
            }
            // A name another account holds in a pending reservation is taken;
            // any earlier reservation of this account is dropped.
            if (reservations.Values.Any(r => r.Account != request.Sender.Account && ClanRules.NameKey(r.Name) == ClanRules.NameKey(name)))
            {
                request.Fail("$clans_err_name_taken");
                return;
            }
            // The keys are copied before removal so the dictionary is not changed while it is
            // being enumerated.
            foreach (long previous in reservations.Where(r => r.Value.Account == request.Sender.Account).Select(r => r.Key).ToList())
            {
                reservations.Remove(previous);
            }

            // A fee of zero or less founds the clan immediately. Both replies use the same layout
            // of long, int and long: this free path sends reservation 0, fee 0 and the clan id,
            // while the paid path sends the reservation id, the fee and 0. Reservation ids start
            // at 1, so 0 never matches a real one.
            int fee = ClansConfig.CreationFee.Value;
            if (fee <= 0)
            {
                ClanRecord clan = Found(request.Sender.Account, request.Sender.CharacterName, name, description, emblem, recruiting);
                request.Ok(pkg =>
                {
                    pkg.Write(0L);
                    pkg.Write(0);
                    pkg.Write(clan.Id);
                });
                return;
            }
            // Stores the already cleaned and sanitized values, so confirming does not depend on a
            // second copy of the request. This method charges nothing; it only reports the fee
            // amount.
            var reservation = new Reservation
            {
                Id = nextReservationId++,
                Account = request.Sender.Account,
                Name = name,
                Description = description,
                Emblem = emblem,
                Recruiting = recruiting,
                Expires = ClanStore.Now + ReservationSeconds,
            };
            reservations[reservation.Id] = reservation;
            request.Ok(pkg =>
            {
                pkg.Write(reservation.Id);
                pkg.Write(fee);
                pkg.Write(0L);
            });
        }

        private static void OnConfirmCreateFee(ServerRequest request)
        {
            long reservationId = request.Body.ReadLong();
            if (!reservations.TryGetValue(reservationId, out Reservation r) || r.Account != request.Sender.Account)
            {
                request.Fail("$clans_err_reservation_expired");
                return;
            }
            // The reservation is removed before the re-checks, so a confirm that fails still uses
            // it up, and the client has to start again with CreateClan.
            reservations.Remove(reservationId);
            // Re-checks membership and the name, because during the reservation window the account
            // may have joined a clan or another clan may have taken the name. Expiry is not tested
            // here; an expired reservation is refused only after Housekeeping has removed it.
            if (ClanRules.Account(request.Sender.Account, create: true).ClanId != 0)
            {
                request.Fail("$clans_err_already_in_clan");
                return;
            }
            string nameError = ClanRules.CheckName(r.Name, exceptClanId: 0);
            if (nameError != null)
            {
                request.Fail(nameError, ClansConfig.NameMinLength.Value.ToString(), ClansConfig.NameMaxLength.Value.ToString());
                return;
            }
            ClanRecord clan = Found(request.Sender.Account, request.Sender.CharacterName,
                r.Name, r.Description, r.Emblem, r.Recruiting);
            // A successful confirm replies with just the new clan id.
            request.Ok(pkg => pkg.Write(clan.Id));
        }

        private static void OnCancelCreate(ServerRequest request)
        {
            long reservationId = request.Body.ReadLong();
            // Removes the reservation only when it exists and belongs to the sender. The reply is
            // Ok in every case, including unknown or foreign ids, which are left untouched.
            if (reservations.TryGetValue(reservationId, out Reservation r) && r.Account == request.Sender.Account)
            {
                reservations.Remove(reservationId);
            }
            request.Ok();
        }

        /// <summary>Create the clan record and seat the founder as its leader.</summary>
        internal static ClanRecord Found(string founderAccount, string founderName, string name,
            string description, EmblemData emblem, bool recruiting)
        {
            // Callers handle the fee and the name and membership checks; this method only builds
            // and registers the clan.
            ClansWorldState state = ClanStore.State;
            long now = ClanStore.Now;
            // The id comes from the saved NextClanId counter, post-incremented. A null description
            // becomes empty and a null emblem becomes a clone of the default, so the stored
            // default is never shared.
            var clan = new ClanRecord
            {
                Id = state.NextClanId++,
                Name = name,
                Description = description ?? "",
                Emblem = emblem ?? ClansSettings.Emblems.Default.Clone(),
                Recruiting = recruiting,
                CreatedUtc = now,
                Level = 1,
                Ranks = ClansSettings.Ranks.CreateClanRanks(),
            };
            // The next rank id starts one past the initial rank count, as OnStateLoaded also does
            // after a rank reset.
            clan.NextRankId = clan.Ranks.Count + 1;
            state.Clans[clan.Id] = clan;
            // The founded event fires after the clan is in state but before the founder is added,
            // so listeners see a clan with an empty roster at that point.
            ApiEvents.ClanFounded(clan, founderAccount, founderName);
            // Seats the founder at the leader rank. AddMember also sets the founder's ClanId and
            // withdraws any applications the founder still has open elsewhere.
            AddMember(clan, founderAccount, founderName, ClanRules.LeaderRank(clan).Id);
            ClanRules.Log(clan, "$clans_log_founded", founderName, name);
            Broadcaster.MarkDirectory();
            ClanStore.MarkDirtySoon();
            Logger.LogInfo($"{founderName} ({founderAccount}) founded the clan '{name}' (id {clan.Id}).");
            return clan;
        }

        /// <summary>A "Join Clan" click on a chat invite card.</summary>
        internal static void JoinFromChat(ServerRequest request, long clanId, string poster)
        {
            ClanRecord clan = ClanRules.Clan(clanId);
            // The invite is honoured only if, when it is clicked, the clan still exists and the
            // poster is still a member holding Invite permission.
            if (clan == null || !clan.Members.ContainsKey(poster) || !ClanRules.Can(clan, poster, ClanPermission.Invite))
            {
                request.Fail("$clans_err_invite_gone");
                return;
            }
            string account = request.Sender.Account;
            if (ClanRules.Account(account, create: true).ClanId != 0)
            {
                request.Fail("$clans_err_already_in_clan");
                return;
            }
            // Capacity is checked against ClanRules.MaxMembers, and that same value is sent as the
            // message argument.
            if (clan.Members.Count >= ClanRules.MaxMembers(clan))
            {
                request.Fail("$clans_err_clan_full", ClanRules.MaxMembers(clan).ToString());
                return;
            }
            string characterName = request.Sender.CharacterName;
            RemoveApplication(clan, account); // the invite counts as an accepted application
            // Joins at the entry rank. AddMember then withdraws the joiner's other open
            // applications.
            AddMember(clan, account, characterName, ClanRules.EntryRank(clan).Id);
            ClanRules.Log(clan, "$clans_log_joined", characterName,
                clan.Members.TryGetValue(poster, out MemberRecord inviter) ? inviter.LastCharacterName : "");
            // Existing members get a notice that excludes the joiner, and the joiner receives a
            // separate notice of their own.
            NotifyClan(clan, account, "$clans_notice_member_joined_invite", characterName);
            Notify(account, "$clans_notice_joined_clan", clan.Name);
            request.Ok();
        }

        /// <summary>Adds an account to a clan's roster (both sides of the index).</summary>
        internal static void AddMember(ClanRecord clan, string account, string characterName, int rankId)
        {
            long now = ClanStore.Now;
            // Writes a fresh record under the account key, replacing any earlier entry, so
            // JoinedUtc and LastSeenUtc both start at now.
            clan.Members[account] = new MemberRecord
            {
                Account = account,
                RankId = rankId,
                LastCharacterName = characterName ?? "",
                JoinedUtc = now,
                LastSeenUtc = now,
            };
            AccountRecord a = ClanRules.Account(account, create: true);
            a.ClanId = clan.Id;
            // An empty or null character name keeps the account's previous LastCharacterName.
            if (!string.IsNullOrEmpty(characterName))
            {
                a.LastCharacterName = characterName;
            }
            // Iterates a copy because RemoveApplication removes entries from this same set. The
            // Clear afterwards also drops ids of clans that no longer exist, which the loop
            // skipped.
            foreach (long other in a.PendingApplications.ToList())
            {
                ClanRecord otherClan = ClanRules.Clan(other);
                if (otherClan != null)
                {
                    RemoveApplication(otherClan, account);
                }
            }
            a.PendingApplications.Clear();
            // Party, bounty, broadcast and API hooks run only after both sides of the index point
            // at the new clan.
            PartyService.OnClanChanged(account);
            BountyRelay.OnMemberAdded(clan, account);
            Broadcaster.MarkMember(clan.Id, account);
            ApiEvents.MemberJoined(clan, account);
        }

        /// <summary>Removes an account from a clan's roster (both sides of the index).</summary>
        private static void RemoveMember(ClanRecord clan, string account, string reason)
        {
            // The character name is taken before removal so the MemberLeft event can still report
            // it.
            string name = ClanRules.Member(clan, account)?.LastCharacterName;
            clan.Members.Remove(account);
            AccountRecord a = ClanRules.Account(account, create: false);
            // ClanId is cleared only while it still points at this clan, so an account already
            // recorded against a different clan keeps that link.
            if (a != null && a.ClanId == clan.Id)
            {
                a.ClanId = 0;
            }
            // Storage, party and bounty hooks run after the roster entry is gone, followed by the
            // broadcast and save marks and then the event.
            StorageService.OnMemberRemoved(clan, account);
            PartyService.OnClanChanged(account);
            BountyRelay.OnMemberRemoved(clan, account);
            Broadcaster.MarkMember(clan.Id, account);
            ClanStore.MarkDirtySoon();
            ApiEvents.MemberLeft(clan, account, name, reason);
        }

        // ------------------------ applications -----------------------------

        private static void OnApply(ServerRequest request)
        {
            // Checks run in a fixed order: clan exists, sender not in a clan, clan recruiting, no
            // duplicate application, under the pending cap. With a cap of 3, an account that
            // already has 3 pending applications is refused.
            long clanId = request.Body.ReadLong();
            string message = ClanRules.CleanText(request.Body.ReadString(), MaxApplicationMessage);
            AccountRecord account = ClanRules.Account(request.Sender.Account, create: true);
            ClanRecord clan = ClanRules.Clan(clanId);
            if (clan == null)
            {
                request.Fail("$clans_err_no_such_clan");
                return;
            }
            if (account.ClanId != 0)
            {
                request.Fail("$clans_err_already_in_clan");
                return;
            }
            if (!clan.Recruiting)
            {
                request.Fail("$clans_err_not_recruiting", clan.Name);
                return;
            }
            if (account.PendingApplications.Contains(clanId))
            {
                request.Fail("$clans_err_already_applied", clan.Name);
                return;
            }
            if (account.PendingApplications.Count >= ClansConfig.MaxPendingApplications.Value)
            {
                request.Fail("$clans_err_too_many_applications", ClansConfig.MaxPendingApplications.Value.ToString());
                return;
            }
            // Records the application on both sides: the clan id in the account's set and a full
            // record in the clan's list.
            account.PendingApplications.Add(clanId);
            clan.Applications.Add(new ApplicationRecord
            {
                Account = request.Sender.Account,
                CharacterName = request.Sender.CharacterName,
                Message = message,
                CreatedUtc = ClanStore.Now,
            });
            // Each member whose rank grants ManageApplications gets a notice, but only if that
            // member is online at this moment.
            foreach (MemberRecord reviewer in clan.Members.Values)
            {
                if (ClanRules.Can(clan, reviewer.Account, ClanPermission.ManageApplications))
                {
                    Notify(reviewer.Account, "$clans_notice_new_application", request.Sender.CharacterName);
                }
            }
            Broadcaster.MarkDetail(clan.Id);
            Broadcaster.MarkAccount(request.Sender.Account);
            ClanStore.MarkDirty();
            request.Ok();
        }

        private static void OnWithdrawApplication(ServerRequest request)
        {
            long clanId = request.Body.ReadLong();
            ClanRecord clan = ClanRules.Clan(clanId);
            // When the clan no longer exists, only the account's pending entry is dropped. The
            // reply is Ok whether or not anything was removed.
            if (clan != null)
            {
                RemoveApplication(clan, request.Sender.Account);
            }
            else
            {
                AccountRecord account = ClanRules.Account(request.Sender.Account, create: false);
                account?.PendingApplications.Remove(clanId);
            }
            Broadcaster.MarkAccount(request.Sender.Account);
            request.Ok();
        }

        private static void RemoveApplication(ClanRecord clan, string account)
        {
            // RemoveAll drops every entry for the account, duplicates included. The account side
            // is cleaned even when the clan list held nothing, while broadcasts and the dirty mark
            // happen only when the list actually changed. Calling this twice is therefore
            // harmless.
            int removed = clan.Applications.RemoveAll(a => a.Account == account);
            AccountRecord record = ClanRules.Account(account, create: false);
            record?.PendingApplications.Remove(clan.Id);
            if (removed > 0)
            {
                Broadcaster.MarkDetail(clan.Id);
                Broadcaster.MarkAccount(account);
                ClanStore.MarkDirty();
            }
        }

        private static void OnResolveApplication(ServerRequest request)
        {
            // The applicant is identified by the account string from the request, and it must
            // match an entry in the sender's own clan.
            string applicant = request.Body.ReadString();
            bool accept = request.Body.ReadBool();
            ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
            if (clan == null)
            {
                request.Fail("$clans_err_not_in_clan");
                return;
            }
            if (!ClanRules.Can(clan, request.Sender.Account, ClanPermission.ManageApplications))
            {
                request.Fail("$clans_err_no_permission");
                return;
            }
            ApplicationRecord application = clan.Applications.FirstOrDefault(a => a.Account == applicant);
            if (application == null)
            {
                request.Fail("$clans_err_no_such_application");
                return;
            }
            // A decline removes the application on both sides and notifies the applicant if they
            // are online.
            if (!accept)
            {
                RemoveApplication(clan, applicant);
                Notify(applicant, "$clans_notice_application_declined", clan.Name);
                request.Ok();
                return;
            }
            AccountRecord target = ClanRules.Account(applicant, create: true);
            // An applicant who has joined another clan in the meantime makes the entry stale. It
            // is discarded and the accept fails.
            if (target.ClanId != 0)
            {
                RemoveApplication(clan, applicant); // stale entry
                request.Fail("$clans_err_target_in_clan", application.CharacterName);
                return;
            }
            // A full clan fails without removing the application, so it can still be accepted once
            // a place is free.
            if (clan.Members.Count >= ClanRules.MaxMembers(clan))
            {
                request.Fail("$clans_err_clan_full", ClanRules.MaxMembers(clan).ToString());
                return;
            }
            // Prefers the account's last known character name over the name stored with the
            // application, because the applicant may have logged in with another character since
            // applying.
            string characterName = string.IsNullOrEmpty(target.LastCharacterName)
                ? application.CharacterName
                : target.LastCharacterName;
            // The application is removed before AddMember, which then withdraws the applicant's
            // remaining applications to other clans.
            RemoveApplication(clan, applicant);
            AddMember(clan, applicant, characterName, ClanRules.EntryRank(clan).Id);
            ClanRules.Log(clan, "$clans_log_joined", characterName, request.Sender.CharacterName);
            Notify(applicant, "$clans_notice_application_accepted", clan.Name);
            request.Ok();
        }

        // ----------------------- membership & ranks ------------------------

        private static void OnLeave(ServerRequest request)
        {
            ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
            if (clan == null)
            {
                request.Fail("$clans_err_not_in_clan");
                return;
            }
            // A leader can leave only when alone. With other members present, leadership has to be
            // transferred first.
            if (ClanRules.IsLeader(clan, request.Sender.Account))
            {
                if (clan.Members.Count > 1)
                {
                    request.Fail("$clans_err_leader_must_transfer");
                    return;
                }
                // A leader alone in their clan who leaves disbands it.
                DisbandClan(clan, request.Sender.CharacterName);
                request.Ok();
                return;
            }
            // The reason "left" is passed through to the MemberLeft event, alongside "kicked" and
            // "disbanded" used elsewhere.
            RemoveMember(clan, request.Sender.Account, "left");
            ClanRules.Log(clan, "$clans_log_left", request.Sender.CharacterName);
            request.Ok();
        }

        private static void OnKick(ServerRequest request)
        {
            string account = request.Body.ReadString();
            ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
            if (clan == null)
            {
                request.Fail("$clans_err_not_in_clan");
                return;
            }
            // The target is checked for membership before the sender's Kick permission and rank,
            // which sets which error a caller sees first.
            MemberRecord target = ClanRules.Member(clan, account);
            if (target == null)
            {
                request.Fail("$clans_err_not_a_member");
                return;
            }
            if (!ClanRules.Can(clan, request.Sender.Account, ClanPermission.Kick))
            {
                request.Fail("$clans_err_no_permission");
                return;
            }
            if (!ClanRules.Outranks(clan, request.Sender.Account, account))
            {
                request.Fail("$clans_err_outranked");
                return;
            }
            RemoveMember(clan, account, "kicked");
            ClanRules.Log(clan, "$clans_log_kicked", target.LastCharacterName, request.Sender.CharacterName);
            // The notice is sent after removal. Notify looks up the live session, not membership,
            // so the kicked account still receives it.
            Notify(account, "$clans_notice_kicked", clan.Name);
            request.Ok();
        }

        private static void OnSetRank(ServerRequest request)
        {
            string account = request.Body.ReadString();
            int rankId = request.Body.ReadInt();
            ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
            if (clan == null)
            {
                request.Fail("$clans_err_not_in_clan");
                return;
            }
            MemberRecord target = ClanRules.Member(clan, account);
            MemberRecord admin = ClanRules.Member(clan, request.Sender.Account);
            if (target == null)
            {
                request.Fail("$clans_err_not_a_member");
                return;
            }
            // Lower index means higher rank: index 0 is the leader rank and the last index is the
            // entry rank, which is why a smaller new index counts as a promotion.
            int newIndex = clan.Ranks.FindIndex(r => r.Id == rankId);
            if (newIndex < 0)
            {
                request.Fail("$clans_err_no_such_rank");
                return;
            }
            // Index 0 can be reached only through TransferLeader, so that the clan keeps a single
            // leader.
            if (newIndex == 0)
            {
                request.Fail("$clans_err_use_transfer");
                return;
            }
            int adminIndex = ClanRules.RankIndex(clan, admin.RankId);
            int oldIndex = ClanRules.RankIndex(clan, target.RankId);
            // Setting the rank the target already holds succeeds as a no-op before any permission
            // check.
            if (oldIndex == newIndex)
            {
                request.Ok();
                return;
            }
            bool promotion = newIndex < oldIndex;
            ClanPermission needed = promotion ? ClanPermission.Promote : ClanPermission.Demote;
            if (!ClanRules.Can(clan, request.Sender.Account, needed))
            {
                request.Fail("$clans_err_no_permission");
                return;
            }
            // The sender must sit strictly above both the old and the new position. With the
            // sender at index 1 and the target moving from 3 to 2, the change is allowed; moving
            // the target to 1 fails, because adminIndex is not below newIndex.
            if (adminIndex >= oldIndex || adminIndex >= newIndex)
            {
                request.Fail("$clans_err_outranked");
                return;
            }
            target.RankId = rankId;
            ApiEvents.RankChanged(clan, account);
            // Any rank change closes the target's open storage leases, using the rank-change
            // reason token.
            StorageService.CloseLeasesOf(account, "$clans_storage_closed_rank", true);
            string rankName = clan.Ranks[newIndex].Name;
            ClanRules.Log(clan, promotion ? "$clans_log_promoted" : "$clans_log_demoted",
                target.LastCharacterName, rankName, request.Sender.CharacterName);
            // The target is notified with the new rank's name, taken from the index found above.
            Notify(account, promotion ? "$clans_notice_promoted" : "$clans_notice_demoted", rankName);
            Broadcaster.MarkMember(clan.Id, account);
            ClanStore.MarkDirty();
            request.Ok();
        }

        private static void OnTransferLeader(ServerRequest request)
        {
            string account = request.Body.ReadString();
            ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
            if (clan == null)
            {
                request.Fail("$clans_err_not_in_clan");
                return;
            }
            if (!ClanRules.IsLeader(clan, request.Sender.Account))
            {
                request.Fail("$clans_err_leader_only");
                return;
            }
            MemberRecord target = ClanRules.Member(clan, account);
            // Naming oneself is refused with the same not-a-member error as naming a non-member.
            if (target == null || account == request.Sender.Account)
            {
                request.Fail("$clans_err_not_a_member");
                return;
            }
            MemberRecord old = ClanRules.Member(clan, request.Sender.Account);
            // The target takes the leader rank, and the sender moves to index Math.Min(1, Count -
            // 1). With only two ranks that is index 1, which is then also the entry rank.
            target.RankId = ClanRules.LeaderRank(clan).Id;
            // The outgoing leader falls to the second rank - deliberately not all
            // the way to the entry rank, so a leadership change does not dump them
            // to the bottom of the list.
            old.RankId = clan.Ranks[Math.Min(1, clan.Ranks.Count - 1)].Id;
            // Both accounts get RankChanged events, but storage leases are closed only for the
            // outgoing leader.
            ApiEvents.RankChanged(clan, account);
            ApiEvents.RankChanged(clan, request.Sender.Account);
            StorageService.CloseLeasesOf(request.Sender.Account, "$clans_storage_closed_rank", true);
            ClanRules.Log(clan, "$clans_log_new_leader", target.LastCharacterName, request.Sender.CharacterName);
            // Every member except the outgoing leader is notified, the new leader included.
            NotifyClan(clan, request.Sender.Account, "$clans_notice_new_leader", target.LastCharacterName);
            Broadcaster.MarkMember(clan.Id, account);
            Broadcaster.MarkMember(clan.Id, request.Sender.Account);
            ClanStore.MarkDirty();
            request.Ok();
        }

        private static void OnDisband(ServerRequest request)
        {
            string confirmName = request.Body.ReadString();
            ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
            if (clan == null)
            {
                request.Fail("$clans_err_not_in_clan");
                return;
            }
            if (!ClanRules.IsLeader(clan, request.Sender.Account))
            {
                request.Fail("$clans_err_leader_only");
                return;
            }
            // The typed confirmation must match the clan name under NameKey, the same key used to
            // compare clan names when founding.
            if (ClanRules.NameKey(confirmName) != ClanRules.NameKey(clan.Name))
            {
                request.Fail("$clans_err_confirm_name");
                return;
            }
            DisbandClan(clan, request.Sender.CharacterName);
            request.Ok();
        }

        internal static void DisbandClan(ClanRecord clan, string byName)
        {
            ClansWorldState state = ClanStore.State;
            // The leader is looked up first, while the roster is still intact, because storage
            // disbanding and the treasury refund both need that account.
            string leaderAccount = ClanRules.Leader(clan)?.Account;
            // War, activity and storage hooks run before membership is torn down, so they still
            // see the complete clan.
            WarService.OnClanDisbanded(clan);
            ActivityService.OnClanDisbanded(clan);
            StorageService.OnClanDisbanded(clan, leaderAccount);
            // The refund needs the config switch on, a leader, and a positive treasury. It is
            // capped at int.MaxValue because Coins is an int, so a treasury of 3,000,000,000 would
            // be mailed as 2,147,483,647.
            if (ClansConfig.DisbandRefund.Value && leaderAccount != null && clan.Treasury > 0)
            {
                MailboxService.Add(leaderAccount, new Delivery
                {
                    Reason = "$clans_mail_treasury_refund",
                    Coins = (int)Math.Min(int.MaxValue, clan.Treasury),
                });
            }
            // Members are not removed one by one, so Members[account] can still be read for the
            // name. The clan record leaves state as a whole at the end.
            foreach (string account in clan.Members.Keys.ToList())
            {
                AccountRecord member = ClanRules.Account(account, create: false);
                if (member != null && member.ClanId == clan.Id)
                {
                    member.ClanId = 0;
                }
                Notify(account, "$clans_notice_disbanded", clan.Name);
                PartyService.OnClanChanged(account);
                BountyRelay.OnMemberRemoved(clan, account);
                Broadcaster.MarkAccount(account);
                ApiEvents.MemberLeft(clan, account, clan.Members[account].LastCharacterName, "disbanded");
            }
            // Each applicant's pending entry for this clan is dropped and their account view is
            // refreshed.
            foreach (ApplicationRecord application in clan.Applications)
            {
                ClanRules.Account(application.Account, create: false)?.PendingApplications.Remove(clan.Id);
                Broadcaster.MarkAccount(application.Account);
            }
            // The clan leaves state only after all per-member cleanup. The ClanDisbanded event
            // fires after removal, with the clan record still passed to listeners.
            state.Clans.Remove(clan.Id);
            Broadcaster.MarkDirectory();
            Broadcaster.MarkRoster();
            ClanStore.MarkDirtySoon();
            ApiEvents.ClanDisbanded(clan);
            Logger.LogInfo($"Clan '{clan.Name}' (id {clan.Id}) was disbanded by {byName}.");
        }

        private static void OnEditInfo(ServerRequest request)
        {
            // Status, description and recruiting are all overwritten together, so a client must
            // send the current values of any field it does not mean to change.
            string status = ClanRules.CleanText(request.Body.ReadString(), MaxStatus);
            string description = ClanRules.CleanMultiline(request.Body.ReadString(), MaxDescription);
            bool recruiting = request.Body.ReadBool();
            ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
            if (clan == null)
            {
                request.Fail("$clans_err_not_in_clan");
                return;
            }
            if (!ClanRules.Can(clan, request.Sender.Account, ClanPermission.EditInfo))
            {
                request.Fail("$clans_err_no_permission");
                return;
            }
            bool statusChanged = clan.Status != status;
            clan.Status = status;
            clan.Description = description;
            clan.Recruiting = recruiting;
            // Only a change to a non-empty status is logged. Clearing the status or editing only
            // the description is not logged.
            if (statusChanged && status.Length > 0)
            {
                ClanRules.Log(clan, "$clans_log_status", request.Sender.CharacterName, status);
            }
            Broadcaster.MarkDetail(clan.Id);
            Broadcaster.MarkDirectory();
            ClanStore.MarkDirty();
            request.Ok();
        }

        private static void OnEditEmblem(ServerRequest request)
        {
            // The emblem is read and sanitized before the membership and permission checks, so the
            // body is consumed the same way on every path.
            EmblemData emblem = ClansSettings.Emblems.Sanitize(EmblemData.Read(request.Body));
            ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
            if (clan == null)
            {
                request.Fail("$clans_err_not_in_clan");
                return;
            }
            if (!ClanRules.Can(clan, request.Sender.Account, ClanPermission.EditEmblem))
            {
                request.Fail("$clans_err_no_permission");
                return;
            }
            clan.Emblem = emblem;
            ClanRules.Log(clan, "$clans_log_emblem", request.Sender.CharacterName);
            Broadcaster.MarkDetail(clan.Id);
            Broadcaster.MarkDirectory();
            ClanStore.MarkDirty();
            request.Ok();
        }

        private static void OnEditRanks(ServerRequest request)
        {
            int count = request.Body.ReadInt();
            // Counts outside 0 to 64 are refused before anything is read, so a bogus count never
            // drives the read loop. The configured rank maximum is applied later.
            if (count < 0 || count > 64)
            {
                request.Fail("$clans_err_bad_request");
                return;
            }
            var incoming = new List<RankDef>();
            for (int i = 0; i < count; i++)
            {
                incoming.Add(RankDef.Read(request.Body));
            }

            ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
            if (clan == null)
            {
                request.Fail("$clans_err_not_in_clan");
                return;
            }
            if (!ClanRules.Can(clan, request.Sender.Account, ClanPermission.EditRanks))
            {
                request.Fail("$clans_err_no_permission");
                return;
            }
            // The configured maximum is raised to at least 2, the smallest list that holds both
            // fixed ranks.
            int max = Math.Max(2, ClansSettings.Ranks.MaxRanks);
            if (incoming.Count < 2 || incoming.Count > max)
            {
                request.Fail("$clans_err_rank_count", max.ToString());
                return;
            }
            RankDef leaderRank = ClanRules.LeaderRank(clan);
            RankDef entryRank = ClanRules.EntryRank(clan);
            // The submitted list must begin with the current leader rank's id and end with the
            // current entry rank's id.
            if (incoming[0].Id != leaderRank.Id || incoming[incoming.Count - 1].Id != entryRank.Id)
            {
                // The fixed first and last ranks must keep their place.
                request.Fail("$clans_err_fixed_ranks");
                return;
            }

            // A non-leader may reshape only the ranks strictly below their own.
            bool isLeader = ClanRules.IsLeader(clan, request.Sender.Account);
            // adminIndex is the sender's position in the current rank list, used to protect that
            // rank and every rank above it.
            int adminIndex = ClanRules.RankIndex(clan, ClanRules.Member(clan, request.Sender.Account).RankId);
            // The leader may grant any permission. Anyone else may grant only the permissions they
            // hold themselves, minus EditRanks, so only the leader can hand out rank editing.
            ClanPermission mask = isLeader
                ? ClanPermissions.All
                : ClanRules.Permissions(clan, ClanRules.Member(clan, request.Sender.Account)) & ~ClanPermission.EditRanks;
            if (!isLeader)
            {
                // A non-leader's list must repeat the current ids at index 0 through adminIndex.
                // With the sender at index 2, incoming[0], incoming[1] and incoming[2] must match
                // the current ranks, so a list with only 2 entries is already too short.
                if (incoming.Count <= adminIndex)
                {
                    request.Fail("$clans_err_rank_above");
                    return;
                }
                for (int i = 0; i <= adminIndex; i++)
                {
                    if (incoming[i].Id != clan.Ranks[i].Id)
                    {
                        request.Fail("$clans_err_rank_above");
                        return;
                    }
                }
            }

            // An id of 0 or less asks for a new rank and gets NextRankId. A positive id must
            // already exist and may appear only once, which the seen set enforces.
            var existing = new HashSet<int>(clan.Ranks.Select(r => r.Id));
            var seen = new HashSet<int>();
            var updated = new List<RankDef>();
            for (int i = 0; i < incoming.Count; i++)
            {
                RankDef d = incoming[i];
                // Ranks at or above a non-leader sender are copied from the current list, so
                // submitted names and permissions for them are ignored.
                if (!isLeader && i <= adminIndex)
                {
                    RankDef untouched = clan.Ranks[i];
                    seen.Add(untouched.Id);
                    updated.Add(new RankDef { Id = untouched.Id, Name = untouched.Name, Permissions = untouched.Permissions, Fixed = false });
                    continue;
                }
                // Submitted ranks are rebuilt with a cleaned name and with permissions limited to
                // the known flags and the sender's mask.
                var rank = new RankDef
                {
                    Id = d.Id,
                    Name = ClanRules.CleanText(d.Name, MaxRankName),
                    Permissions = d.Permissions & ClanPermissions.All & mask,
                    Fixed = false,
                };
                if (rank.Id <= 0)
                {
                    rank.Id = clan.NextRankId++;
                }
                else if (!existing.Contains(rank.Id) || !seen.Add(rank.Id))
                {
                    request.Fail("$clans_err_bad_request");
                    return;
                }
                updated.Add(rank);
            }
            // The first rank is fixed and always gets every permission, the last rank is fixed,
            // and all ranks in between are unfixed. An empty name on either end falls back to that
            // rank's current name.
            updated[0].Fixed = true;
            updated[0].Permissions = ClanPermissions.All;
            updated[updated.Count - 1].Fixed = true;
            if (string.IsNullOrEmpty(updated[0].Name))
            {
                updated[0].Name = leaderRank.Name;
            }
            if (string.IsNullOrEmpty(updated[updated.Count - 1].Name))
            {
                updated[updated.Count - 1].Name = entryRank.Name;
            }

            // Members in removed ranks step (down) to the nearest surviving rank below.
            var surviving = new HashSet<int>(updated.Select(r => r.Id));
            var demoted = new List<string>();
            foreach (MemberRecord member in clan.Members.Values)
            {
                if (surviving.Contains(member.RankId))
                {
                    continue;
                }
                // A member whose rank was removed moves to the first surviving rank, in the new
                // order, among the ranks that were below theirs. With old ranks [L, A, B, E] and
                // new ranks [L, B, E], a member at A moves to B. If no such rank survives, they go
                // to the entry rank.
                int fromIndex = clan.Ranks.FindIndex(r => r.Id == member.RankId);
                var below = new HashSet<int>(clan.Ranks.Skip(Math.Max(0, fromIndex) + 1).Select(r => r.Id));
                RankDef target = updated.FirstOrDefault(r => below.Contains(r.Id));
                member.RankId = target != null ? target.Id : entryRank.Id;
                demoted.Add(member.Account);
                Broadcaster.MarkAccount(member.Account);
            }
            // Every member's open storage leases are closed.
            foreach (string account in clan.Members.Keys)
            {
                // Open storage leases are closed for all members, not only for those whose rank
                // moved.
                StorageService.CloseLeasesOf(account, "$clans_storage_closed_rank", true);
            }

            // The list is replaced only after the demotion pass, because that pass reads the old
            // order from clan.Ranks.
            clan.Ranks = updated;
            ClanRules.Log(clan, "$clans_log_ranks", request.Sender.CharacterName);
            foreach (string account in clan.Members.Keys)
            {
                Broadcaster.MarkAccount(account);
            }
            Broadcaster.MarkDetail(clan.Id);
            Broadcaster.MarkRoster();
            ClanStore.MarkDirty();
            // One RanksChanged event for the clan is followed by a RankChanged event for each
            // member moved out of a removed rank.
            ApiEvents.RanksChanged(clan);
            foreach (string account in demoted)
            {
                ApiEvents.RankChanged(clan, account);
            }
            request.Ok();
        }

        // ------------------------- detail & treasury ------------------------

        private static void OnRequestDetail(ServerRequest request)
        {
            ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
            // The sender's own account data is always sent, clan detail only when the sender is in
            // a clan, and then the reply is Ok.
            Broadcaster.SendMyAccount(request.Sender);
            if (clan != null)
            {
                Broadcaster.SendDetail(request.Sender, clan);
            }
            request.Ok();
        }

        private static void OnDonateTreasury(ServerRequest request)
        {
            int amount = request.Body.ReadInt();
            ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
            // A zero or negative amount is refused before the membership and permission checks.
            if (amount <= 0)
            {
                request.Fail("$clans_err_bad_request");
                return;
            }
            if (clan == null)
            {
                request.Fail("$clans_err_not_in_clan");
                return;
            }
            if (!ClanRules.Can(clan, request.Sender.Account, ClanPermission.TreasuryDonate))
            {
                request.Fail("$clans_err_no_permission");
                return;
            }
            ClanRules.AddTreasury(clan, amount);
            ClanRules.Log(clan, "$clans_log_donated", request.Sender.CharacterName, amount.ToString());
            request.Ok();
        }

        private static void OnWithdrawTreasury(ServerRequest request)
        {
            int amount = request.Body.ReadInt();
            ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
            if (amount <= 0)
            {
                request.Fail("$clans_err_bad_request");
                return;
            }
            if (clan == null)
            {
                request.Fail("$clans_err_not_in_clan");
                return;
            }
            if (!ClanRules.Can(clan, request.Sender.Account, ClanPermission.TreasuryWithdraw))
            {
                request.Fail("$clans_err_no_permission");
                return;
            }
            // A withdrawal may empty the treasury exactly. With 500 in the treasury, 500 succeeds
            // and 501 fails, with the current 500 sent as the message argument.
            if (clan.Treasury < amount)
            {
                request.Fail("$clans_err_treasury_low", clan.Treasury.ToString());
                return;
            }
            ClanRules.AddTreasury(clan, -amount);
            ClanRules.Log(clan, "$clans_log_withdrew", request.Sender.CharacterName, amount.ToString());
            // Handed over as a mailed delivery.
            MailboxService.Add(request.Sender.Account, new Delivery { Reason = "$clans_mail_treasury_withdraw", Coins = amount });
            // The sender receives the coins as a mailbox delivery rather than directly.
            request.Ok();
        }
    }
}
