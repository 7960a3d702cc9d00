using System.Linq;
using Clans.Client;

namespace Clans.UI.Pages;

/// <summary>
/// The tab for a character without a clan: the create and join tiles and a line naming the clans
/// with pending applications.
/// </summary>
internal sealed class NoClanPage : ClanPage
{
    internal override string Id => "noclan";
    internal override string Prefab => "Clans_Page_NoClan";
    internal override bool AvailableNow() => !ClanClient.InClan;

    protected override void Bind()
    {
        T.OnClick("Tile_Create", () => ClansWindow.ShowPage("create"));
        T.OnClick("Tile_Join", () => ClansWindow.ShowPage("join"));
    }

    internal override void Refresh()
    {
        var names = ClanClient.Me.Applications
            .Select(id => ClanClient.Clan(id)?.Name)
            .Where(name => !string.IsNullOrEmpty(name)).ToList<string?>();
        // No pending applications leaves the line blank.
        T.SetText("Pending", names.Count == 0 ? ""
            : UiBind.Loc("$clans_noclan_pending", string.Join(", ", names)));
    }
}
