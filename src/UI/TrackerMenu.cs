using System.Collections.Generic;
using BepInEx.Configuration;
using Clans.Client;
using Clans.Net;
using Clans.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace Clans.UI;

/// <summary>The activity tracker's own button and menu on the inventory screen: a toggle per
/// activity the player's own clan has under way, with the button set in the compendium row.
/// The button is the repair button's clone, so it keeps the game's own styling. It lives for as
/// long as the inventory does.</summary>
internal sealed class TrackerMenu : MonoBehaviour
{
    /// <summary>
    /// The name the clone carries once it becomes the tracker button.
    /// </summary>
    private const string ButtonName = "Clans_TrackerButton";

    // The menu's right edge lands this far clear of the button.
    private const float GapLeftOfButton = 6f;

    private readonly List<ActivityInfo> underWay = new List<ActivityInfo>();
    private readonly Vector3[] corners = new Vector3[4];

    private GameObject button;
    private RectTransform buttonRect;
    private GameObject menu;
    private TemplateList items;

    /// <summary>Adds the button and its menu to the inventory screen's compendium row. Does
    /// nothing while the screen has no compendium or repair button, so the row is never
    /// guessed.</summary>
    internal static void Create(InventoryGui gui)
    {
        GameObject prefab = ClansAssets.Prefab("Clans_INV_TrackerMenu");
        Transform compendium = gui != null ? gui.m_info : null;
        // Texts is the button whose place the tracker button is stepped from.
        Transform texts = compendium != null ? compendium.Find("Texts") : null;
        // No prefab means nothing is built and nothing is logged.
        if (prefab == null)
        {
            return;
        }

        // The menu needs compendium.parent, and the button needs both Texts and the repair button.
        if (texts == null || gui.m_repairButton == null || compendium.parent == null)
        {
            Logger.LogWarning("The inventory screen has no compendium or repair button; the activity tracker button was not added.");
            return;
        }

        GameObject newButton = MakeButton(gui.m_repairButton.gameObject, compendium);
        RectTransform buttonRect = (RectTransform)newButton.transform;
        RectTransform textsRect = (RectTransform)texts;

        // One step left of the Texts button — the distance Skills sits from it, or a fixed
        // multiple of its width where there is no Skills button.
        Transform skills = compendium.Find("Skills");
        // The Skills button's offset from Texts is the step used. For example, with Texts at x 100
        // and Skills at x 160 the step is 60, and the tracker button goes to x 40.
        float step = skills != null ? ((RectTransform)skills).anchoredPosition.x - textsRect.anchoredPosition.x : textsRect.sizeDelta.x * 1.7f;
        buttonRect.anchorMin = textsRect.anchorMin;
        buttonRect.anchorMax = textsRect.anchorMax;
        buttonRect.pivot = new Vector2(0.5f, 0.5f);
        buttonRect.anchoredPosition = textsRect.anchoredPosition - new Vector2(step, 0f);

        GameObject menu = Instantiate(prefab, compendium.parent, false);
        menu.name = "Clans_TrackerMenu";
        ClansStyle.Apply(menu);
        menu.SetActive(false);

        // The menu's own behavior, on an owner under the compendium, whose life is the inventory's.
        GameObject host = new GameObject("Clans_TrackerMenuOwner", typeof(RectTransform));
        // Parented under the compendium, so it is destroyed with the inventory and its OnDestroy
        // removes the menu, which sits on a different parent.
        host.transform.SetParent(compendium, false);
        TrackerMenu owner = host.AddComponent<TrackerMenu>();
        owner.button = newButton;
        owner.buttonRect = buttonRect;
        owner.menu = menu;
        owner.items = new TemplateList(UiBind.Find(menu.transform, "List"), "Item");
        newButton.GetComponent<Button>().onClick.AddListener(owner.ToggleMenu);

        ActivityClient.Changed += owner.Refresh;
        ClanClient.AccountChanged += owner.Refresh;
        // The first refresh decides at once whether the button shows.
        owner.Refresh();
    }

    /// <summary>The repair button's clone, dressed as the tracker button: without the repair's
    /// gamepad hint, color animators, glow, label and click, and with the tracker's icon and
    /// tooltip.</summary>
    private static GameObject MakeButton(GameObject repair, Transform parent)
    {
        GameObject newButton = Instantiate(repair, parent, false);
        newButton.name = ButtonName;
        // The repair button may be hidden at the moment of cloning; Refresh sets the button's real
        // visibility afterwards.
        newButton.SetActive(true);

        UIGamePad gamepad = newButton.GetComponent<UIGamePad>();
        if (gamepad != null)
        {
            Destroy(gamepad);
        }

        Transform hint = newButton.transform.Find("gamepad_hint");
        if (hint != null)
        {
            Destroy(hint.gameObject);
        }

        // The repair's own color animators do not come along with the clone.
        foreach (MonoBehaviour behaviour in newButton.GetComponents<MonoBehaviour>())
        {
            string type = behaviour.GetType().Name;
            if (type == "ButtonImageColor" || type == "ButtonTextColor")
            {
                Destroy(behaviour);
            }
        }

        Transform glow = newButton.transform.Find("Glow");
        if (glow != null)
        {
            glow.gameObject.SetActive(false);
        }

        Transform labelTransform = newButton.transform.Find("Text");
        TMPro.TMP_Text label = labelTransform != null ? labelTransform.GetComponent<TMPro.TMP_Text>() : null;
        if (label != null)
        {
            label.text = "";
        }

        Button clone = newButton.GetComponent<Button>();
        // The clone keeps the repair button's click listeners, so these are replaced before the
        // tracker's own is added.
        UiBind.OnClick(clone, null);
        clone.interactable = true;

        Image image = UiBind.Get<Image>(newButton.transform, "Image");
        Sprite icon = ClansAssets.BundleSprite("clans_tracker");
        if (image != null && icon != null)
        {
            image.sprite = icon;
            image.color = Color.white;
        }

        UITooltip tooltip = newButton.GetComponent<UITooltip>();
        if (tooltip != null)
        {
            tooltip.m_text = "$clans_tracker_tooltip";
        }

        return newButton;
    }

    private void OnDestroy()
    {
        ActivityClient.Changed -= Refresh;
        ClanClient.AccountChanged -= Refresh;
        if (menu != null)
        {
            Destroy(menu);
        }
    }

    private void ToggleMenu()
    {
        if (menu.activeSelf)
        {
            menu.SetActive(false);
            return;
        }

        // The toggles are refreshed before opening, so they show the current track settings.
        Refresh();
        Place();
        menu.SetActive(true);
        // Last sibling, so the menu draws over the rest of the inventory.
        menu.transform.SetAsLastSibling();
    }

    /// <summary>Pivot at the top right, so its top right corner sits GapLeftOfButton clear of the
    /// button's top left corner — the button's own measured place, whenever the menu opens.</summary>
    private void Place()
    {
        RectTransform rect = (RectTransform)menu.transform;
        RectTransform parent = (RectTransform)rect.parent;
        buttonRect.GetWorldCorners(corners);
        Vector3 buttonTopLeft = parent.InverseTransformPoint(corners[1]);
        rect.pivot = new Vector2(1f, 1f);
        // Anchors at the parent's pivot, so localPosition and the corner converted into the
        // parent's space share one origin.
        rect.anchorMin = rect.anchorMax = parent.pivot;
        rect.localPosition = new Vector3(buttonTopLeft.x - GapLeftOfButton, buttonTopLeft.y, 0f);
    }

    private void LateUpdate()
    {
        // The menu closes when the inventory closes or the button hides.
        if (menu.activeSelf && (!InventoryGui.IsVisible() || !button.activeSelf))
        {
            menu.SetActive(false);
        }
    }

    /// <summary>Shows the button while the player's own clan has an activity under way and
    /// activities are enabled, and fills one toggle per activity.</summary>
    private void Refresh()
    {
        // Guards against events that arrive after the button or menu has been destroyed but before
        // OnDestroy removes the handlers.
        if (button == null || menu == null)
        {
            return;
        }

        ActivityTracker.MineUnderWay(underWay);

        bool wantButton = underWay.Count > 0 && ClansConfig.EnableActivities.Value;
        if (button.activeSelf != wantButton)
        {
            button.SetActive(wantButton);
        }

        if (!wantButton)
        {
            if (menu.activeSelf)
            {
                menu.SetActive(false);
            }

            return;
        }

        items.Sync(underWay.Count, (item, i) =>
        {
            ConfigEntry<bool> entry = ClansConfig.Tracked(underWay[i].Type);
            UiBind.SetText(item.transform, "Label", UiBind.Loc(global::Clans.Server.ActivityService.Name(underWay[i].Type)));

            Toggle toggle = UiBind.Get<Toggle>(item.transform, "Toggle");
            if (toggle == null)
            {
                return;
            }

            // Item templates are reused, so the old listener, which may belong to another activity
            // type, is removed first.
            toggle.onValueChanged.RemoveAllListeners();
            // Set without notifying, so drawing the current value does not write it back to the
            // config.
            toggle.SetIsOnWithoutNotify(entry.Value);
            toggle.onValueChanged.AddListener(on => entry.Value = on);
        });
    }
}
