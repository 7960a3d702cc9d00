/*
 * Sends two periodic position feeds from the server, both driven by Tick: party companions get
 * each other's position and health, and clan members get the positions of clanmates who opted in
 * through the MapSharing request. Tick counts down a single timer and, once it runs out, calls
 * RelayParties when parties are enabled and then calls RelayClans. Opt-in state lives in
 * visibleToClan, which OnMapSharing fills and OnAccountOffline and Reset trim. clanRecipients
 * carries over the accounts served on the previous clan pass, so an account that drops out of the
 * feed still receives one empty list. Register must run before opt-in requests can reach
 * OnMapSharing.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using Clans.Net;
using Clans.Server.Model;
using Clans.Settings;
using UnityEngine;

namespace Clans.Server
{
    /// <summary>
    ///     Server-side position relay. Raid and activity-instance parties get a periodic feed of their companions'
    ///     positions and health. Map-sharing clients get a periodic feed of the clanmates who opted in to share.
    /// </summary>
    internal static class PositionRelay
    {
        /// <summary>
        /// Per-account snapshot built by TryStatus. Health stays 1 unless a better value is found;
        /// otherwise it is the fraction of max health, clamped to the range 0 to 1.
        /// </summary>
        private struct Status
        {
            internal Vector3 Position;
            internal float Health;
        }

        // Account -> opted into map sharing. In-memory only.
        private static readonly HashSet<string> visibleToClan = new();
        /// <summary>
        /// Seconds left until the next relay pass. It is 0 after Reset, so the first Tick after a
        /// reset relays immediately.
        /// </summary>
        private static float timer;

        /// <summary>Recipients served on the previous tick, so opt-out snapshots still get delivered.</summary>
        private static HashSet<string> clanRecipients = new();

        /// <summary>
        /// Until this runs, map-sharing requests never reach OnMapSharing, so visibleToClan stays
        /// empty.
        /// </summary>
        internal static void Register()
        {
            ClanNet.RegisterServer(Op.MapSharing, OnMapSharing);
        }

        /// <summary>
        /// Clears every piece of relay state, and the zeroed timer makes the next Tick relay at
        /// once.
        /// </summary>
        internal static void Reset()
        {
            timer = 0f;
            visibleToClan.Clear();
            clanRecipients.Clear();
        }

        /// <summary>
        /// Removing the account from clanRecipients as well means the departed account is not sent
        /// a closing empty list on the next pass.
        /// </summary>
        internal static void OnAccountOffline(string account)
        {
            visibleToClan.Remove(account);
            clanRecipients.Remove(account);
        }

        private static void OnMapSharing(ServerRequest request)
        {
            bool on = request.Body.ReadBool();
            string account = request.Sender.Account;
            // Only an account that is online can opt in. A false value, or a request from an
            // account that is not online, removes any existing opt-in.
            if (on && Sessions.IsOnline(account))
            {
                visibleToClan.Add(account);
            }
            else
            {
                visibleToClan.Remove(account);
            }
        }

        internal static void Tick(float dt)
        {
            // The countdown is reset to the full interval rather than carrying any overshoot into
            // the next wait.
            timer -= dt;
            if (timer > 0f)
            {
                return;
            }
            // The interval has a floor of 0.5 seconds, so a zero or negative setting cannot relay
            // every frame. For example, a setting of 0.2 becomes 0.5 and a setting of 3 stays 3.
            timer = Mathf.Max(0.5f, ClansConfig.PositionRelaySeconds.Value);

            // RelayClans runs on every pass, even when the party service is disabled.
            if (PartyService.Enabled)
            {
                RelayParties();
            }
            RelayClans();
        }

        private static void RelayParties()
        {
            // One cache is shared across all parties, so an account that appears in several
            // parties is looked up only once per pass.
            Dictionary<string, Status> status = new Dictionary<string, Status>();
            HashSet<long> seen = new HashSet<long>();
            foreach (PartyService.Party party in PartyService.AllParties)
            {
                // Companion raid parties register under the shared raid id, so they are broadcast once.
                if (party.RaidId != 0L && !seen.Add(party.RaidId))
                {
                    continue;
                }

                List<string> companions = new List<string>(PartyService.Companions(party));
                // A party with fewer than two companions has no one to show anyone.
                if (companions.Count < 2)
                {
                    continue;
                }

                foreach (string account in companions)
                {
                    // Accounts whose TryStatus fails because they have no session stay out of the
                    // cache, and so they are left out of every receiver's list.
                    if (!status.ContainsKey(account) && TryStatus(account, out Status s))
                    {
                        status[account] = s;
                    }
                }

                foreach (string account in companions)
                {
                    ClanSender to = Sessions.Get(account);
                    if (to == null)
                    {
                        continue;
                    }
                    // Companions minus the receiver.
                    List<string> others = companions.FindAll(a => a != account && status.ContainsKey(a));
                    // No packet is sent when none of the other companions has a status.
                    if (others.Count == 0)
                    {
                        continue;
                    }
                    // Packet layout is the count, then the account, position and health for each
                    // listed companion.
                    ClanNet.Send(to, Op.PartyPositions, 0, pkg =>
                    {
                        pkg.Write(others.Count);
                        foreach (string a in others)
                        {
                            Status s = status[a];
                            pkg.Write(a);
                            pkg.Write(s.Position);
                            pkg.Write(s.Health);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Sends every online clan member the positions of the opted-in clanmates other than
        /// themselves. It then sends an empty list to each account served on the previous pass but
        /// not on this one.
        /// </summary>
        private static void RelayClans()
        {
            // Group the visible set by clan.
            HashSet<string> served = new HashSet<string>();
            // When ClanPositions is off, served stays empty. Every previous recipient then gets an
            // empty list, and clanRecipients becomes empty after this pass.
            if (ClansConfig.ClanPositions.Value && visibleToClan.Count > 0)
            {
                Dictionary<long, List<string>> byClan = new Dictionary<long, List<string>>();
                foreach (string account in visibleToClan)
                {
                    // Opted-in accounts that are offline or have no clan are skipped here but stay
                    // in visibleToClan.
                    ClanRecord clan = Sessions.IsOnline(account) ? ClanRules.ClanOf(account) : null;
                    if (clan == null)
                    {
                        continue;
                    }
                    if (!byClan.TryGetValue(clan.Id, out List<string> list))
                    {
                        list = new List<string>();
                        byClan[clan.Id] = list;
                    }
                    list.Add(account);
                }

                foreach (KeyValuePair<long, List<string>> entry in byClan)
                {
                    ClanRecord clan = ClanRules.Clan(entry.Key);
                    if (clan == null)
                    {
                        continue;
                    }
                    List<(string Account, Vector3 Position)> visible = [];
                    foreach (string account in entry.Value)
                    {
                        ClanSender s = Sessions.Get(account);
                        if (s != null)
                        {
                            visible.Add((account, s.Position));
                        }
                    }

                    // Every online member receives the feed, whether or not that member opted in.
                    foreach (string member in clan.Members.Keys)
                    {
                        ClanSender to = Sessions.Get(member);
                        if (to == null)
                        {
                            continue;
                        }
                        List<(string Account, Vector3 Position)> list = visible.FindAll(v => v.Account != member);
                        // A member whose only visible clanmate is themself gets no packet and is
                        // not counted as served.
                        if (list.Count == 0)
                        {
                            continue;
                        }
                        SendClanmates(to, list);
                        served.Add(member);
                    }
                }
            }

            // Anyone who was served last tick but has nothing to show now gets an empty list.
            foreach (string account in clanRecipients)
            {
                if (!served.Contains(account))
                {
                    // Sessions.Get returns null for an account that has since gone offline, and
                    // SendClanmates ignores a null receiver.
                    SendClanmates(Sessions.Get(account), []);
                }
            }
            // The set is replaced rather than merged, so each account gets at most one empty list
            // after it stops being served.
            clanRecipients = served;
        }

        /// <summary>
        /// Packet layout is the count, then the account and position for each clanmate, with no
        /// health. An empty list sends a count of 0.
        /// </summary>
        private static void SendClanmates(ClanSender to, List<(string Account, Vector3 Position)> clanmates)
        {
            if (to == null)
            {
                return;
            }
            ClanNet.Send(to, Op.ClanPositions, 0, pkg =>
            {
                pkg.Write(clanmates.Count);
                foreach ((string account, Vector3 position) in clanmates)
                {
                    pkg.Write(account);
                    pkg.Write(position);
                }
            });
        }

        /// <summary>
        /// Returns false only when the account has no session. Any online account yields a status,
        /// using full health when no health data is found.
        /// </summary>
        private static bool TryStatus(string account, out Status status)
        {
            status = default;
            ClanSender sender = Sessions.Get(account);
            if (sender == null)
            {
                return false;
            }
            status.Position = sender.Position;
            status.Health = 1f;
            // On the local host, health is read from the local player, if one exists.
            if (sender.IsLocalHost)
            {
                if (Player.m_localPlayer != null)
                {
                    status.Health = Player.m_localPlayer.GetHealthPercentage();
                }
                return true;
            }
            // For remote peers, health is read from the character's ZDO. With no character id or
            // no ZDO found, health stays at 1.
            ZDO zdo = sender.Peer.m_characterID.IsNone() ? null : ZDOMan.instance.GetZDO(sender.Peer.m_characterID);
            if (zdo != null)
            {
                float health = zdo.GetFloat(ZDOVars.s_health, 0f);
                float max = zdo.GetFloat(ZDOVars.s_maxHealth, 0f);
                // When max health is 0 or missing, health stays at 1. For example, 45 health out
                // of a max of 180 gives 0.25.
                if (max > 0f)
                {
                    status.Health = Mathf.Clamp01(health / max);
                }
                if (health <= 0f && max > 0f)
                {
                    status.Health = 0f;
                }
            }
            return true;
        }
    }
}
