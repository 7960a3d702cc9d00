/*
 * Builds a three-level hierarchy of a full-cover scrim, a fixed-size centred panel and an inset
 * body, then returns the scrim root while handing the body back through the out parameter.
 * Destroying the returned root removes all three.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Clans.UI.Pages
{
    /// <summary>
    /// An in-window modal: a dimmed overlay stretched over its parent, holding a centred panel.
    /// </summary>
    internal static class ModalHost
    {
        /// <summary>Creates a dimmed scrim over <paramref name="parent"/>;
        /// the panel body goes in the returned <paramref name="body"/>.</summary>
        internal static GameObject Create(Transform parent, Vector2 size, out Transform body)
        {
            var root = new GameObject("Clans_Modal", typeof(RectTransform));
            root.transform.SetParent(parent, false);
            RectTransform scrim = (RectTransform)root.transform;
            scrim.anchorMin = Vector2.zero;
            scrim.anchorMax = Vector2.one;
            // Anchors spanning 0 to 1 with zero offsets make the scrim cover the whole parent at
            // any size. Its Image also catches clicks aimed at controls beneath it.
            scrim.offsetMin = scrim.offsetMax = Vector2.zero;
            root.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.55f);

            var panel = new GameObject("Panel", typeof(RectTransform));
            panel.transform.SetParent(root.transform, false);
            RectTransform panelRt = (RectTransform)panel.transform;
            // With both anchors at the centre, sizeDelta is the panel's full size, e.g. 540x640
            // from the overview page's emblem editor.
            panelRt.anchorMin = panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            panelRt.sizeDelta = size;
            Image chrome = panel.AddComponent<Image>();
            chrome.sprite = Jotunn.Managers.GUIManager.Instance?.GetSprite("woodpanel_trophys");
            chrome.type = Image.Type.Sliced;

            var inner = new GameObject("Body", typeof(RectTransform));
            inner.transform.SetParent(panel.transform, false);
            RectTransform innerRt = (RectTransform)inner.transform;
            innerRt.anchorMin = Vector2.zero;
            innerRt.anchorMax = Vector2.one;
            // A 16-unit inset on each side turns a 540x640 panel into a 508x608 body.
            innerRt.offsetMin = new Vector2(16, 16);
            innerRt.offsetMax = new Vector2(-16, -16);
            body = inner.transform;

            // Moving it last makes it render above the parent's other children.
            root.transform.SetAsLastSibling();
            return root;
        }
    }
}
