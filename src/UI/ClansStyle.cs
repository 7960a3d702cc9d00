/*
 * Restyles a built window hierarchy in place: Apply walks every text, image, button, toggle, input
 * field and scroll rect under a root, inactive ones included. Images are swapped first, because
 * the button, toggle and field steps then choose their styling from the sprite name their image
 * carries. Game sprites, lit materials, the button sound and the tooltip prefab are fetched lazily
 * and kept once found, so a miss is retried on the next call. Marker components and reuse of
 * existing components let Apply run again on the same root without adding duplicates or extra
 * scroll listeners.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Clans.UI
{
    /// <summary>
    /// Restyles a Clans window to the game's own look: the vanilla font on every label
    /// and field, outlines on tabs and body text, the vanilla button artwork with its highlight,
    /// press and disabled states driven by UGUI, the engine's button sound, a styled scrollbar,
    /// and "$" keys resolved the way every other panel in the game resolves them.
    /// </summary>
    internal static class ClansStyle
    {
        /// <summary>
        /// Swapped sprites whose name starts with this get the lit panel material.
        /// </summary>
        private const string PanelPrefix = "woodpanel";

        private static Material litPanel;
        private static Material litHud;
        private static GameObject buttonSfx;
        private static GameObject tooltipPrefab;

        /// <summary>
        /// Only images whose current sprite has one of these names are swapped for the game's
        /// sprite of the same name; all others are left untouched.
        /// </summary>
        private static readonly HashSet<string> vanillaSprites = new HashSet<string>
        {
            "woodpanel_trophys", "woodpanel_settings", "woodpanel_512x512", "woodpanel_password",
            "darken_blob", "button", "button_tab", "text_field", "checkbox", "checkbox_marker",
            "item_background", "panel_separator", "bar_monster_hp_20",
        };
        /// <summary>
        /// Given the lit HUD material; checked only when the name lacks the panel prefix.
        /// </summary>
        private static readonly HashSet<string> hudSprites = new HashSet<string>
        {
            "button", "button_tab", "panel_separator",
        };

        // The game's own colours: orange for selected tabs and titles, grey for inactive controls.
        internal static readonly Color TitleColor = new Color(1f, 0.718f, 0.36f, 1f);
        /// <summary>
        /// Label colour for disabled plain buttons; tabs use TitleColor instead.
        /// </summary>
        private static readonly Color DisabledLabel = new Color(0.616f, 0.616f, 0.616f, 1f);
        /// <summary>
        /// Wheel scroll distance given to each ScrollRect.
        /// </summary>
        private const float ScrollSensitivity = 800f;
        /// <summary>
        /// Fixed handle length as a fraction of the track, whatever the content height.
        /// </summary>
        private const float ScrollbarHandleSize = 0.4f;

        /// <summary>
        /// Holds only sprites that were found, so a missing name is asked of GUIManager again on
        /// every call.
        /// </summary>
        private static readonly Dictionary<string, Sprite> spriteCache = new Dictionary<string, Sprite>();

        internal static void Apply(GameObject root)
        {
            if (root == null) return;

            // Each label is restyled in its own try, so one failure is logged and the rest still
            // get their fonts; only text beginning with "$" goes to Localize.
            foreach (var text in root.GetComponentsInChildren<TMP_Text>(true))
            {
                try
                {
                    VanillaFonts.Apply(text, RoleOf(text));
                    if (text.text != null && text.text.StartsWith("$")) text.text = Localize(text.text);
                }
                catch (Exception ex) { Logger.LogDebug($"Clans could not restyle '{text.name}': {ex.Message}"); }
            }

            // Must run before the button, toggle and field passes, which decide what to do from
            // the sprite name of their target image.
            foreach (var image in root.GetComponentsInChildren<Image>(true))
                SwapSprite(image);

            foreach (var button in root.GetComponentsInChildren<Button>(true))
                StyleButton(button);

            foreach (var toggle in root.GetComponentsInChildren<Toggle>(true))
                StyleToggle(toggle);

            foreach (var field in root.GetComponentsInChildren<TMP_InputField>(true))
                StyleField(field);

            foreach (var scroll in root.GetComponentsInChildren<ScrollRect>(true))
                FixScroll(scroll);
        }

        /// <summary>Resolves a game localization key the way every vanilla panel does, "$" included.</summary>
        internal static string Localize(string text)
        {
            // Null becomes an empty string, an empty string is returned as is, and without a
            // Localization instance the text comes back unchanged.
            return string.IsNullOrEmpty(text) || Localization.instance == null
                ? text ?? "" : Localization.instance.Localize(text);
        }

        private static VanillaFonts.Role RoleOf(TMP_Text text)
        {
            // Checked first, so text inside an input field gets the plain serif font even when it
            // is named like a header or is bold.
            if (text.GetComponentInParent<TMP_InputField>(true) != null)
                return VanillaFonts.Role.AveriaSerifLibre;
            string name = text.name;
            // A label named "MembersHeader" gets the outlined bold Norse font; any other bold
            // label gets the outlined serif, the rest the outlined sans.
            if (name == "Title" || name == "ClanName" || name.EndsWith("Header"))
                return VanillaFonts.Role.NorseBoldOutline;
            return (text.fontStyle & FontStyles.Bold) != 0
                ? VanillaFonts.Role.AveriaSerifLibreOutline
                : VanillaFonts.Role.AveriaSansLibreOutline;
        }

        private static void SwapSprite(Image image)
        {
            if (image.sprite == null || !vanillaSprites.Contains(image.sprite.name)) return;
            var vanilla = VanillaSprite(image.sprite.name);
            if (vanilla == null) return;
            image.sprite = vanilla;
            // Woodpanel sprites get the lit panel material and the three HUD sprites the lit HUD
            // one; any other sprite, or a material that cannot be found, leaves the image's
            // material as it was.
            var lit = vanilla.name.StartsWith(PanelPrefix, StringComparison.Ordinal) ? LitPanel() : hudSprites.Contains(vanilla.name) ? LitHud() : null;
            if (lit != null) image.material = lit;
        }

        private static Sprite VanillaSprite(string name)
        {
            // The null check also catches a cached sprite Unity has since destroyed, which is then
            // fetched again.
            if (spriteCache.TryGetValue(name, out var cached) && cached != null) return cached;
            var sprite = GUIManager.Instance != null ? GUIManager.Instance.GetSprite(name) : null;
            if (sprite != null) spriteCache[name] = sprite;
            return sprite;
        }

        private static void StyleButton(Button button)
        {
            var image = button.targetGraphic as Image;
            // A button without a target image or sprite gets an empty kind, so it only receives
            // the sound.
            string kind = image != null && image.sprite != null ? image.sprite.name : "";
            if (kind == "button")
            {
                // Plain buttons swap to highlight, pressed and disabled artwork with a light grey
                // tint per state and half-transparent grey when disabled.
                SpriteSwap(button, "button_highlight", "button_pressed", "button_highlight", "button_disabled",
                    Colors(Color.white, Grey(0.961f), Grey(0.784f), new Color(0.784f, 0.784f, 0.784f, 0.5f)));
                LabelColors(button, DisabledLabel);
            }
            else if (kind == "button_tab")
            {
                // Tabs show the hover artwork when highlighted or selected and the selected
                // artwork when pressed or disabled, tinted darker than plain buttons.
                SpriteSwap(button, "button_tab_hover", "button_tab_selected", "button_tab_hover", "button_tab_selected",
                    Colors(Color.white, Grey(0.824f), Grey(0.537f), new Color(0.565f, 0.565f, 0.565f, 0.5f)));
                LabelColors(button, TitleColor);
            }

            // Skipped when a ButtonSfx exists, so a second Apply adds none; if the sound prefab is
            // not found, nothing is added.
            if (button.GetComponent<ButtonSfx>() == null)
            {
                var sfx = ButtonSound();
                if (sfx != null) button.gameObject.AddComponent<ButtonSfx>().m_sfxPrefab = sfx;
            }
        }

        private static void SpriteSwap(Selectable selectable, string highlighted, string pressed,
            string selected, string disabled, ColorBlock colors)
        {
            var sprite = VanillaSprite(highlighted);
            // Without the highlighted sprite the selectable keeps its transition and colours; the
            // other states may still end up null if their sprites are missing.
            if (sprite == null) return;
            selectable.transition = Selectable.Transition.SpriteSwap;
            selectable.spriteState = new SpriteState
            {
                highlightedSprite = sprite,
                pressedSprite = VanillaSprite(pressed),
                selectedSprite = VanillaSprite(selected),
                disabledSprite = VanillaSprite(disabled),
            };
            selectable.colors = colors;
        }

        private static ColorBlock Colors(Color normal, Color highlighted, Color pressed, Color disabled)
        {
            // Selected reuses the highlighted colour, so a selected control looks like a hovered
            // one.
            return new ColorBlock
            {
                normalColor = normal,
                highlightedColor = highlighted,
                pressedColor = pressed,
                selectedColor = highlighted,
                disabledColor = disabled,
                colorMultiplier = 1f,
                fadeDuration = 0.1f,
            };
        }

        private static Color Grey(float value) { return new Color(value, value, value, 1f); }

        private static void LabelColors(Button button, Color disabled)
        {
            // Only buttons with a text label, inactive ones counted, get a ButtonTextColor; an
            // existing one is reused and just given the new disabled colour.
            if (button.GetComponentInChildren<TMP_Text>(true) == null) return;
            var labels = button.GetComponent<ButtonTextColor>();
            if (labels == null) labels = button.gameObject.AddComponent<ButtonTextColor>();
            labels.m_disabledColor = disabled;
        }

        private static void StyleToggle(Toggle toggle)
        {
            var image = toggle.targetGraphic as Image;
            if (image == null || image.sprite == null || image.sprite.name != "checkbox") return;
            // Checkboxes tint their existing sprite instead of swapping it, resting at a darker
            // grey that brightens on hover.
            toggle.transition = Selectable.Transition.ColorTint;
            toggle.colors = Colors(Grey(0.714f), Grey(0.961f), Grey(0.784f), new Color(0.784f, 0.784f, 0.784f, 0.5f));
        }

        private static void StyleField(TMP_InputField field)
        {
            var background = field.targetGraphic as Image;
            if (background == null || background.sprite == null || background.sprite.name != "text_field") return;
            // The highlight sprite covers highlighted, pressed and selected, and every tint but
            // the half-transparent disabled one stays white, so only the artwork changes.
            SpriteSwap(field, "text_field_highlight", "text_field_highlight", "text_field_highlight", "text_field_disabled",
                Colors(Color.white, Color.white, Color.white, new Color(0.784f, 0.784f, 0.784f, 0.5f)));
        }

        private static void FixScroll(ScrollRect scroll)
        {
            // Without this marker, each Apply would add another value-change listener to the same
            // scroll rect.
            if (scroll.GetComponent<ScrollFixed>() != null) return;
            scroll.gameObject.AddComponent<ScrollFixed>();
            scroll.scrollSensitivity = ScrollSensitivity;
            var scrollbar = scroll.verticalScrollbar;
            if (scrollbar == null) return;
            scrollbar.size = ScrollbarHandleSize;
            // The ScrollRect recomputes the scrollbar size from its content as it updates, so the
            // handle is set back to the fixed size after each value change.
            scroll.onValueChanged.AddListener(_ => scrollbar.size = ScrollbarHandleSize);
        }

        /// <summary>Marks a scroll rectangle that has already been fixed.</summary>
        private sealed class ScrollFixed : MonoBehaviour { }

        private static Material LitPanel()
        {
            // A failed or throwing lookup leaves the field null, so the next call tries again.
            if (litPanel == null)
            {
                try { litPanel = PrefabManager.Cache.GetPrefab<Material>("litpanel"); }
                catch (Exception) { }
            }
            return litPanel;
        }

        private static Material LitHud()
        {
            if (litHud == null)
            {
                try { litHud = PrefabManager.Cache.GetPrefab<Material>("lithud"); }
                catch (Exception) { }
            }
            return litHud;
        }

        private static GameObject ButtonSound()
        {
            if (buttonSfx == null)
            {
                try { buttonSfx = PrefabManager.Cache.GetPrefab<GameObject>("sfx_gui_button"); }
                catch (Exception) { }
            }
            return buttonSfx;
        }

        /// <summary>Gives a target the game's own hover tooltip panel and text.</summary>
        internal static void Tooltip(GameObject target, string text)
        {
            if (target == null) return;
            // The tooltip prefab is taken from the UITooltip on the inventory's PvP control the
            // first time that exists; before then the call does nothing and a later call tries
            // again.
            if (tooltipPrefab == null && InventoryGui.instance != null && InventoryGui.instance.m_pvp != null)
            {
                var existing = InventoryGui.instance.m_pvp.GetComponent<UITooltip>();
                if (existing != null) tooltipPrefab = existing.m_tooltipPrefab;
            }
            if (tooltipPrefab == null) return;
            // An existing UITooltip is reused, so calling again only replaces its text; a null
            // text becomes empty.
            var tooltip = target.GetComponent<UITooltip>();
            if (tooltip == null) tooltip = target.AddComponent<UITooltip>();
            tooltip.m_tooltipPrefab = tooltipPrefab;
            tooltip.m_text = text ?? "";
        }
    }
}
