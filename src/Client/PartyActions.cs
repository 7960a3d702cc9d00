/*
 * Each method sends one party or raid request through ClanRequests.Send: an Op code and, where the
 * verb needs one, a writer that packs its arguments into the package. The optional done callback
 * is passed to Send as it is, so no method here looks at the result or touches the inventory. A
 * null account is written as an empty string, so every writer puts a string on the wire.
 */
using System;
using Clans.Net;
using UnityEngine;

namespace Clans.Client
{
    /// <summary>
    /// What the game's client can ask the server about its party, one method per verb.
    ///
    /// As ClanActions is for clans: the server checks everything again before believing a word.
    /// </summary>
    internal static class PartyActions
    {
        internal static void Create(Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.CreateParty, null, done);
        }

        internal static void Invite(string account, Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.InviteParty, pkg => pkg.Write(account ?? ""), done);
        }

        internal static void Respond(long inviteId, bool accept, Action<NetResult> done = null)
        {
            // The invite id is written first and the answer second, so whatever reads this package
            // must take them in that order.
            ClanRequests.Send(Op.RespondInvite,
                pkg =>
                {
                    pkg.Write(inviteId);
                    pkg.Write(accept);
                }, done);
        }

        internal static void Leave(Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.LeaveParty, null, done);
        }

        internal static void Kick(string account, Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.KickParty, pkg => pkg.Write(account ?? ""), done);
        }

        internal static void SetLeader(string account, Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.SetPartyLeader, pkg => pkg.Write(account ?? ""), done);
        }

        internal static void InviteToRaid(string partyLeader, Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.InviteSquadToRaid, pkg => pkg.Write(partyLeader ?? ""), done);
        }

        internal static void LeaveRaid(Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.LeaveRaid, null, done);
        }

        internal static void MoveToSquad(string account, int squad, Action<NetResult> done = null)
        {
            // The account goes first and the squad number second; this squad number is the
            // caller's value, written unchecked.
            ClanRequests.Send(Op.MoveToSquad,
                pkg =>
                {
                    pkg.Write(account ?? "");
                    pkg.Write(squad);
                }, done);
        }

        internal static void SetRaidLeader(string account, Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.SetRaidLeader, pkg => pkg.Write(account ?? ""), done);
        }
    }
}
