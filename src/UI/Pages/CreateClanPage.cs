/*
 * Drives the clan-founding form for a character with no clan. Bind finds the form controls and
 * makes every name edit re-run Refresh. Refresh rewrites the fee line and enables Create only when
 * the trimmed name fits the configured length range, no request is pending and the carried coins
 * cover the fee. Create sets the busy flag before sending the request, and the reply callback
 * clears it, so clicks while a request is in flight do nothing. On success the form is cleared and
 * the clan detail is requested before the overview page is shown.
 */
using Clans.Client;
using Clans.Core;
using Clans.Net;
using Clans.Settings;
using TMPro;
using UnityEngine.UI;

namespace Clans.UI.Pages;

/// <summary>
/// Founding a clan: a name, an optional description, whether it recruits, and an emblem. The fee is
/// shown because the server takes it from the player's inventory on the create call.
/// </summary>
internal sealed class CreateClanPage : ClanPage
{
    private TMP_InputField nameField = null!;
    private TMP_InputField descriptionField = null!;
    private Toggle recruiting = null!;
    private Button create = null!;
    private EmblemEditor emblem = null!;
    /// <summary>
    /// True from sending the create request until its reply arrives; while set, Refresh keeps the
    /// Create button disabled.
    /// </summary>
    private bool busy;

    internal override string Id => "create";
    internal override string Prefab => "Clans_Page_Create";
    internal override string TabId => "noclan";
    internal override bool AvailableNow() => !ClanClient.InClan;

    protected override void Bind()
    {
        // The ! only silences the nullability warning; the null checks below still cover Get
        // returning null.
        nameField = T.Get<TMP_InputField>("Form/Name")!;
        descriptionField = T.Get<TMP_InputField>("Form/Description")!;
        recruiting = T.Get<Toggle>("Form/RecruitingRow/Recruiting")!;
        // A new clan takes members by default.
        if (recruiting != null) recruiting.isOn = true;

        if (descriptionField != null) descriptionField.characterLimit = 500;
        if (nameField != null) nameField.onValueChanged.AddListener(_ => Refresh());

        T.OnClick("Form/Buttons/Back", () => ClansWindow.ShowPage("noclan"));
        create = T.OnClick("Form/Buttons/Create", Create)!;

        emblem = EmblemEditor.Create(UiBind.Find(T, "EmblemHost"), ClansSettings.Emblems.Default, null, null);
    }

    internal override void OnShow()
    {
        // The name limit is read on each show rather than once in Bind, so a changed config value
        // applies the next time the page opens.
        if (nameField != null) nameField.characterLimit = ClansConfig.NameMaxLength.Value;
        emblem?.Refresh();
        Refresh();
    }

    internal override void Refresh()
    {
        int fee = ClansConfig.CreationFee.Value;
        int carried = ClientActions.CoinsCarried();
        // A fee of 0 or less shows the free text. With a fee of 100 and 40 coins carried, both
        // numbers are shown and Create stays disabled because 40 < 100.
        string feeText = fee <= 0 ? UiBind.Loc("$clans_create_free")
            : UiBind.Loc("$clans_create_fee", fee, carried);
        T.SetText("Form/Fee", feeText);

        string name = nameField != null ? nameField.text.Trim() : "";
        // Length is measured after trimming, so "  ab  " counts as 2 characters.
        bool nameOk = name.Length >= ClansConfig.NameMinLength.Value && name.Length <= ClansConfig.NameMaxLength.Value;
        UiBind.SetInteractable(create, !busy && nameOk && carried >= fee);
    }

    private void Create()
    {
        if (busy || nameField == null) return;
        busy = true;
        // Refreshing right after setting busy disables the button before the request goes out.
        Refresh();

        string name = nameField.text.Trim();
        ClientActions.CreateClan(name, descriptionField?.text ?? "",
            emblem?.Value ?? ClansSettings.Emblems.Default,
            recruiting == null || recruiting.isOn, delegate (NetResult result)
        {
            busy = false;
            if (result.Ok)
            {
                nameField.text = "";
                if (descriptionField != null) descriptionField.text = "";
                ClansWindow.Status(UiBind.Loc("$clans_create_done", name), false);
                // The overview is shown only if the client reports clan membership once the detail
                // reply arrives.
                ClientActions.RequestDetail(_ => { if (ClanClient.InClan) ClansWindow.ShowPage("overview"); });
            }
            else ClansWindow.ReportFailure(result);
            // Runs on both outcomes, so a failed attempt re-enables the button.
            Refresh();
        });
    }
}
