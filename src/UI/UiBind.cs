using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Clans.UI
{
    // Small helpers that point the window code at the elements of the page prefabs. A missing
    // piece is reported once and skipped rather than thrown, so the rest of the window still works.
    internal static class UiBind
    {
        /// <summary>
        /// Keyed by root name plus path, so each missing part is logged once per session, and two
        /// roots with the same name share one warning.
        /// </summary>
        private static readonly HashSet<string> warned = new HashSet<string>();

        // Paths such as "BottomBar/ButtonCreate"; when the exact path is missing, the last name is
        // searched anywhere below root.
        internal static Transform Find(Transform root, string path)
        {
            if (root == null || string.IsNullOrEmpty(path)) return null;
            Transform found = root.Find(path);
            if (found != null) return found;

            // With no slash, LastIndexOf gives -1 and the whole path is the leaf, so "Summary"
            // searches for "Summary" and "BottomBar/ButtonCreate" searches for "ButtonCreate".
            string leaf = path.Substring(path.LastIndexOf('/') + 1);
            found = FindDeep(root, leaf);
            // The warning fires only when the deep search also fails; a fallback hit stays silent.
            if (found == null && warned.Add(root.name + "/" + path))
                Jotunn.Logger.LogWarning("Clans UI: '" + root.name + "' has no '" + path + "'; that part of the window is skipped.");
            return found;
        }

        /// <summary>
        /// Depth first: a match anywhere under an earlier sibling wins over a shallower match under
        /// a later one. Inactive children are searched too.
        /// </summary>
        private static Transform FindDeep(Transform root, string name)
        {
            for (int i = 0; i < root.childCount; i++)
            {
                Transform child = root.GetChild(i);
                if (child.name == name) return child;
                Transform inside = FindDeep(child, name);
                if (inside != null) return inside;
            }
            return null;
        }

        internal static T Get<T>(this Transform root, string path) where T : Component
        {
            Transform found = Find(root, path);
            return found != null ? found.GetComponent<T>() : null;
        }

        internal static void SetText(this Transform root, string path, string text)
        {
            TMP_Text label = Get<TMP_Text>(root, path);
            if (label != null) label.text = text ?? "";
        }

        // The label is the first TMP_Text below the button, inactive ones included.
        internal static void SetButtonText(Button button, string text)
        {
            if (button == null) return;
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null) label.text = text ?? "";
        }

        internal static Button OnClick(this Transform root, string path, UnityAction action)
        {
            Button button = Get<Button>(root, path);
            OnClick(button, action);
            return button;
        }

        // Replaces every earlier listener, so rebinding a reused row never stacks handlers.
        internal static void OnClick(Button button, UnityAction action)
        {
            if (button == null) return;
            // A fresh event drops listeners set in the inspector as well as those added in code.
            button.onClick = new Button.ButtonClickedEvent();
            if (action != null) button.onClick.AddListener(action);
        }

        // Tab buttons share one Selected child: the active tab disables itself and shows it.
        internal static void SetTabSelected(Button button, bool selected)
        {
            if (button == null) return;
            // The selected tab cannot be clicked again while it is showing.
            button.interactable = !selected;
            Transform accent = button.transform.Find("Selected");
            if (accent != null) accent.gameObject.SetActive(selected);
        }

        internal static void SetActive(this Transform root, string path, bool active)
        {
            Transform found = Find(root, path);
            if (found != null && found.gameObject.activeSelf != active) found.gameObject.SetActive(active);
        }

        internal static void SetInteractable(Button button, bool interactable)
        {
            if (button != null) button.interactable = interactable;
        }

        // The fill's right anchor decides how much shows; fillAmount stays pinned to a full fill.
        internal static void SetBar(Image fill, float value)
        {
            if (fill == null) return;
            // Out-of-range values are clamped, so 1.4 shows as 1 and -0.2 as 0. A value of 0.25
            // puts the right anchor at a quarter of the parent's width.
            value = Mathf.Clamp01(value);
            fill.fillAmount = 1f;
            RectTransform rect = fill.rectTransform;
            if (rect.anchorMax.x != value) rect.anchorMax = new Vector2(value, rect.anchorMax.y);
        }

        // Text coming from the server may be a $key the client-side translation knows.
        internal static string Loc(string text)
        {
            return ClansStyle.Localize(text);
        }

        // A translated format string with the values filled in; a format that does not fit the
        // values is shown as it is.
        internal static string Loc(string token, params object[] args)
        {
            string format = ClansStyle.Localize(token);
            // Without args the text is returned unformatted, so any braces in it appear exactly as
            // written.
            if (args == null || args.Length == 0) return format;
            // A translation asking for {2} when two values are given throws here and falls back to
            // the raw text.
            try { return string.Format(format, args); }
            catch (FormatException) { return format; }
        }
    }

    // Every shown row is an instance of the shipped template, rebound and switched on, so rows get
    // the prefab's own styling. Surplus rows are switched off and reused on the next sync.
    internal sealed class TemplateList
    {
        private readonly GameObject template;
        private readonly List<GameObject> items = new List<GameObject>();

        internal TemplateList(Transform parent, string templateName = "Item")
        {
            // A null parent or a missing template leaves the list invalid, and Sync then does
            // nothing.
            Transform found = parent == null ? null : parent.Find(templateName);
            if (found == null && parent != null) found = UiBind.Find(parent, templateName);
            template = found != null ? found.gameObject : null;
            // The template itself is only ever hidden; the rows shown are always copies of it.
            if (template != null) template.SetActive(false);
        }

        internal bool Valid { get { return template != null; } }
        internal int Count { get { return items.Count; } }
        internal IReadOnlyList<GameObject> Items { get { return items; } }

        // Shows exactly `count` instances, binding each of them first.
        internal void Sync(int count, Action<GameObject, int> bind)
        {
            if (template == null) return;

            // Rows are only ever added, never destroyed, so the list keeps as many rows as the
            // largest count so far.
            while (items.Count < count)
            {
                // Copies sit under the template's parent and pick up its layout. Their names run
                // "Tile 0", "Tile 1" and so on, matching their index.
                GameObject item = UnityEngine.Object.Instantiate(template, template.transform.parent);
                item.name = template.name + " " + items.Count;
                items.Add(item);
            }

            // A count of zero or less hides every row.
            for (int i = 0; i < items.Count; i++)
            {
                bool show = i < count;
                if (items[i].activeSelf != show) items[i].SetActive(show);
                if (!show) continue;
                // A failing bind is logged and its row stays shown with its previous content, and
                // the remaining rows are still filled.
                try { bind(items[i], i); }
                catch (Exception e) { Jotunn.Logger.LogError(string.Format("Clans UI: filling list entry {0} failed: {1}", i, e)); }
            }
        }
    }
}
