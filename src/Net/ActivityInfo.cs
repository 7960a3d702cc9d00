/*
 * Carries one clan activity from server to client. Write flattens a stored ActivityInstance into a
 * ZPackage, together with the clan id and a display name for whoever started it. Read rebuilds an
 * ActivityInfo from the same bytes. The two methods share no state and only agree on field order.
 * Lists the client has no use for travel as counts, so the received object holds plain numbers
 * where the stored record holds participants and deliveries.
 */
using System.Collections.Generic;
using Clans.Server.Model;
using UnityEngine;

namespace Clans.Net
{
    internal sealed class ActivityInfo
    {
        internal long Id;
        internal long ClanId;
        internal ActivityType Type;
        internal int Difficulty;
        internal ActivityState State;
        internal string BossId = "";
        internal string StartedBy = "";
        internal long BeganUtc;
        internal long DeadlineUtc;

        internal ZDOID Totem = ZDOID.None;
        internal Vector3 TotemPos;
        internal ZDOID Dest = ZDOID.None;
        internal Vector3 DestPos;

        /// <summary>
        /// Only counts arrive here: Write sends the sizes of the instance's participant and
        /// delivered lists, never their contents.
        /// </summary>
        internal int Participants;
        internal int ChestsTotal;
        internal int Delivered;

        internal int Phase;
        internal bool ChestsSpawned;
        internal string FortressHandle = "";
        internal readonly List<HuntTarget> Targets = new();

        /// <summary>
        /// True while the activity is placed, running or in its boss phase; every other
        /// ActivityState gives false.
        /// </summary>
        internal bool Active => State == ActivityState.Placed || State == ActivityState.Running || State == ActivityState.BossPhase;

        /// <summary>
        /// The instance's own StartedBy is not written; the caller's startedByName goes out
        /// instead. Null strings become empty, so Read always finds a string in each slot.
        /// </summary>
        internal static void Write(ZPackage pkg, long clanId, ActivityInstance a, string startedByName)
        {
            pkg.Write(a.Id);
            pkg.Write(clanId);
            pkg.Write((byte)a.Type);
            pkg.Write(a.Difficulty);
            pkg.Write((byte)a.State);
            pkg.Write(a.BossId ?? "");
            pkg.Write(startedByName ?? "");
            pkg.Write(a.BeganUtc);
            pkg.Write(a.DeadlineUtc);
            // Totem and destination IDs are stored as separate user and id halves, and their
            // positions as three floats, so both are rebuilt into a ZDOID and a Vector3 here.
            pkg.Write(new ZDOID(a.TotemUser, a.TotemZdoId));
            pkg.Write(new Vector3(a.TotemX, a.TotemY, a.TotemZ));
            pkg.Write(new ZDOID(a.DestUser, a.DestZdoId));
            pkg.Write(new Vector3(a.DestX, a.DestY, a.DestZ));
            pkg.Write(a.Participants.Count);
            pkg.Write(a.ChestsTotal);
            pkg.Write(a.Delivered.Count);
            pkg.Write(a.Phase);
            pkg.Write(a.ChestsSpawned);
            pkg.Write(a.FortressHandle ?? "");
            pkg.Write(a.Targets.Count);
            foreach (var t in a.Targets)
            {
                pkg.Write(t.Prefab ?? "");
                pkg.Write(t.Required);
                pkg.Write(t.Count);
                pkg.Write(t.IsBoss);
            }
        }

        /// <summary>
        /// Reads in exactly Write's order. Adding, removing or reordering a field on one side
        /// without the other shifts every later value.
        /// </summary>
        internal static ActivityInfo Read(ZPackage pkg)
        {
            var info = new ActivityInfo
            {
                Id = pkg.ReadLong(),
                ClanId = pkg.ReadLong(),
                Type = (ActivityType)pkg.ReadByte(),
                Difficulty = pkg.ReadInt(),
                State = (ActivityState)pkg.ReadByte(),
                BossId = pkg.ReadString(),
                StartedBy = pkg.ReadString(),
                BeganUtc = pkg.ReadLong(),
                DeadlineUtc = pkg.ReadLong(),
                Totem = pkg.ReadZDOID(),
                TotemPos = pkg.ReadVector3(),
                Dest = pkg.ReadZDOID(),
                DestPos = pkg.ReadVector3(),
                Participants = pkg.ReadInt(),
                ChestsTotal = pkg.ReadInt(),
                Delivered = pkg.ReadInt(),
                Phase = pkg.ReadInt(),
                ChestsSpawned = pkg.ReadBool(),
                FortressHandle = pkg.ReadString(),
            };
            // Targets follow as a count and then four values each, matching Write's loop.
            var targetCount = pkg.ReadInt();
            for (var i = 0; i < targetCount; i++)
            {
                info.Targets.Add(new HuntTarget
                {
                    Prefab = pkg.ReadString(),
                    Required = pkg.ReadInt(),
                    Count = pkg.ReadInt(),
                    IsBoss = pkg.ReadBool(),
                });
            }
            return info;
        }
    }
}
