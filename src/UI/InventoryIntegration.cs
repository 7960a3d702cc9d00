using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Extensions;
using Jotunn.Managers;
using Clans.Client;
using Clans.Compat;
using Clans.Settings;

namespace Clans.UI
{
    /// <summary>
    /// Adds a Clan button to the vanilla inventory screen.  The button sits where the PvP toggle used to be,
    /// copied from the Trophies button.  The toggle itself is moved into the windows that happen to use it.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Awake")]
    internal static class InventoryHooks
    {
        private const string ButtonName = "Clans_Button";

        // Auga replaces the inventory screen, so the button is not added there and the hotkey is the way in.
        private static bool warnedAuga;

        private static void Postfix(InventoryGui __instance)
        {
            // With Auga present, the one-time log is the only thing done; no button or panels are
            // added.
            if (ModPresence.Is(ModPresence.Capability.Auga))
            {
                if (!warnedAuga)
                {
                    warnedAuga = true;
                    Logger.LogInfo("Auga replaces the inventory screen; open the Clans window with the 'Clans Window Hotkey' setting.");
                }
                return;
            }
            // Without the window prefab the button would open nothing, so nothing is added.
            if (ClansAssets.Prefab("Clans_UI_Window") == null) return;
            // Every addition shares one try, so a failure in any one of them skips the ones after
            // it.
            try { AddButton(__instance); InvitePanel.Create(__instance); StorageTabStrip.Create(__instance); TrackerMenu.Create(__instance); }
            catch (Exception e) { Logger.LogError($"Could not add the Clan button to the inventory: {e}"); }
        }

        private static void AddButton(InventoryGui gui)
        {
            Toggle pvp = gui.m_pvp;
            Transform trophies = gui.m_info != null ? UiBind.Find(gui.m_info, "Trophies") : null;
            if (pvp == null || trophies == null)
            {
                Logger.LogWarning("The inventory screen has no PvP toggle or Trophies button; the Clan button was not added.");
                return;
            }

            RectTransform slot = (RectTransform)pvp.transform;
            // Copied from the Trophies button, so it keeps the inventory's look, tooltip and
            // sounds.
            GameObject go = UnityEngine.Object.Instantiate(trophies.gameObject, trophies.parent, false);
            go.name = ButtonName;
            RectTransform rect = (RectTransform)go.transform;
            // The anchors, pivot, position and size of the PvP toggle are copied, so the button
            // lands exactly in its place.
            rect.anchorMin = slot.anchorMin;
            rect.anchorMax = slot.anchorMax;
            rect.pivot = slot.pivot;
            rect.anchoredPosition = slot.anchoredPosition;
            rect.sizeDelta = slot.sizeDelta;

            Transform icon = go.transform.Find("Image");
            Sprite sprite = ClansAssets.BundleSprite("clans_button");
            if (icon != null && sprite != null) icon.GetComponent<Image>().sprite = sprite;

            UITooltip tooltip = go.GetComponent<UITooltip>();
            if (tooltip != null) tooltip.m_text = "$clans_button_tooltip";
            // The button toggles the window, so a second click closes it.
            UiBind.OnClick(go.GetComponent<Button>(), ClansWindow.Toggle);

            // The toggle is only hidden, so it can be shown again inside the windows that use it.
            pvp.gameObject.SetActive(false);
        }

        /// <summary>Keeps the party HUD and the activity tracker in place and opens or closes the Clans window on its hotkey.</summary>
        internal static void Tick()
        {
            PartyHud.Ensure();
            ActivityTracker.Ensure();

            if (ClansConfig.ClansHotkey == null || Player.m_localPlayer == null) return;
            // The hotkey is ignored while typing in the Clans window, so typed letters never close
            // it.
            if (!ClansConfig.ClansHotkey.Value.IsDown() || ClansWindow.IsTyping) return;
            if (Console.IsVisible() || Menu.IsVisible() || Minimap.IsOpen()) return;
            if (Chat.instance != null && Chat.instance.HasFocus()) return;
            // Other text input blocks opening the window but not closing it.
            if (!ClansWindow.IsOpen && TextInput.IsVisible()) return;

            ClansWindow.Toggle();
        }
    }

    /// <summary>
    /// Shows the vanilla PvP toggle only inside the windows it applies to, by re-parenting it into a slot.
    /// </summary>
    internal static class PvpToggleMover
    {
        internal static void MoveInto(Transform slot)
        {
            Toggle pvp = InventoryGui.instance != null ? InventoryGui.instance.m_pvp : null;
            if (pvp == null || slot == null) return;

            RectTransform rect = (RectTransform)pvp.transform;
            // The false argument keeps local values, which are then reset so the toggle is centred
            // in the slot.
            rect.SetParent(slot, false);
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            pvp.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Three switches added to the large world map: whether this player is visible to the clan, whether pings
    /// go to the clan only, and whether bounties are shared.  They are copies of one of the map's own
    /// checkboxes, so they fit its look.
    /// </summary>
    internal static class MapToggles
    {
        private sealed class Switch
        {
            internal GameObject Panel;
            internal Toggle Toggle;
        }

        private static Switch visibleToClan;
        private static Switch pingClanOnly;
        private static Switch shareBounties;

        private static void Build(Minimap map)
        {
            visibleToClan = null;
            pingClanOnly = null;
            shareBounties = null;
            // The parent of the public-position toggle is used as the template, so a copy carries
            // the panel, the checkbox and its label together.
            RectTransform template = map.m_publicPosition != null ? map.m_publicPosition.transform.parent as RectTransform : null;
            if (template == null || template.parent == null) return;
            RectTransform shared = template.parent.Find("SharedPanel") as RectTransform;

            // The switches go below the map's own checkbox, or below the shared panel when that reaches further down.
            float bottom = Bottom(template);
            // The default spacing is the template's height plus a 9-unit gap.
            float slot = template.rect.height + 9f;
            // UI y grows upward: lower means a smaller y.
            if (shared != null && Bottom(shared) < bottom)
            {
                // When the shared panel reaches lower, the spacing is its gap to the checkbox, and
                // the switches start below it.
                slot = bottom - Bottom(shared);
                bottom = Bottom(shared);
            }
            visibleToClan = Copy(template, "Clans_VisibleToClan", bottom - slot, "$clans_map_visible_to_clan",
                (on) => ClansConfig.VisibleToClan.Value = on);
            pingClanOnly = Copy(template, "Clans_PingClanOnly", bottom - slot * 2f, "$clans_map_ping_clan_only",
                (on) => ClansConfig.PingClanOnly.Value = on);
            shareBounties = Copy(template, "Clans_ShareBounties", bottom - slot * 3f, "$clans_map_share_bounties",
                (on) => ClansConfig.ShareBounties.Value = on);
        }

        private static float Bottom(RectTransform rect) =>
            rect.anchoredPosition.y - rect.pivot.y * rect.rect.height;

        /// <summary>Makes a working copy of one of the map's own checkboxes at a chosen place; null when its toggle cannot be found.</summary>
        private static Switch Copy(RectTransform source, string name, float bottom, string label, Action<bool> changed)
        {
            GameObject copy = UnityEngine.Object.Instantiate(source.gameObject, source.parent, false);
            copy.name = name;
            RectTransform rect = (RectTransform)copy.transform;
            // The copy is placed so its bottom edge sits at the given y.
            rect.anchoredPosition = new Vector2(source.anchoredPosition.x, bottom + rect.pivot.y * rect.rect.height);

            foreach (UIGamePad pad in copy.GetComponentsInChildren<UIGamePad>(true))
            {
                // Gamepad hints are removed so the copies do not claim the original's gamepad
                // button.
                if (pad.m_hint != null) UnityEngine.Object.Destroy(pad.m_hint);
                UnityEngine.Object.Destroy(pad);
            }

            Toggle toggle = copy.GetComponentInChildren<Toggle>(true);
            if (toggle == null) { UnityEngine.Object.Destroy(copy); return null; }

            // The copy gets a fresh event, so only its own handler runs.
            toggle.onValueChanged = new Toggle.ToggleEvent();
            toggle.onValueChanged.AddListener((on) => changed(on));

            Transform labelObject = toggle.transform.Find("Label");
            string text = UiBind.Loc(label);
            TMPro.TMP_Text tmp = labelObject != null ? labelObject.GetComponent<TMPro.TMP_Text>() : null;
            Text classic = labelObject != null ? labelObject.GetComponent<Text>() : null;
            if (tmp != null) tmp.text = text;
            else if (classic != null) classic.text = text;

            // Starts hidden; Update shows it only when the feature is available.
            copy.SetActive(false);
            return new Switch { Panel = copy, Toggle = toggle };
        }

        /// <summary>Shows or hides one switch and, while shown, sets it from the config without notifying.</summary>
        private static void Sync(Switch control, bool shown, bool on)
        {
            if (control == null || control.Panel == null) return;
            if (control.Panel.activeSelf != shown) control.Panel.SetActive(shown);
            // Set without notifying, so syncing from config does not write it back through the
            // listener.
            if (shown && control.Toggle.isOn != on) control.Toggle.SetIsOnWithoutNotify(on);
        }

        [HarmonyPatch(typeof(Minimap), "Start")]
        private static class StartPatch
        {
            // A missing checkbox is cosmetic rather than something to break the map over, so a failure is
            // logged and the switches are left off rather than thrown at the game.
            private static void Postfix(Minimap __instance)
            {
                try { Build(__instance); }
                catch (Exception e) { Logger.LogWarning("The clan switches could not be added to the map: " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(Minimap), "Update")]
        private static class UpdatePatch
        {
            private static void Postfix(Minimap __instance)
            {
                // Only the large map shows the switches; outside it they are left as they are.
                if (__instance.m_mode != Minimap.MapMode.Large) return;
                Sync(visibleToClan, ClanMap.PositionsAvailable, ClansConfig.VisibleToClan.Value);
                Sync(pingClanOnly, ClanMap.PingsAvailable, ClansConfig.PingClanOnly.Value);
                Sync(shareBounties, BountyShare.Available, ClansConfig.ShareBounties.Value);
            }
        }
    }
}
