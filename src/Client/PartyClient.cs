/*
 * Keeps the client's copy of party and raid state, filled in by four server messages whose
 * handlers Init registers. A state message replaces the party id, raid id, raid leader and the
 * whole squad list. Invite messages add, replace or close pending invites, and position messages
 * update companions by account. Tick has to be called regularly so that invites expire, and Reset
 * clears everything. Each change is announced through one of three events, fired by Raise.
 */
using System;
using System.Collections.Generic;
using Clans.Net;
using UnityEngine;

namespace Clans.Client
{
    /// <summary>
    /// Party and raid state on the client, as the server has it.
    ///
    /// Tracked separately from ClanClient, which owns clan state, and filled from the server's messages.
    /// </summary>
    internal static class PartyClient
    {
        /// <summary>
        /// This is in seconds of unscaled time. Stale companions are dropped only when a positions
        /// message arrives: an entry received at 100 s is removed by a message at 112.5 s, because
        /// 12.5 is more than 12.
        /// </summary>
        private const float PositionLifetime = 12f;

        /// <summary>
        /// Changed fires after every state message. InvitesChanged fires when an invite is added,
        /// closed or expires. PositionsChanged fires when the companion list changes.
        /// </summary>
        internal static event Action Changed;
        internal static event Action InvitesChanged;
        internal static event Action PositionsChanged;

        internal static long PartyId { get; private set; }
        internal static long RaidId { get; private set; }

        internal static bool InParty => PartyId != 0L;
        internal static bool InRaid => RaidId != 0L;

        /// <summary>Account of the raid's leader; "" outside a raid.</summary>
        internal static string RaidLeader { get; private set; } = "";

        /// <summary>
        /// The parties as the server listed them, each with its leader and members.
        /// </summary>
        internal static readonly List<Squad> Squads = new List<Squad>();

        /// <summary>Invites waiting on the player's answer, oldest first.</summary>
        internal static readonly List<InviteInfo> Invites = new List<InviteInfo>();

        /// <summary>Last reported positions and health of companions, by account.</summary>
        internal static readonly List<Companion> Companions = new List<Companion>();

        internal sealed class Squad
        {
            internal long PartyId;
            internal string Leader = "";
            internal readonly List<Member> Members = new List<Member>();
        }

        internal sealed class Member
        {
            internal string Account = "";
            internal string Name = "";
            internal bool Online;
            internal long ClanId;
        }

        internal sealed class InviteInfo
        {
            internal long Id;
            internal bool Raid;
            internal string FromAccount = "";
            internal string FromName = "";
            internal int MemberCount;
            /// <summary>
            /// Both times are in Time.unscaledTime, so pausing or a changed time scale does not
            /// shorten the invite window.
            /// </summary>
            internal float ExpiresAt;
            internal float ReceivedAt;
        }

        internal struct Companion
        {
            internal string Account;
            internal Vector3 Position;
            internal float Health;
            /// <summary>
            /// This is the Time.unscaledTime of the last refresh, and it is measured against
            /// PositionLifetime.
            /// </summary>
            internal float Received;
        }

        internal static void Init()
        {
            ClanNet.RegisterClient(Op.PartyState, OnState);
            ClanNet.RegisterClient(Op.Invite, OnInvite);
            ClanNet.RegisterClient(Op.InviteClosed, OnInviteClosed);
            ClanNet.RegisterClient(Op.PartyPositions, OnPositions);
        }

        /// <summary>
        /// Clears the state without raising any event, so listeners do not hear about it.
        /// </summary>
        internal static void Reset()
        {
            PartyId = 0;
            RaidId = 0;
            RaidLeader = "";
            Squads.Clear();
            Invites.Clear();
            Companions.Clear();
        }

        /// <summary>Our own squad, which is the one the buttons are for.</summary>
        internal static Squad MySquad => Squads.Find(s => s.PartyId == PartyId);

        /// <summary>
        /// IsLeader is false when our own party id is not among the listed squads.
        /// </summary>
        internal static bool IsLeader => MySquad != null && MySquad.Leader == ClanClient.MyAccount;

        internal static bool IsRaidLeader => InRaid && RaidLeader == ClanClient.MyAccount;

        /// <summary>The party's squad number, counted from 1; 0 when it is not among the squads.</summary>
        internal static int SquadNumber(long partyId)
        {
            // FindIndex returns -1 when the party is missing, which becomes 0. A party at index 1
            // becomes squad 2.
            return Squads.FindIndex(s => s.PartyId == partyId) + 1;
        }

        internal static bool InMySquad(string account)
        {
            var squad = MySquad;
            return squad != null && squad.Members.Exists(m => m.Account == account);
        }

        /// <summary>
        /// Companion is a struct, so the out value is a copy, and changing it does not touch the
        /// list.
        /// </summary>
        internal static bool TryCompanion(string account, out Companion companion)
        {
            foreach (var candidate in Companions)
            {
                if (candidate.Account == account)
                {
                    companion = candidate;
                    return true;
                }
            }
            companion = default;
            return false;
        }

        /// <summary>
        /// Fields are read in a fixed order: party id, raid id, raid leader, squad count, then for
        /// each squad its id, leader and member count, then for each member account, name, online
        /// and clan id. A mismatch with the sender misreads everything after it.
        /// </summary>
        private static void OnState(uint reqId, ZPackage body)
        {
            PartyId = body.ReadLong();
            RaidId = body.ReadLong();
            RaidLeader = body.ReadString();

            Squads.Clear();
            int squadCount = body.ReadInt();
            for (int i = 0; i < squadCount; i++)
            {
                var squad = new Squad { PartyId = body.ReadLong(), Leader = body.ReadString() };
                int members = body.ReadInt();
                for (int m = 0; m < members; m++)
                {
                    squad.Members.Add(new Member
                    {
                        Account = body.ReadString(),
                        Name = body.ReadString(),
                        Online = body.ReadBool(),
                        ClanId = body.ReadLong()
                    });
                }
                Squads.Add(squad);
            }

            // Drop the positions of anyone no longer in a squad.
            var still = new HashSet<string>();
            foreach (var squad in Squads)
            {
                foreach (var member in squad.Members)
                {
                    still.Add(member.Account);
                }
            }
            // PositionsChanged is raised only when some companion was actually removed. Changed is
            // always raised afterwards.
            if (Companions.RemoveAll(c => !still.Contains(c.Account)) > 0)
            {
                Raise(PositionsChanged);
            }

            Raise(Changed);
        }

        private static void OnInvite(uint reqId, ZPackage body)
        {
            var invite = new InviteInfo
            {
                Id = body.ReadLong(),
                Raid = body.ReadByte() == 1,
                FromAccount = body.ReadString(),
                FromName = body.ReadString(),
                MemberCount = body.ReadInt()
            };
            // The server sends the time remaining, which is turned into a local deadline. For
            // example, 30 s received at 200 s gives ExpiresAt 230.
            float remaining = body.ReadSingle();
            invite.ReceivedAt = Time.unscaledTime;
            invite.ExpiresAt = Time.unscaledTime + remaining;

            // A repeated invite id replaces the earlier entry, and the new copy moves to the end
            // of the list.
            Invites.RemoveAll(i => i.Id == invite.Id);
            Invites.Add(invite);
            Raise(InvitesChanged);
        }

        private static void OnInviteClosed(uint reqId, ZPackage body)
        {
            long id = body.ReadLong();
            string reason = body.ReadString();
            // An id that is not pending is ignored: no notice is shown and no event is raised.
            if (Invites.RemoveAll(i => i.Id == id) > 0)
            {
                if (!string.IsNullOrEmpty(reason))
                {
                    ClanNotices.ShowInfo(Localization.instance.Localize(reason));
                }
                Raise(InvitesChanged);
            }
        }

        private static void OnPositions(uint reqId, ZPackage body)
        {
            int count = body.ReadInt();
            float now = Time.unscaledTime;
            for (int i = 0; i < count; i++)
            {
                var companion = new Companion
                {
                    Account = body.ReadString(),
                    Position = body.ReadVector3(),
                    Health = body.ReadSingle(),
                    Received = now
                };
                // Companions are updated by account, so there is one entry per account, holding
                // its latest position, health and receive time.
                int existing = Companions.FindIndex(x => x.Account == companion.Account);
                if (existing >= 0)
                {
                    Companions[existing] = companion;
                }
                else
                {
                    Companions.Add(companion);
                }
            }

            // Anything not refreshed within the lifetime is gone.
            Companions.RemoveAll(c => now - c.Received > PositionLifetime);
            // After pruning, the list is sorted by account with ordinal comparison, which gives
            // the map and listeners a stable order.
            Companions.Sort((a, b) => string.CompareOrdinal(a.Account, b.Account));
            Raise(PositionsChanged);
        }

        /// <summary>Drop invites whose window has passed.</summary>
        internal static void Tick()
        {
            if (Invites.Count == 0)
            {
                return;
            }
            // An invite counts as expired once its deadline is at or before the current unscaled
            // time.
            if (Invites.RemoveAll(i => i.ExpiresAt <= Time.unscaledTime) > 0)
            {
                Raise(InvitesChanged);
            }
        }

        private static void Raise(Action handler)
        {
            if (handler == null)
            {
                return;
            }
            // Each subscriber is called on its own, so one that throws is logged and the rest
            // still run.
            foreach (Delegate subscriber in handler.GetInvocationList())
            {
                try
                {
                    ((Action)subscriber)();
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogError($"A Clans party listener failed: {ex}");
                }
            }
        }
    }
}
