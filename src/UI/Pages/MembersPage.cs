/*
 * Shows the clan's members ordered by rank, then online first, then name, with promote, demote,
 * kick and transfer buttons on each row, and hosts a rank editor in the same panel. OpenEditor
 * clones the clan's ranks into staged, shows their names localized and keeps the raw names by id.
 * Add, Move, Remove and the name and toggle listeners change only that staged list, and FillEditor
 * redraws it. SaveRanks sends a clone that puts back untouched raw names, and the reply is applied
 * only if staged is still the same list. Position 0 is the leader and the last position is the
 * entry rank, and the editor keeps both in place.
 */
using System.Collections.Generic;
using System.Linq;
using Clans.Client;
using Clans.Core;
using Clans.Net;
using Clans.Settings;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Clans.UI.Pages;

/// <summary>
/// The member list and the rank editor. The editor is a second mode of the same panel: it stages a
/// copy of the headquarters' ranks, which is only sent when saved. Server rank ids are kept with the
/// staged copy and new uncommitted ranks carry 0.
/// </summary>
internal sealed class MembersPage : ClanPage
{
    private static readonly Color OnlineColor = new Color(0.40f, 0.85f, 0.35f);
    private static readonly Color OfflineColor = new Color(0.35f, 0.33f, 0.30f);

    private TemplateList members = null!;
    private Transform editor = null!;
    private TemplateList editorRanks = null!;
    /// <summary>
    /// Raw rank names by server id, captured when the editor opens; SaveRanks compares the staged
    /// names against their localized forms.
    /// </summary>
    private readonly Dictionary<int, string> originalNames = new Dictionary<int, string>();
    /// <summary>
    /// One permission list per rank row object, reused across redraws so each row's flag toggles
    /// are built only once.
    /// </summary>
    private readonly Dictionary<GameObject, TemplateList> flagLists = new Dictionary<GameObject, TemplateList>();
    /// <summary>
    /// Null whenever the editor is closed; Add, Move, Remove and FillEditor act only on this copy.
    /// </summary>
    private List<RankDef>? staged;
    /// <summary>
    /// Set from SaveRanks until the reply arrives or the editor closes; while it is set, Refresh
    /// skips redrawing the editor.
    /// </summary>
    private bool saving;

    internal override string Id => "members";
    internal override string Prefab => "Clans_Page_Members";
    internal override bool AvailableNow() => ClanClient.InClan;

    protected override void Bind()
    {
        members = new TemplateList(UiBind.Find(T, "List"), "Item");
        editor = UiBind.Find(T, "RankEditor");
        editorRanks = new TemplateList(UiBind.Find(editor, "Ranks"), "Item");

        T.OnClick("EditRanks", OpenEditor);
        editor.OnClick("Buttons/Add", AddRank);
        editor.OnClick("Buttons/Cancel", CloseEditor);
        editor.OnClick("Buttons/Save", SaveRanks);
    }

    internal override void OnHide() => CloseEditor();

    internal override void Refresh()
    {
        ClanDetailInfo? clan = ClanClient.MyClan;
        if (clan == null) return;

        // The member limit comes from the settings for the clan's current level.
        int limit = ClansSettings.Levels.Get(clan.Level).MaxMembers;
        T.SetText("Count", UiBind.Loc("$clans_members_count", clan.Members.Count, limit));
        T.SetActive("EditRanks", ClanClient.HasPermission(ClanPermission.EditRanks));

        // Index 0 is the leader, and a lower index means a higher rank. A negative value gives
        // this player no rank actions, because the checks below require myIndex >= 0.
        int myIndex = clan.RankIndex(ClanClient.Me.RankId);
        List<MemberInfo> sorted = clan.Members.OrderBy(m => clan.RankIndex(m.RankId))
                                              .ThenByDescending(m => m.Online)
                                              .ThenBy(m => m.Name).ToList();
        members.Sync(sorted.Count, (item, i) => FillMember(item.transform, clan, sorted[i], myIndex));

        if (editor != null && editor.gameObject.activeSelf && !saving) FillEditor();
    }

    private void FillMember(Transform item, ClanDetailInfo clan, MemberInfo member, int myIndex)
    {
        int index = clan.RankIndex(member.RankId);
        bool self = member.Account == ClanClient.MyAccount;

        Image? dot = UiBind.Get<Image>(item, "Online");
        if (dot != null) dot.color = member.Online ? OnlineColor : OfflineColor;
        UiBind.SetText(item, "Name", member.Name);
        UiBind.SetText(item, "Rank", UiFormat.RankName(clan.Rank(member.RankId)));
        UiBind.SetText(item, "LastSeen",
            member.Online ? UiBind.Loc("$clans_members_online") : UiFormat.Ago(member.LastSeenUtc));

        // The server is authoritative; these only decide what the player is shown. Rank moves are
        // limited to ranks the caller outranks.
        bool below = !self && myIndex >= 0 && myIndex < index;
        // The target rank must still be below the caller and must not be the leader. A caller at 1
        // can promote a member at 3 to 2, but not a member at 2, because target 1 is not below 1.
        bool promote = below && ClanClient.HasPermission(ClanPermission.Promote) && index - 1 > myIndex && index - 1 > 0;
        // A demotion needs a rank below the member's rank; with 4 ranks, a member at index 3 has
        // none.
        bool demote = below && ClanClient.HasPermission(ClanPermission.Demote) && index + 1 < clan.Ranks.Count;
        bool kick = below && ClanClient.HasPermission(ClanPermission.Kick);
        // Only the leader (index 0) sees the transfer button, and never on their own row.
        bool transfer = !self && myIndex == 0;
        UiBind.SetActive(item, "Actions/Promote", promote);
        UiBind.SetActive(item, "Actions/Demote", demote);
        UiBind.SetActive(item, "Actions/Kick", kick);
        UiBind.SetActive(item, "Actions/Transfer", transfer);

        // Copied into locals so the click handlers keep this member's values.
        string account = member.Account;
        string name = member.Name;
        if (promote) UiBind.OnClick(item, "Actions/Promote",
            () => ClientActions.SetRank(account, clan.Ranks[index - 1].Id, ClansWindow.ReportFailure));
        if (demote) UiBind.OnClick(item, "Actions/Demote",
            () => ClientActions.SetRank(account, clan.Ranks[index + 1].Id, ClansWindow.ReportFailure));
        if (kick) UiBind.OnClick(item, "Actions/Kick", () =>
            ConfirmDialog.Ask(ClansWindow.Root, "$clans_members_kick",
                UiBind.Loc("$clans_members_kick_body", name),
                () => ClientActions.Kick(account, ClansWindow.ReportFailure)));
        if (transfer) UiBind.OnClick(item, "Actions/Transfer", () =>
            ConfirmDialog.Ask(ClansWindow.Root, "$clans_members_transfer",
                UiBind.Loc("$clans_members_transfer_body", name),
                () => ClientActions.TransferLeader(account, ClansWindow.ReportFailure)));
    }

    private void OpenEditor()
    {
        ClanDetailInfo? clan = ClanClient.MyClan;
        if (clan == null || editor == null) return;

        // Clones, so the clan's own ranks are untouched until a save succeeds.
        staged = clan.Ranks.Select(r => r.Clone()).ToList();
        originalNames.Clear();
        foreach (RankDef rank in staged)
        {
            originalNames[rank.Id] = rank.Name;
            rank.Name = UiBind.Loc(rank.Name);
        }
        editor.gameObject.SetActive(true);
        FillEditor();
    }

    private void CloseEditor()
    {
        if (editor != null) editor.gameObject.SetActive(false);
        staged = null;
        saving = false;
    }

    private void AddRank()
    {
        if (staged == null) return;
        var settings = ClansSettings.Ranks;
        if (staged.Count >= settings.MaxRanks)
        {
            ClansWindow.Status(UiBind.Loc("$clans_err_rank_count", settings.MaxRanks), true);
            return;
        }
        RankDef entry = staged[staged.Count - 1];
        // A new rank gets id 0, copies the entry rank's permissions and is placed just above the
        // entry rank. For example, [Leader, Officer, Member] becomes [Leader, Officer, New,
        // Member].
        staged.Insert(staged.Count - 1, new RankDef { Id = 0, Name = UiBind.Loc("$clans_ranks_new"), Permissions = entry.Permissions });
        FillEditor();
    }

    private void Move(int index, int step)
    {
        int target = index + step;
        // The leader and the entry rank (last) stay put, and nobody moves onto either of them.
        if (index <= 0 || index >= staged!.Count - 1 || target <= 0 || target >= staged!.Count - 1) return;
        // A move from index 1 with step +1, when there are four ranks, is rejected because the
        // target 2 is the entry rank.
        RankDef rank = staged![index];
        staged!.RemoveAt(index);
        staged!.Insert(target, rank);
        FillEditor();
    }

    private void Remove(int index)
    {
        // The leader and the entry rank cannot be removed.
        if (index <= 0 || index >= staged!.Count - 1) return;
        staged!.RemoveAt(index);
        FillEditor();
    }

    private void FillEditor()
    {
        if (staged == null) return;
        // Splits the combined flag set into single permissions, one toggle each.
        ClanPermission[] all = ClanPermissions.Split(ClanPermissions.All).ToArray();

        editorRanks.Sync(staged.Count, (item, i) =>
        {
            RankDef rank = staged[i];
            bool leader = i == 0;
            bool entry = i == staged.Count - 1;

            Transform head = UiBind.Find(item.transform, "Head");
            TMP_InputField? name = UiBind.Get<TMP_InputField>(head, "Name");
            if (name != null)
            {
                // Rows are reused across syncs, so the old listener is removed first; setting the
                // text without notify keeps the redraw from writing back into the rank.
                name.onValueChanged.RemoveAllListeners();
                name.SetTextWithoutNotify(rank.Name);
                name.onValueChanged.AddListener(text => rank.Name = text);
            }
            UiBind.SetText(head, "Note", leader ? UiBind.Loc("$clans_ranks_leader_note")
                : entry ? UiBind.Loc("$clans_ranks_entry_note") : "");

            bool movable = !leader && !entry;
            // Copied so each button's handler keeps its own row index.
            int index = i;
            // Up is hidden at index 1, where only the leader is above, and Down is hidden at Count
            // - 2, where only the entry rank is below.
            UiBind.SetActive(head, "Up", movable && index > 1);
            UiBind.SetActive(head, "Down", movable && index < staged.Count - 2);
            UiBind.SetActive(head, "Remove", movable);
            UiBind.OnClick(head, "Up", () => Move(index, -1));
            UiBind.OnClick(head, "Down", () => Move(index, 1));
            UiBind.OnClick(head, "Remove", () => Remove(index));

            // The same object keeps the same toggles across refreshes, so no input listener repeats.
            if (!flagLists.TryGetValue(item, out TemplateList? flags))
            {
                flags = new TemplateList(UiBind.Find(item.transform, "Perms"), "Flag");
                flagLists[item] = flags;
            }
            flags.Sync(all.Length, (flag, f) =>
            {
                ClanPermission permission = all[f];
                UiBind.SetText(flag.transform, "Label", UiBind.Loc(ClanPermissions.Token(permission)));
                Toggle? toggle = UiBind.Get<Toggle>(flag.transform, "Toggle");
                if (toggle == null) return;
                // Cleared for the same reuse reason as the name field, before the state is set
                // without notify.
                toggle.onValueChanged.RemoveAllListeners();
                // The leader always carries every permission, so those toggles stay locked on.
                toggle.SetIsOnWithoutNotify(leader || ClanPermissions.Has(rank.Permissions, permission));
                toggle.interactable = !leader;
                toggle.onValueChanged.AddListener(on =>
                {
                    // Sets or clears this permission bit on the staged rank.
                    if (on) rank.Permissions |= permission;
                    else rank.Permissions &= ~permission;
                });
            });
        });
    }

    private void SaveRanks()
    {
        if (staged == null || saving) return;
        saving = true;

        // Cloned, so restoring raw names does not change the names shown in the open editor.
        List<RankDef> result = staged.Select(r => r.Clone()).ToList();
        // Untouched built-in ranks go back as a translation key, so one switching language keeps
        // getting their own name and a renamed rank does not keep the default.
        foreach (RankDef rank in result)
        {
            // A rank whose shown name still equals the localized form of its raw name gets the raw
            // name back, and a renamed rank keeps its new text. New ranks have id 0 and are
            // skipped.
            if (rank.Id > 0 && originalNames.TryGetValue(rank.Id, out string? original)
                && rank.Name == UiBind.Loc(original))
                rank.Name = original;
        }

        // Captured so the reply can tell whether this editor session is still open.
        List<RankDef>? session = staged;
        ClientActions.EditRanks(result, delegate (NetResult r)
        {
            // A reply to an editor session closed since then leaves the current one alone.
            if (staged != session) return;
            saving = false;
            if (r.Ok)
            {
                // The editor closes only on success; on failure it stays open with the staged
                // edits intact.
                CloseEditor();
                ClansWindow.Status(UiBind.Loc("$clans_ranks_saved"), false);
            }
            else ClansWindow.ReportFailure(r);
        });
    }
}
