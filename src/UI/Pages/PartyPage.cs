/*
 * Builds the parties and raids page from client-side party, clan and roster state, drawing three
 * template lists: party members, raid squads and invitable players. Bind wires the buttons and the
 * search field once. Refresh redraws both the left party and raid column and the right player
 * list, while Tick redraws only the player list, and only while the Nearby filter is active. The
 * player list comes from Candidates, which picks its source by the filter field; the search text
 * then narrows it, and each row's invite buttons depend on the local player's party and raid
 * standing. Actions go through PartyActions or ChatClient, and their callbacks report success or
 * failure in the window status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clans.Client;
using Clans.Core;
using Clans.Net;
using Clans.Settings;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Clans.UI.Pages
{
    /// <summary>
    /// The parties and raids page: the player's own party, the squads of the raid it is in, and the
    /// players that can be invited to either.
    /// </summary>
    internal sealed class PartyPage : ClanPage
    {
        /// <summary>
        /// RefreshPlayers builds button paths from these member names ("Right/Filters/" + value),
        /// so renaming a member also means renaming the matching filter object in the prefab.
        /// </summary>
        private enum Filter
        {
            Nearby,
            Clanmates,
            Everyone,
        }

        /// <summary>
        /// Tints for the presence dot on each party member row.
        /// </summary>
        private static readonly Color OnlineColor = new Color(0.40f, 0.85f, 0.35f, 1f);
        private static readonly Color OfflineColor = new Color(0.35f, 0.33f, 0.30f, 1f);

        private TemplateList members;
        private TemplateList squads;
        private TemplateList players;
        private TMP_InputField search;
        /// <summary>
        /// Starts on Nearby, so Tick rebuilds the player list on every call until another filter is
        /// chosen.
        /// </summary>
        private Filter filter = Filter.Nearby;

        internal override string Id
        {
            get { return "party"; }
        }

        internal override string Prefab
        {
            get { return "Clans_Page_Party"; }
        }

        protected override void Bind()
        {
            members = new TemplateList(UiBind.Find(T, "Left/Members"), "Item");
            squads = new TemplateList(UiBind.Find(T, "Left/Squads"), "Item");
            players = new TemplateList(UiBind.Find(T, "Right/Players"), "Item");
            search = UiBind.Get<TMP_InputField>(T, "Right/Search");
            if (search != null)
            {
                // Every edit to the search text rebuilds the player list with the new needle.
                search.onValueChanged.AddListener(delegate { RefreshPlayers(); });
            }

            UiBind.OnClick(T, "Right/Filters/Nearby", delegate { SetFilter(Filter.Nearby); });
            UiBind.OnClick(T, "Right/Filters/Clanmates", delegate { SetFilter(Filter.Clanmates); });
            UiBind.OnClick(T, "Right/Filters/Everyone", delegate { SetFilter(Filter.Everyone); });

            UiBind.OnClick(T, "Left/PartyButtons/Create", delegate { PartyActions.Create(ClansWindow.ReportFailure); });
            UiBind.OnClick(T, "Left/PartyButtons/Leave", delegate { PartyActions.Leave(ClansWindow.ReportFailure); });
            UiBind.OnClick(T, "Left/PartyButtons/PostInvite", delegate
            {
                // Prefers the global channel and falls back to the clan channel. The button is
                // only shown when one of the two is available, so the fallback is taken when
                // global is off.
                ChatChannel channel = ChatClient.Available(ChatChannel.Global)
                    ? ChatChannel.Global
                    : ChatChannel.Clan;
                ChatClient.PostInvite(ChatLinkKind.PartyInvite, channel, delegate (NetResult result)
                {
                    if (result.Ok) ClansWindow.Status(UiBind.Loc("$clans_chat_invite_posted"), false);
                    else ClansWindow.ReportFailure(result);
                });
            });
            UiBind.OnClick(T, "Left/LeaveRaid", delegate { PartyActions.LeaveRaid(ClansWindow.ReportFailure); });
        }

        /// <summary>
        /// Redraws at once, which also moves the tab highlight, because RefreshPlayers selects the
        /// tab that matches the filter.
        /// </summary>
        private void SetFilter(Filter value)
        {
            filter = value;
            RefreshPlayers();
        }

        /// <summary>
        /// The Clanmates and Everyone lists are redrawn only by Refresh, SetFilter or search edits.
        /// </summary>
        internal override void Tick()
        {
            // Distance shifts as you walk.
            if (filter == Filter.Nearby)
            {
                RefreshPlayers();
            }
        }

        internal override void Refresh()
        {
            RefreshParty();
            RefreshPlayers();
        }

        private void RefreshParty()
        {
            // Here the cap is only shown in the header; RefreshPlayers uses it again to hide
            // Invite once the party is full.
            int cap = ClansConfig.MaxPartySize.Value;
            PartyClient.Squad mine = PartyClient.MySquad;
            bool leader = PartyClient.IsLeader;

            // With a squad of 3 and a cap of 5, the header is built from the arguments 3 and 5.
            UiBind.SetText(T, "Left/PartyHeader", mine == null
                ? UiBind.Loc("$clans_party_none")
                : UiBind.Loc("$clans_party_header", mine.Members.Count, cap));
            // Create and Leave are mutually exclusive, both keyed on InParty.
            UiBind.SetActive(T, "Left/PartyButtons/Create", !PartyClient.InParty);
            UiBind.SetActive(T, "Left/PartyButtons/Leave", PartyClient.InParty);
            // Posting an invite needs either no party or party leadership, plus at least one
            // usable chat channel.
            UiBind.SetActive(T, "Left/PartyButtons/PostInvite", (!PartyClient.InParty || PartyClient.IsLeader)
                && (ChatClient.Available(ChatChannel.Global) || ChatClient.Available(ChatChannel.Clan)));

            // With no squad, the list is empty, so the member rows are synced to a count of zero.
            List<PartyClient.Member> group = mine?.Members ?? new List<PartyClient.Member>();
            members.Sync(group.Count, delegate (GameObject item, int i)
            {
                PartyClient.Member member = group[i];
                Transform t = item.transform;
                // Marks the local player's own row, which gets no Promote or Kick button.
                bool self = member.Account == ClanClient.MyAccount;

                Image presence = UiBind.Get<Image>(t, "Online");
                if (presence != null)
                {
                    presence.color = member.Online ? OnlineColor : OfflineColor;
                }
                ShowEmblem(UiBind.Find(t, "Emblem"), member.ClanId);
                UiBind.SetText(t, "Name", member.Name);

                // The leader label wins over the offline label; online members who are not the
                // leader get an empty key.
                string role = member.Account == mine.Leader ? "$clans_party_leader"
                    : member.Online ? "" : "$clans_party_offline";
                UiBind.SetText(t, "Role", UiBind.Loc(role));

                // Only a leader can promote, and only someone else who is online. Kick also works
                // on offline members.
                UiBind.SetActive(t, "Promote", leader && !self && member.Online);
                UiBind.SetActive(t, "Kick", leader && !self);
                // Captured per row, so each row's click handlers act on that row's member.
                string account = member.Account;
                UiBind.OnClick(t, "Promote", delegate { PartyActions.SetLeader(account, ClansWindow.ReportFailure); });
                UiBind.OnClick(t, "Kick", delegate { PartyActions.Kick(account, ClansWindow.ReportFailure); });
            });

            int raidCap = ClansConfig.MaxSquadsPerRaid.Value;
            // Counts squads against MaxSquadsPerRaid, e.g. 2 squads with a cap of 4.
            UiBind.SetText(T, "Left/RaidHeader", PartyClient.InRaid
                ? UiBind.Loc("$clans_raid_header", PartyClient.Squads.Count, raidCap)
                : UiBind.Loc("$clans_raid_none"));
            // Only a party leader who is in a raid can take the party out of it.
            UiBind.SetActive(T, "Left/LeaveRaid", PartyClient.InRaid && leader);

            List<PartyClient.Squad> raid = PartyClient.InRaid ? PartyClient.Squads : new List<PartyClient.Squad>();
            squads.Sync(raid.Count, delegate (GameObject item, int i)
            {
                PartyClient.Squad squad = raid[i];
                Transform t = item.transform;
                // Looks up the leader's display name by account among the squad's members, and
                // uses an empty name if the leader is not among them.
                string leaderName = squad.Members.Find(delegate (PartyClient.Member m)
                {
                    return m.Account == squad.Leader;
                })?.Name ?? "";
                // Squads are numbered by list position from 1, so index 0 is passed as 1.
                string title = UiBind.Loc("$clans_raid_squad", i + 1, leaderName);
                // The squad whose leader is the raid leader gets an extra raid-leader suffix.
                if (squad.Leader == PartyClient.RaidLeader)
                {
                    title += " - " + UiBind.Loc("$clans_raid_leader");
                }
                UiBind.SetText(t, "Head/Title", title);
                UiBind.SetText(t, "Members", string.Join(", ",
                    squad.Members.Select(delegate (PartyClient.Member m) { return m.Name; })));

                // The raid leader can hand raid leadership to another squad's leader. The button
                // is hidden on the row whose squad leader is the local account.
                bool canMake = PartyClient.IsRaidLeader && squad.Leader != ClanClient.MyAccount;
                UiBind.SetActive(t, "Head/MakeRaidLeader", canMake);
                string account = squad.Leader;
                UiBind.OnClick(t, "Head/MakeRaidLeader",
                    delegate { PartyActions.SetRaidLeader(account, ClansWindow.ReportFailure); });
            });
        }

        private void RefreshPlayers()
        {
            // Highlights only the tab that matches the current filter.
            foreach (Filter value in new[] { Filter.Nearby, Filter.Clanmates, Filter.Everyone })
            {
                UiBind.SetTabSelected(UiBind.Get<Button>(T, "Right/Filters/" + value), value == filter);
            }

            List<Candidate> candidates = Candidates();
            // The search text is trimmed, so a blank or whitespace-only search leaves the list
            // unfiltered.
            string needle = search != null ? search.text.Trim() : "";
            if (needle.Length > 0)
            {
                candidates = candidates.FindAll(delegate (Candidate c)
                {
                    // Case-insensitive substring match: "abc" matches a name like "XABCY".
                    return c.Name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
                });
            }
            // The placeholder shows only when nothing is left after the source and the search are
            // applied.
            UiBind.SetActive(T, "Right/Players/Empty", candidates.Count == 0);

            // Party invites need either no party or party leadership.
            bool canInvite = !PartyClient.InParty || PartyClient.IsLeader;
            // Full only when already in a squad: with a cap of 5, a squad of 5 members hides every
            // Invite button.
            bool partyFull = PartyClient.MySquad != null
                && PartyClient.MySquad.Members.Count >= ClansConfig.MaxPartySize.Value;
            // Raid invites need party leadership. If already in a raid, they also need raid
            // leadership and room for another squad, e.g. 4 squads with a cap of 4 blocks them.
            bool canInviteRaid = PartyClient.IsLeader
                && (!PartyClient.InRaid || PartyClient.IsRaidLeader)
                && (!PartyClient.InRaid || PartyClient.Squads.Count < ClansConfig.MaxSquadsPerRaid.Value);

            players.Sync(candidates.Count, delegate (GameObject item, int i)
            {
                Candidate candidate = candidates[i];
                Transform t = item.transform;

                // Nearby players may have no roster entry, and ShowEmblem then gets clan id 0.
                RosterEntry entry = ClanClient.RosterOf(candidate.Account);
                ShowEmblem(UiBind.Find(t, "Emblem"), entry != null ? entry.ClanId : 0);
                UiBind.SetText(t, "Texts/Name", candidate.Name);
                UiBind.SetText(t, "Texts/Info", Describe(candidate, entry));

                // A candidate without a roster entry counts as free, since no party is known for
                // them.
                bool free = entry == null || entry.PartyId == 0;
                // Raid invites go only to the leader of a different party that is not already in a
                // raid.
                bool leadsOtherParty = entry != null && entry.PartyId != 0 && entry.PartyLeader
                    && entry.PartyId != PartyClient.PartyId && entry.RaidId == 0;
                UiBind.SetActive(t, "Invite", canInvite && free && !partyFull);
                UiBind.SetActive(t, "InviteRaid", canInviteRaid && leadsOtherParty);

                // Copied per row so the click handlers and status messages use this candidate's
                // account and name.
                string account = candidate.Account;
                string name = candidate.Name;
                UiBind.OnClick(t, "Invite", delegate
                {
                    PartyActions.Invite(account, delegate (NetResult result)
                    {
                        if (result.Ok) ClansWindow.Status(UiBind.Loc("$clans_party_invited", name), false);
                        else ClansWindow.ReportFailure(result);
                    });
                });
                UiBind.OnClick(t, "InviteRaid", delegate
                {
                    PartyActions.InviteToRaid(account, delegate (NetResult result)
                    {
                        if (result.Ok) ClansWindow.Status(UiBind.Loc("$clans_raid_invited", name), false);
                        else ClansWindow.ReportFailure(result);
                    });
                });
            });
        }

        /// <summary>
        /// Distance stays at -1 unless it was measured, which only the Nearby source does. Describe
        /// uses that to show distance only there.
        /// </summary>
        private sealed class Candidate
        {
            internal string Account;
            internal string Name;
            internal float Distance = -1f;
        }

        /// <summary>
        /// Who the current filter offers, never the local account. Nearby players whose account is
        /// unknown are left out.
        /// </summary>
        private List<Candidate> Candidates()
        {
            // Each case fills and sorts this list. A case that finds no local player or no clan
            // breaks out early and returns it empty.
            List<Candidate> result = new List<Candidate>();
            string me = ClanClient.MyAccount;
            Player local = Player.m_localPlayer;

            switch (filter)
            {
                case Filter.Nearby:
                {
                    // Without a local player, the Nearby list is empty.
                    if (local == null)
                    {
                        break;
                    }
                    // Players farther than this configured world distance from the local player
                    // are skipped.
                    float range = ClansConfig.NearbyInviteRange.Value;
                    foreach (Player player in Player.GetAllPlayers())
                    {
                        // The local player is skipped by object identity here, not by account.
                        if (player == null || player == local)
                        {
                            continue;
                        }
                        float distance = Vector3.Distance(player.transform.position, local.transform.position);
                        if (distance > range)
                        {
                            continue;
                        }
                        string account = PlayerMap.AccountOf(player);
                        if (account == null)
                        {
                            continue;
                        }
                        // The measured distance is kept for sorting and for the info line.
                        result.Add(new Candidate { Account = account, Name = player.GetPlayerName(), Distance = distance });
                    }
                    // Nearest player first.
                    result.Sort(delegate (Candidate a, Candidate b) { return a.Distance.CompareTo(b.Distance); });
                    break;
                }
                case Filter.Clanmates:
                {
                    ClanDetailInfo clan = ClanClient.MyClan;
                    if (clan == null)
                    {
                        break;
                    }
                    foreach (MemberInfo member in clan.Members)
                    {
                        // Offline clanmates and the local account are skipped.
                        if (!member.Online || member.Account == me)
                        {
                            continue;
                        }
                        result.Add(new Candidate { Account = member.Account, Name = member.Name });
                    }
                    // Sorted alphabetically, ignoring case.
                    result.Sort(delegate (Candidate a, Candidate b)
                    {
                        return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                    });
                    break;
                }
                default:
                {
                    // Everyone is the whole roster apart from the local account, with no online or
                    // distance check.
                    foreach (RosterEntry entry in ClanClient.Roster.Values)
                    {
                        if (entry.Account == me)
                        {
                            continue;
                        }
                        result.Add(new Candidate { Account = entry.Account, Name = entry.Name });
                    }
                    // Sorted alphabetically, ignoring case, the same as Clanmates.
                    result.Sort(delegate (Candidate a, Candidate b)
                    {
                        return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
                    });
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Joins distance, clan name and party standing with " - ", leaving out each part that does
        /// not apply. The result is empty when none apply. A distance of 12.6 is rounded to 13.
        /// </summary>
        private static string Describe(Candidate candidate, RosterEntry roster)
        {
            List<string> bits = new List<string>();
            if (candidate.Distance >= 0f)
            {
                bits.Add(UiBind.Loc("$clans_party_distance", Mathf.RoundToInt(candidate.Distance)));
            }
            // With no roster entry, the clan lookup is made with id 0.
            ClanSummary clan = ClanClient.Clan(roster != null ? roster.ClanId : 0);
            if (clan != null)
            {
                bits.Add(clan.Name);
            }
            if (roster != null && roster.PartyId != 0)
            {
                // Tells apart a candidate already in the local player's party from one in someone
                // else's.
                bits.Add(UiBind.Loc(roster.PartyId == PartyClient.PartyId
                    ? "$clans_party_in_yours" : "$clans_party_in_other"));
            }
            return string.Join(" - ", bits);
        }

        /// <summary>
        /// A missing emblem transform is ignored. Otherwise the emblem is shown and styled only
        /// when the clan lookup returns a clan.
        /// </summary>
        private static void ShowEmblem(Transform emblem, long clanId)
        {
            if (emblem == null)
            {
                return;
            }
            ClanSummary clan = ClanClient.Clan(clanId);
            // No clan means no badge.
            emblem.gameObject.SetActive(clan != null);
            if (clan != null)
            {
                EmblemView.Apply(emblem, clan.Emblem);
            }
        }
    }
}
