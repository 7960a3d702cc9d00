/*
 * Sends war and peace requests, each writing its ids into a package and passing the optional done
 * callback to ClanRequests.Send. A death prefix reports the killer's account when the local player
 * dies to a player at war with them.
 */
using HarmonyLib;
using Clans.Net;

namespace Clans.Client
{
    internal static class WarActions
    {
        internal static void Declare(long clanId, int killTarget, System.Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.ProposeWar, pkg =>
            {
                pkg.Write(clanId);
                // The package holds the target clan id, then the kill target, in that order.
                pkg.Write(killTarget);
            }, done);
        }

        internal static void Respond(long warId, bool accept, System.Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.RespondWar, pkg =>
            {
                pkg.Write(warId);
                // The package holds the war id, then the accept flag.
                pkg.Write(accept);
            }, done);
        }

        internal static void Cancel(long warId, System.Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.CancelWarProposal, pkg => pkg.Write(warId), done);
        }

        internal static void OfferPeace(long warId, System.Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.OfferPeace, pkg => pkg.Write(warId), done);
        }

        internal static void RespondPeace(long warId, bool accept, System.Action<NetResult> done = null)
        {
            ClanRequests.Send(Op.RespondPeace, pkg =>
            {
                pkg.Write(warId);
                pkg.Write(accept);
            }, done);
        }

        // When the local player is killed by a player of a clan at war with ours, the
        // killer's account is reported to the server.
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static class DeathPatch
        {
            private static void Prefix(Player __instance)
            {
                // Runs before OnDeath, and only for the local player's own death with a recorded
                // last hit.
                if (__instance != Player.m_localPlayer || __instance.m_lastHit is null)
                {
                    return;
                }
                // Deaths from non-player attackers and self-inflicted deaths are not reported.
                if (!(__instance.m_lastHit.GetAttacker() is Player killer) || killer == __instance)
                {
                    return;
                }
                if (!Hostility.AtWar(killer, __instance))
                {
                    return;
                }
                // Null when the killer is not yet in the cached player list, and then nothing is
                // reported.
                var account = PlayerMap.AccountOf(killer);
                if (account is not null)
                {
                    ClanRequests.Report(Op.ReportPvpDeath, pkg => pkg.Write(account));
                }
            }
        }

    }
}
