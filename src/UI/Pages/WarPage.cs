/*
 * Shows every clan except the player's own, with its war state and the war actions the player may
 * take against it. Refresh runs on every Tick. It sorts the clans so active wars and declarations
 * waiting on the player come first, writes the summary and rules texts, then syncs the template
 * list with one filled row per clan. Fill gets each row's state through Between and Describe,
 * shows only the buttons that state allows, and wires each one to a WarActions call that reports
 * failures through ClansWindow. Declare shows either a plain confirmation or a kill-target prompt,
 * depending on whether a target range is configured.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clans.Client;
using Clans.Core;
using Clans.Net;
using Clans.Server.Model;
using Clans.Settings;
using UnityEngine;
namespace Clans.UI.Pages
{
    /// <summary>Peace and war: every other clan with its war state, and the actions on it.</summary>
    internal sealed class WarPage : ClanPage
    {
        /// <summary>
        /// Set in Bind and dereferenced in Refresh, so Bind has to run before the first Refresh or
        /// Tick.
        /// </summary>
        private TemplateList? list;

        internal override string Id => "war";
        internal override string Prefab => "Clans_Page_War";
        internal override bool AvailableNow() => ClanClient.InClan;

        protected override void Bind() => list = new TemplateList(UiBind.Find(T, "List"), "Item");

        /// <summary>
        /// The whole page is rebuilt on every tick, so counts, timers and button states follow the
        /// latest client data.
        /// </summary>
        internal override void Tick() => Refresh();

        internal override void Refresh()
        {
            var mine = ClanClient.Me.ClanId;
            // A ClanId of 0 means no clan; the page is then left as it was rather than cleared.
            if (mine == 0) return;
            var clans = ClanClient.Clans.Values.Where(c => c.Id != mine).ToList();
            // Wars and incoming declarations first, the handful the player still acts on.
            clans = clans.OrderBy(c => Order(Between(mine, c.Id), mine)).ThenByDescending(c => c.Level).ThenBy(c => c.Name).ToList();
            // Only active wars involving this clan count here, and only proposals aimed at it
            // (where it is ClanB) count as waiting.
            int wars = ClanClient.Wars.Count(w => w.State == WarState.Active && w.Involves(mine));
            int incoming = ClanClient.Wars.Count(w => w.State == WarState.Proposed && w.ClanB == mine);
            string summary = wars == 0 ? UiBind.Loc("$clans_war_summary_peace") : UiBind.Loc("$clans_war_summary", wars);
            if (incoming > 0) summary += " " + UiBind.Loc("$clans_war_summary_waiting", incoming);
            UiBind.SetText(T, "Summary", summary);
            // A maximum above 0 turns on kill targets. The duration is shown in days, so 72 hours
            // reads as 3.
            int max = ClansConfig.WarKillTargetMax.Value;
            UiBind.SetText(T, "Rules", max > 0
                ? UiBind.Loc("$clans_war_rules_targets", ClansConfig.WarDurationHours.Value / 24f, ClansConfig.WarKillTargetMin.Value, max)
                : UiBind.Loc("$clans_war_rules", ClansConfig.WarDurationHours.Value / 24f));
            UiBind.SetActive(T, "Empty", clans.Count == 0);
            // Members with the war right, and only while wars are enabled.
            var canManage = ClanClient.HasPermission(ClanPermission.ManageWar) && ClansConfig.EnableWars.Value;
            list!.Sync(clans.Count, (item, i) => Fill(item.transform, clans[i], Between(mine, clans[i].Id), mine, canManage));
        }

        /// <summary>The war between the two clans, if this client knows of one.</summary>
        private static WarSummary? Between(long a, long b) => ClanClient.Wars.FirstOrDefault(w => w.Involves(a) && w.Involves(b));

        /// <summary>Under war, then declarations waiting on an answer, then the rest.</summary>
        private static int Order(WarSummary? war, long mine) => war is null ? 3 : war.State == WarState.Active ? 0 : war.ClanB == mine ? 1 : 2;

        private void Fill(Transform item, ClanSummary clan, WarSummary? war, long mine, bool canManage)
        {
            EmblemView.Apply(UiBind.Find(item, "Emblem"), clan.Emblem);
            UiBind.SetText(item, "Texts/Name", clan.Name);
            UiBind.SetText(item, "Texts/Info", UiBind.Loc("$clans_join_info", clan.Level, clan.MemberCount, clan.LeaderName));
            UiBind.SetText(item, "Texts/State", Describe(war, mine));

            // Pending and outgoing split a proposal by side: ClanB received it and ClanA sent it.
            var atWar = war is not null && war.State == WarState.Active;
            var pending = war is not null && war.State == WarState.Proposed && war.ClanB == mine;
            var outgoing = war is not null && war.State == WarState.Proposed && war.ClanA == mine;
            // atWar guarantees that war is non-null here. A PeaceOfferedBy of 0 means no offer,
            // and any other id that isn't this clan means the other side asked.
            var peaceAsked = atWar && war!.PeaceOfferedBy != 0 && war.PeaceOfferedBy != mine;
            var peaceSent = atWar && war!.PeaceOfferedBy == mine;

            // Declare appears only when no war record of any state links the two clans.
            UiBind.SetActive(item, "Buttons/Declare", canManage && war is null);
            UiBind.SetActive(item, "Buttons/Accept", canManage && pending);
            UiBind.SetActive(item, "Buttons/Decline", canManage && pending);
            UiBind.SetActive(item, "Buttons/Cancel", canManage && outgoing);
            // Hidden while an offer is open in either direction, so a second offer isn't available
            // while one is pending.
            UiBind.SetActive(item, "Buttons/OfferPeace", canManage && atWar && !peaceAsked && !peaceSent);
            // Asked: say yes or refuse. Asked themselves: all there is to do is wait.
            UiBind.SetActive(item, "Buttons/AcceptPeace", canManage && peaceAsked);
            UiBind.SetActive(item, "Buttons/RejectPeace", canManage && peaceAsked);

            // Copied into locals so each handler keeps this fill's ids and name. warId is 0 when
            // there is no war, and the buttons that use it are hidden then.
            var id = clan.Id;
            var name = clan.Name;
            var warId = war?.Id ?? 0;
            UiBind.OnClick(item, "Buttons/Declare", () => Declare(id, name));
            // Accepting a war goes through a confirmation dialog, while declining, cancelling and
            // the peace actions act at once.
            UiBind.OnClick(item, "Buttons/Accept", () => ConfirmDialog.Ask(ClansWindow.Root!, "$clans_war_accept", UiBind.Loc("$clans_war_accept_body", name), () => WarActions.Respond(warId, true, ClansWindow.ReportFailure)));
            UiBind.OnClick(item, "Buttons/Decline", () => WarActions.Respond(warId, false, ClansWindow.ReportFailure));
            UiBind.OnClick(item, "Buttons/Cancel", () => WarActions.Cancel(warId, ClansWindow.ReportFailure));
            UiBind.OnClick(item, "Buttons/OfferPeace", () => WarActions.OfferPeace(warId, ClansWindow.ReportFailure));
            UiBind.OnClick(item, "Buttons/AcceptPeace", () => WarActions.RespondPeace(warId, true, ClansWindow.ReportFailure));
            UiBind.OnClick(item, "Buttons/RejectPeace", () => WarActions.RespondPeace(warId, false, ClansWindow.ReportFailure));
        }

        private static string Describe(WarSummary? war, long mine)
        {
            if (war is null) return UiBind.Loc("$clans_war_state_peace");
            if (war.State == WarState.Proposed)
                return UiBind.Loc(war.ClanB == mine ? "$clans_war_state_incoming" : "$clans_war_state_outgoing") + Target(war);
            var ours = war.KillsOf(mine);
            var theirs = war.KillsOf(war.Other(mine));
            var line = UiBind.Loc("$clans_war_state_active", ours, theirs) + Target(war);
            // Only a positive remaining span is shown, so a war past its end shows no time left.
            var left = war.EndsUtc - ClanClient.ServerNow;
            if (left > 0) line += " " + UiBind.Loc("$clans_war_state_left", UiFormat.Span(left));
            if (war.PeaceOfferedBy != 0) line += " " + UiBind.Loc(war.PeaceOfferedBy == mine ? "$clans_war_state_peace_sent" : "$clans_war_state_peace_received");
            return line;
        }

        /// <summary>The kill target, if the war has one.</summary>
        private static string Target(WarSummary war) => war.KillTarget > 0 ? " " + UiBind.Loc("$clans_war_state_target", war.KillTarget) : "";

        /// <summary>What a declaration needs depends on the configuration: without a target range
        /// it is a plain confirmation, with one it asks for how many kills.</summary>
        private static void Declare(long clanId, string name)
        {
            var min = ClansConfig.WarKillTargetMin.Value;
            var max = ClansConfig.WarKillTargetMax.Value;
            // A maximum of 0 or less means no target range, so the declaration is sent with a
            // target of 0.
            if (max <= 0)
            {
                ConfirmDialog.Ask(ClansWindow.Root!, "$clans_war_declare", UiBind.Loc("$clans_war_declare_body", name), () =>
                    WarActions.Declare(clanId, 0, ClansWindow.ReportFailure));
                return;
            }
            ConfirmDialog.Prompt(ClansWindow.Root!, "$clans_war_declare", UiBind.Loc("$clans_war_declare_target_body", name, min, max), "0", 5, true, text =>
            {
                // Text that isn't an integer leaves target at 0, and that is what gets sent; the
                // value is not checked against min and max here.
                int.TryParse(text, out var target);
                WarActions.Declare(clanId, target, result =>
                {
                    // On success, a status line names the target clan; failures go to the same
                    // reporter as the other actions.
                    if (result.Ok) ClansWindow.Status(UiBind.Loc("$clans_war_declared", name), false);
                    else ClansWindow.ReportFailure(result);
                });
            });
        }
    }
}
