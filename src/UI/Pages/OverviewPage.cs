/*
 * Drives the clan overview page. Bind wires the prefab's controls to handlers, and Refresh
 * repaints everything from ClanClient.MyClan, showing or enabling controls according to the local
 * member's permissions. Most handlers re-read MyClan, do nothing when it is null, and pass
 * ClansWindow.ReportFailure so failed results surface in the window. Actions go out through
 * ClientActions, mostly behind ConfirmDialog prompts. Emblem editing instead opens a ModalHost
 * overlay that is tracked in emblemModal and torn down by CloseEmblemModal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clans.Client;
using Clans.Core;
using Clans.Net;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Clans.UI.Pages
{
    // ---- Overview --------------------------------------------------------------------------

    internal sealed class OverviewPage : ClanPage
    {
        private TemplateList log;
        private TemplateList ranks;
        private TemplateList applications;
        private Toggle recruiting;
        /// <summary>
        /// Root of the open emblem editor overlay, or null. At most one is kept, because EditEmblem
        /// closes any previous one first.
        /// </summary>
        private GameObject emblemModal;

        internal override string Id { get { return "overview"; } }
        internal override string Prefab { get { return "Clans_Page_Overview"; } }
        internal override bool AvailableNow() { return ClanClient.InClan; }

        protected override void Bind()
        {
            log = new TemplateList(UiBind.Find(T, "Middle/Log"), "Item");
            ranks = new TemplateList(UiBind.Find(T, "Right/Ranks"), "Item");
            applications = new TemplateList(UiBind.Find(T, "Right/Applications"), "Item");

            recruiting = UiBind.Get<Toggle>(T, "Left/RecruitingRow/Recruiting");
            // The toggle may be absent from the prefab, in which case both this listener and
            // Refresh skip it.
            if (recruiting != null) recruiting.onValueChanged.AddListener(SetRecruiting);

            UiBind.OnClick(T, "Left/EditEmblem", EditEmblem);
            UiBind.OnClick(T, "Left/StatusButtons/EditStatus", EditStatus);
            UiBind.OnClick(T, "Left/StatusButtons/PostInvite", () =>
            {
                ChatClient.PostInvite(ChatLinkKind.ClanInvite, ChatChannel.Global, result =>
                {
                    if (result.Ok) ClansWindow.Status(UiBind.Loc("$clans_chat_invite_posted"));
                    else ClansWindow.ReportFailure(result);
                });
            });

            UiBind.OnClick(T, "Left/TreasuryButtons/Donate", Donate);
            UiBind.OnClick(T, "Left/TreasuryButtons/Withdraw", Withdraw);
            UiBind.OnClick(T, "Left/MembershipButtons/Leave", Leave);
            UiBind.OnClick(T, "Left/MembershipButtons/Disband", Disband);
        }

        /// <summary>
        /// The emblem overlay is parented to ClansWindow.Root rather than to this page, so it is
        /// closed here to keep it from lingering after the page is hidden.
        /// </summary>
        internal override void OnHide() { CloseEmblemModal(); }

        internal override void Refresh()
        {
            ClanDetailInfo clan = ClanClient.MyClan;
            if (clan == null) return;
            // The rank at index 0 counts as founder. Only the founder sees Disband, and the ranks
            // list below shows that rank as having every permission.
            bool founder = clan.RankIndex(ClanClient.Me.RankId) == 0;

            EmblemView.Apply(UiBind.Find(T, "Left/EmblemRow/Emblem"), clan.Emblem);
            UiBind.SetText(T, "Left/Description", string.IsNullOrEmpty(clan.Description)
                ? UiBind.Loc("$clans_overview_no_description") : clan.Description);
            UiBind.SetText(T, "Left/Status", string.IsNullOrEmpty(clan.Status)
                ? UiBind.Loc("$clans_overview_no_status") : clan.Status);
            UiBind.SetText(T, "Left/Treasury", UiBind.Loc("$clans_overview_treasury", clan.Treasury));
            UiBind.SetActive(T, "Left/EditEmblem", ClanClient.HasPermission(ClanPermission.EditEmblem));
            // Posting an invite also needs the global chat channel to be available. The
            // StatusButtons row is hidden when neither of its two buttons would show.
            bool canInvite = ClanClient.HasPermission(ClanPermission.Invite) &&
                             ChatClient.Available(ChatChannel.Global);
            UiBind.SetActive(T, "Left/StatusButtons",
                ClanClient.HasPermission(ClanPermission.EditInfo) || canInvite);
            UiBind.SetActive(T, "Left/StatusButtons/EditStatus",
                ClanClient.HasPermission(ClanPermission.EditInfo));
            UiBind.SetActive(T, "Left/StatusButtons/PostInvite", canInvite);
            UiBind.SetActive(T, "Left/TreasuryButtons/Donate", ClanClient.HasPermission(ClanPermission.TreasuryDonate));
            UiBind.SetActive(T, "Left/TreasuryButtons/Withdraw", ClanClient.HasPermission(ClanPermission.TreasuryWithdraw));
            UiBind.SetActive(T, "Left/MembershipButtons/Disband", founder);
            if (recruiting != null)
            {
                // Setting the value without notify keeps Refresh from firing SetRecruiting, which
                // would send an EditInfo request that merely echoes the current value.
                recruiting.SetIsOnWithoutNotify(clan.Recruiting);
                recruiting.interactable = ClanClient.HasPermission(ClanPermission.EditInfo);
            }

            // AsEnumerable makes Reverse the LINQ version, which yields a new sequence instead of
            // reordering a List in place. The reversed copy is what the Sync callback indexes, so
            // item 0 shows the last stored entry.
            List<LogInfo> entries = clan.Log.AsEnumerable().Reverse().ToList();
            log.Sync(entries.Count, (item, i) =>
            {
                LogInfo l = entries[i];
                UiBind.SetText(item.transform, "Time", UiFormat.Ago(l.Utc));
                UiBind.SetText(item.transform, "Text",
                    new NetResult(true, l.Token, l.Args, null).Message());
            });

            ranks.Sync(clan.Ranks.Count, (item, i) =>
            {
                RankDef r = clan.Ranks[i];
                UiBind.SetText(item.transform, "Name", UiFormat.RankName(r));
                // A rank with no permissions joins to an empty string, which is then shown as the
                // nothing label. Index 0 skips the split entirely.
                string perms = i == 0
                    ? UiBind.Loc("$clans_perm_everything")
                    : string.Join(", ", ClanPermissions.Split(r.Permissions).Select(p => UiBind.Loc(ClanPermissions.Token(p))));
                UiBind.SetText(item.transform, "Perms", perms.Length == 0 ? UiBind.Loc("$clans_perm_nothing") : perms);
            });

            bool canResolve = ClanClient.HasPermission(ClanPermission.ManageApplications);
            UiBind.SetActive(T, "Right/Applications/None", clan.Applications.Count == 0);
            applications.Sync(clan.Applications.Count, (item, i) =>
            {
                ApplicationInfo a = clan.Applications[i];
                UiBind.SetText(item.transform, "Name", a.Name);
                UiBind.SetText(item.transform, "Message", a.Message);
                UiBind.SetActive(item.transform, "Accept", canResolve);
                UiBind.SetActive(item.transform, "Decline", canResolve);
                // Copying the account into a local ties each button to the application shown at
                // this refresh, rather than re-indexing the list when clicked.
                string account = a.Account;
                UiBind.OnClick(item.transform, "Accept", () => ClientActions.ResolveApplication(account, true, ClansWindow.ReportFailure));
                UiBind.OnClick(item.transform, "Decline", () => ClientActions.ResolveApplication(account, false, ClansWindow.ReportFailure));
            });
        }

        private void SetRecruiting(bool open)
        {
            ClanDetailInfo clan = ClanClient.MyClan;
            if (clan == null) return;
            // EditInfo takes status, description and recruiting together, so the current status
            // and description are resent unchanged alongside the new flag.
            ClientActions.EditInfo(clan.Status, clan.Description, open, ClansWindow.ReportFailure);
        }

        private void EditStatus()
        {
            ClanDetailInfo clan = ClanClient.MyClan;
            if (clan == null) return;
            ConfirmDialog.Prompt(ClansWindow.Root, "$clans_overview_edit_status", "$clans_overview_status_body",
                clan.Status, 200, false, text =>
                {
                    // The clan was captured when the prompt opened, so its description and
                    // recruiting values from that moment are resent with the new text. After
                    // success, fresh details are requested so the page can show the saved status.
                    ClientActions.EditInfo(text, clan.Description, clan.Recruiting, result =>
                    {
                        if (!result.Ok) { ClansWindow.ReportFailure(result); return; }
                        ClansWindow.Status(UiBind.Loc("$clans_overview_status_saved"));
                        ClientActions.RequestDetail();
                    });
                });
        }

        private void Donate()
        {
            ConfirmDialog.Prompt(ClansWindow.Root, "$clans_overview_donate",
                UiBind.Loc("$clans_overview_donate_body", ClientActions.CoinsCarried()), "", 7, true, text =>
                {
                    // Text that TryParseCoins rejects is dropped silently, with no request and no
                    // message.
                    if (UiFormat.TryParseCoins(text, out int amount))
                        ClientActions.Donate(amount, result =>
                        {
                            if (result.Ok) ClansWindow.Status(UiBind.Loc("$clans_overview_donated", amount));
                            else ClansWindow.ReportFailure(result);
                        });
                });
        }

        private void Withdraw()
        {
            ClanDetailInfo clan = ClanClient.MyClan;
            if (clan == null) return;
            ConfirmDialog.Prompt(ClansWindow.Root, "$clans_overview_withdraw",
                UiBind.Loc("$clans_overview_withdraw_body", clan.Treasury), "", 7, true, text =>
                {
                    // Unlike Donate, a successful withdrawal shows no status text; only failures
                    // are reported.
                    if (UiFormat.TryParseCoins(text, out int amount))
                        ClientActions.WithdrawTreasury(amount, ClansWindow.ReportFailure);
                });
        }

        private void Leave()
        {
            ClanDetailInfo clan = ClanClient.MyClan;
            if (clan == null) return;
            ConfirmDialog.Ask(ClansWindow.Root, "$clans_overview_leave",
                UiBind.Loc("$clans_overview_leave_body", clan.Name),
                () => ClientActions.Leave(ClansWindow.ReportFailure));
        }

        private void Disband()
        {
            ClanDetailInfo clan = ClanClient.MyClan;
            if (clan == null) return;
            ConfirmDialog.Prompt(ClansWindow.Root, "$clans_overview_disband",
                UiBind.Loc("$clans_overview_disband_body", clan.Name), "", 32, false,
                typed => ClientActions.Disband(typed, ClansWindow.ReportFailure));
        }

        private void EditEmblem()
        {
            ClanDetailInfo clan = ClanClient.MyClan;
            // Without a window root there is nothing to parent the overlay to.
            if (clan == null || ClansWindow.Root == null) return;
            // Closing first keeps a second click from orphaning an earlier overlay, since
            // emblemModal can hold only one.
            CloseEmblemModal();

            emblemModal = ModalHost.Create(ClansWindow.Root, new Vector2(540, 640), out Transform body);
            EmblemEditor.Create(body, clan.Emblem,
                emblem =>
                {
                    // Saving closes the overlay before the request goes out, so a failure is
                    // reported with the editor already gone. The last argument makes cancel simply
                    // close it.
                    CloseEmblemModal();
                    ClientActions.EditEmblem(emblem, ClansWindow.ReportFailure);
                }, CloseEmblemModal);
        }

        private void CloseEmblemModal()
        {
            if (emblemModal != null) UnityEngine.Object.Destroy(emblemModal);
            // Destroy takes effect later in the frame, so the field is cleared at once instead of
            // waiting for Unity's null check to report the object as gone.
            emblemModal = null;
        }
    }
}
