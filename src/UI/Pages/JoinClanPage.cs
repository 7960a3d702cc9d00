/*
 * Lists the known clans whose names contain the search text, ignoring case, and lets the player
 * apply to or withdraw from each one. Each search edit calls Refresh. Refresh copies the player's
 * application ids into a set, then filters and orders the clans and syncs the template list. Fill
 * sets each row's emblem, texts, state note and buttons. Clans already applied to come first, then
 * recruiting clans, then higher levels, then names in order.
 */
using System.Linq;
using Clans.Client;
using Clans.Net;
using TMPro;
using UnityEngine;

namespace Clans.UI.Pages;

/// <summary>
/// Finding a clan to join by name and applying. Clans that are not recruiting are marked and their
/// Apply is disabled, mirroring what the server also refuses.
/// </summary>
internal sealed class JoinClanPage : ClanPage
{
    private TMP_InputField search = null!;
    private TemplateList list = null!;

    internal override string Id => "join";
    internal override string Prefab => "Clans_Page_Join";
    internal override string TabId => "noclan";
    internal override bool AvailableNow() => !ClanClient.InClan;

    protected override void Bind()
    {
        search = T.Get<TMP_InputField>("Search")!;
        if (search != null) search.onValueChanged.AddListener(_ => Refresh());
        T.OnClick("Back", () => ClansWindow.ShowPage("noclan"));
        list = new TemplateList(UiBind.Find(T, "List"), "Item");
    }

    internal override void Refresh()
    {
        string filter = search != null ? search.text.Trim() : "";
        // A set of the player's application ids, used by both the sort and each row's fill.
        System.Collections.Generic.HashSet<long> applied = new System.Collections.Generic.HashSet<long>(ClanClient.Me.Applications);

        // An empty filter keeps every clan.
        var clans = ClanClient.Clans.Values.Where(c => filter.Length == 0
                || c.Name.IndexOf(filter, System.StringComparison.OrdinalIgnoreCase) >= 0)
            .OrderByDescending(c => applied.Contains(c.Id))
            .ThenByDescending(c => c.Recruiting)
            .ThenByDescending(c => c.Level)
            .ThenBy(c => c.Name).ToList();

        // The Empty placeholder shows only when the filter matches no clan.
        UiBind.SetActive(T, "Empty", clans.Count == 0);
        list.Sync(clans.Count, (item, i) => Fill(item.transform, clans[i], applied.Contains(clans[i].Id)));
    }

    private void Fill(Transform item, ClanSummary clan, bool hasApplied)
    {
        EmblemView.Apply(UiBind.Find(item, "Emblem"), clan.Emblem);
        UiBind.SetText(item, "Texts/Name", clan.Name);
        UiBind.SetText(item, "Texts/Info", UiBind.Loc("$clans_join_info", clan.Level, clan.MemberCount, clan.LeaderName));
        UiBind.SetText(item, "Texts/Description", clan.Description);

        // An existing application takes precedence over the closed note, so a closed clan the
        // player has applied to is shown as applied.
        string note = hasApplied ? "$clans_join_applied" : clan.Recruiting ? "" : "$clans_join_closed";
        UiBind.SetText(item, "State", UiBind.Loc(note));
        // Apply needs a recruiting clan with no application and Withdraw needs an application, so
        // the two buttons are never shown together.
        UiBind.SetActive(item, "Apply", !hasApplied && clan.Recruiting);
        UiBind.SetActive(item, "Withdraw", hasApplied);

        // Copied into locals so the click handlers keep this row's clan id and name.
        long id = clan.Id;
        string clanName = clan.Name;
        // Apply first opens a prompt, and the text entered there is sent with the application.
        UiBind.OnClick(item, "Apply", () => ConfirmDialog.Prompt(ClansWindow.Root, "$clans_join_apply_title",
            UiBind.Loc("$clans_join_apply_body", clanName), "", 200, false, message =>
                ClientActions.Apply(id, message, delegate (NetResult result)
                {
                    if (result.Ok) ClansWindow.Status(UiBind.Loc("$clans_join_applied_to", clanName), false);
                    else ClansWindow.ReportFailure(result);
                })));
        // Only a failed withdrawal is reported; success shows no status line.
        UiBind.OnClick(item, "Withdraw", () => ClientActions.WithdrawApplication(id, ClansWindow.ReportFailure));
    }
}
