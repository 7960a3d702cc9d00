using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Jotunn.Managers;
using Clans.Client;

namespace Clans.UI
{
    /// <summary>
    /// HUD layout editing.  Every Clans HUD element can be dragged to a new place, and the place is
    /// remembered.  A placement is stored as a fraction of the parent's rectangle, so a different
    /// resolution or HUD scale keeps the element in roughly the place it was left; it is clamped back
    /// inside the parent whenever the element is dragged or outlined, so it can never be lost off-screen.
    /// </summary>
    internal static class HudLayout
    {
        /// <summary>One draggable element.</summary>
        internal sealed class Movable
        {
            /// <summary>Shown above the element while editing (a translation key).</summary>
            internal string Label;
            /// <summary>
            /// The element being moved; Alive and every placement helper read it, so a null here
            /// marks the element as gone rather than failing.
            /// </summary>
            internal RectTransform Rect;
            /// <summary>The size used for placing and clamping when the element is empty; a live rectangle can be degenerate.</summary>
            internal Vector2 EmptySize;
            /// <summary>True when the element has its normal appearance.  False shows EmptySize.</summary>
            internal Func<bool> HasContent;
            /// <summary>
            /// Puts the element at its stored place; PlaceAll runs it once as editing begins.
            /// </summary>
            internal Action Place;
            internal Action Save;
            internal Action Reset;
            /// <summary>
            /// Set by a drag and cleared by PlaceAll, ResetAll and SaveAll, so only elements
            /// dragged since the last of those are saved.
            /// </summary>
            internal bool Moved;

            internal bool Alive => Rect != null;
            /// <summary>
            /// Reads the live rectangle only when HasContent says there is content; with no
            /// HasContent the element always counts as empty.
            /// </summary>
            internal Vector2 Size => HasContent != null && HasContent() ? Rect.rect.size : EmptySize;
        }

        private static HudLayoutEditor editor;
        private static readonly List<Movable> movables = new List<Movable>();

        internal static bool Editing => editor != null;
        internal static IReadOnlyList<Movable> Movables => movables;

        internal static void Register(Movable movable)
        {
            // Null and repeat registrations are ignored, so each element gets a single outline.
            if (movable != null && !movables.Contains(movable)) movables.Add(movable);
        }

        internal static void Unregister(Movable movable) => movables.Remove(movable);

        internal static void BeginEditing()
        {
            // Editing needs the HUD and a local player; a second call while already editing does
            // nothing.
            if (Editing || Hud.instance == null || Hud.instance.m_rootObject == null || Player.m_localPlayer == null) return;
            Transform parent = Hud.instance.m_rootObject.transform.parent;
            GameObject prefab = ClansAssets.Prefab("Clans_HUD_LayoutEditor");
            if (parent == null || prefab == null)
            {
                // Without the HUD's parent or the editor prefab there is nowhere to build the
                // overlay, so the player is told and nothing opens.
                ClanNotices.ShowError(UiBind.Loc("$clans_ui_missing"));
                return;
            }
            if (InventoryGui.instance != null) InventoryGui.instance.Hide();
            ClansWindow.Close();
            GameObject go = UnityEngine.Object.Instantiate(prefab, parent, false);
            go.name = "Clans_LayoutEditor";
            ClansStyle.Apply(go);
            editor = go.AddComponent<HudLayoutEditor>();
            // A failed Build still leaves the half-built overlay in place, so EndEditing tears it
            // down and saves whatever was moved.
            try { editor.Build(); }
            catch (Exception e)
            {
                Logger.LogError($"The Clans layout editor failed to open: {e}");
                EndEditing();
            }
        }

        internal static void EndEditing()
        {
            if (editor == null) return;
            HudLayoutEditor closing = editor;
            // Cleared before anything else, so the OnDestroy that follows finds it no longer
            // current and does not save a second time.
            editor = null;
            SaveAll();
            closing.Finish();
            UnityEngine.Object.Destroy(closing.gameObject);
        }

        internal static void ResetAll()
        {
            // Iterates a copy because a Reset or Place callback may register or unregister
            // elements.
            foreach (Movable movable in movables.ToArray())
            {
                movable.Moved = false;
                // Moved is cleared first, so a reset element is not saved over its reset place on
                // exit.
                if (movable.Alive) Run(movable.Reset, "reset");
            }
        }

        internal static void PlaceAll()
        {
            foreach (Movable movable in movables.ToArray())
            {
                movable.Moved = false;
                if (movable.Alive) Run(movable.Place, "place");
            }
        }

        /// <summary>
        /// Covers the overlay being destroyed by something other than EndEditing, so moved places
        /// are still saved; a stale editor is ignored.
        /// </summary>
        internal static void EditorDestroyed(HudLayoutEditor destroyed)
        {
            if (editor != destroyed) return;
            editor = null;
            SaveAll();
        }

        private static void SaveAll()
        {
            foreach (Movable movable in movables.ToArray())
            {
                // Dead elements are skipped but still lose their Moved flag, so it cannot carry
                // over into the next edit.
                if (movable.Moved && movable.Alive) Run(movable.Save, "save");
                movable.Moved = false;
            }
        }

        private static void Run(Action action, string what)
        {
            // Each callback is isolated, so one element that throws does not stop the others from
            // being placed, reset or saved.
            if (action == null) return;
            try { action(); }
            catch (Exception e) { Logger.LogError($"Clans HUD layout: could not {what} a HUD element: {e}"); }
        }

        // --- positions ---------------------------------------------------------------------------

        /// <summary>Parses the stored "x,y" fraction.  The invariant culture is spelled out, because the culture of a save file comes from whatever locale wrote it.</summary>
        internal static bool TryParse(string value, out Vector2 fraction)
        {
            fraction = Vector2.zero;
            string[] parts = (value ?? "").Split(',');
            if (parts.Length != 2 ||
                !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                return false;
            // Stored values outside 0..1 are pulled back into the parent, e.g. "1.3,-0.2" gives
            // (1, 0).
            fraction = new Vector2(Mathf.Clamp01(x), Mathf.Clamp01(y));
            return true;
        }

        /// <summary>
        /// Four decimals in the invariant culture, so TryParse reads it back anywhere, e.g. (0.25,
        /// 0.5) becomes "0.25,0.5".
        /// </summary>
        internal static string Format(Vector2 fraction) =>
            fraction.x.ToString("0.####", CultureInfo.InvariantCulture) + "," +
            fraction.y.ToString("0.####", CultureInfo.InvariantCulture);

        /// <summary>Where the element's centre is now, as a fraction of its parent's rectangle.</summary>
        internal static Vector2 FractionOf(RectTransform rect)
        {
            Rect parent = ((RectTransform)rect.parent).rect;
            Vector3 p = rect.localPosition;
            return new Vector2(
                parent.width > 0f ? Mathf.Clamp01((p.x - parent.xMin) / parent.width) : 0.5f,
                parent.height > 0f ? Mathf.Clamp01((p.y - parent.yMin) / parent.height) : 0.5f);
        }

        internal static void ApplyFraction(RectTransform rect, Vector2 fraction)
        {
            Rect parent = ((RectTransform)rect.parent).rect;
            // Reverse of FractionOf: in a parent 1920 wide with xMin -960, x 0.25 gives -960 + 480
            // = -480.
            Vector3 position = new Vector3(parent.xMin + fraction.x * parent.width, parent.yMin + fraction.y * parent.height, 0f);
            // Writes only on a real change, so the layout is not dirtied every frame.
            if (rect.localPosition != position) rect.localPosition = position;
        }

        /// <summary>Keeps <paramref name="rect"/> of this size inside its parent, so a stored place from a bigger window can never park it off-screen.</summary>
        internal static void Clamp(RectTransform rect, Vector2 size)
        {
            if (rect == null || !(rect.parent is RectTransform parent)) return;
            Rect bounds = parent.rect;
            size = Vector2.Scale(size, rect.localScale);
            Vector2 pivot = rect.pivot;
            // The allowed range for the pivot keeps the whole scaled box inside the parent; with
            // pivot 0.5 and width 200 the centre stays 100 in from each side.
            float minX = bounds.xMin + pivot.x * size.x;
            float maxX = bounds.xMax - (1f - pivot.x) * size.x;
            float minY = bounds.yMin + pivot.y * size.y;
            float maxY = bounds.yMax - (1f - pivot.y) * size.y;
            Vector3 position = rect.localPosition;
            Vector3 clamped = new Vector3(
                maxX < minX ? minX : Mathf.Clamp(position.x, minX, maxX),
                maxY < minY ? maxY : Mathf.Clamp(position.y, minY, maxY),
                0f);
            if (position != clamped) rect.localPosition = clamped;
        }

        /// <summary>Where a movable's rectangle is, in world space.</summary>
        internal static void WorldBox(Movable movable, out Vector3 min, out Vector3 max)
        {
            RectTransform rect = movable.Rect;
            Vector2 size = Vector2.Scale(movable.Size, rect.localScale);
            Vector3 position = rect.localPosition;
            // The lower-left corner is found from the pivot, the same way Clamp measures the box.
            Vector3 corner = new Vector3(position.x - rect.pivot.x * size.x, position.y - rect.pivot.y * size.y, 0f);
            Transform space = rect.parent;
            min = space.TransformPoint(corner);
            max = space.TransformPoint(corner + new Vector3(size.x, size.y, 0f));
        }
    }

    /// <summary>
    /// The editing overlay.  It outlines every movable element and puts a drag handle over it.
    ///
    /// It has its own canvas, sorted above the other screens, with a raycaster, so it takes pointer events
    /// away from everything behind it.
    /// </summary>
    internal sealed class HudLayoutEditor : MonoBehaviour, IPointerDownHandler
    {
        /// <summary>Above every Clans screen, so the editor's raycaster catches the pointer before a screen behind it does.</summary>
        private const int SortingOrder = 1000;

        private sealed class Outline
        {
            internal HudLayout.Movable Movable;
            internal RectTransform Rect;
            internal Image[] Lines;
            internal Color[] IdleColors;
            internal GameObject Label;
            internal bool Lit;
        }

        private readonly List<Outline> outlines = new List<Outline>();
        private readonly List<HudLayout.Movable> bound = new List<HudLayout.Movable>();
        private RectTransform area;
        private TemplateList outlineList;
        private int selected = -1;
        private int hovered = -1;
        private bool restoreHudHidden;

        internal void Build()
        {
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.overrideSorting = true;
            // Sorting order is overridden so the overlay draws and receives input above the other
            // screens.
            canvas.sortingOrder = SortingOrder;
            gameObject.AddComponent<GraphicRaycaster>();
            // Held for the editor's lifetime so game input is blocked while dragging.
            gameObject.AddComponent<ConfigUI.ConfigUIInputGuard>().Hold();
            // Last sibling, so it also draws above other children of the HUD's parent.
            transform.SetAsLastSibling();

            Transform outlineArea = UiBind.Find(transform, "Outlines") ?? transform;
            area = (RectTransform)outlineArea;
            outlineList = new TemplateList(outlineArea, "Outline");
            UiBind.OnClick(transform, "Center/Done", HudLayout.EndEditing);
            UiBind.OnClick(transform, "Center/Reset", HudLayout.ResetAll);

            // A HUD the player has hidden is shown for the duration of the edit and hidden again on exit.
            if (Hud.instance != null && Hud.instance.m_userHidden)
            {
                restoreHudHidden = true;
                Hud.instance.m_userHidden = false;
            }

            // Every element is put at its stored place before the outlines are measured against
            // it.
            HudLayout.PlaceAll();
            Bind();
        }

        internal void Finish()
        {
            if (restoreHudHidden && Hud.instance != null) Hud.instance.m_userHidden = true;
            restoreHudHidden = false;
        }

        private void OnDestroy()
        {
            // The hidden-HUD state is restored even when the overlay is destroyed without
            // EndEditing.
            Finish();
            HudLayout.EditorDestroyed(this);
        }

        private void Update()
        {
            // The world behind the overlay keeps running, and there is nothing to drag once you are dead.
            if (Player.m_localPlayer == null) { HudLayout.EndEditing(); return; }
            // Escape or the gamepad back button leaves editing and saves.
            if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB")) HudLayout.EndEditing();
        }

        private void LateUpdate()
        {
            // Outlines are rebuilt whenever elements are registered or removed during the edit,
            // since outlines match the list by index.
            if (Changed()) Bind();

            for (int i = 0; i < outlines.Count; i++)
            {
                Outline outline = outlines[i];
                HudLayout.Movable movable = outline.Movable;
                if (!movable.Alive)
                {
                    // A destroyed element keeps its outline index but the outline is hidden.
                    if (outline.Rect.gameObject.activeSelf) outline.Rect.gameObject.SetActive(false);
                    continue;
                }

                // The element can change size, so it is clamped again every frame.
                HudLayout.Clamp(movable.Rect, movable.Size);
                HudLayout.WorldBox(movable, out Vector3 wmin, out Vector3 wmax);
                // Converted into the outline area's space, since the element and the overlay have
                // different parents and scales.
                Vector3 lmin = area.InverseTransformPoint(wmin);
                Vector3 lmax = area.InverseTransformPoint(wmax);

                outline.Rect.localPosition = new Vector3(lmin.x, lmin.y, 0f);
                // At least 8 units each way, so an empty or tiny element still has an outline that
                // can be grabbed.
                outline.Rect.sizeDelta = new Vector2(Mathf.Max(8f, lmax.x - lmin.x), Mathf.Max(8f, lmax.y - lmin.y));

                // The label is shown only while the element is empty.
                bool content = movable.HasContent != null && movable.HasContent();
                if (outline.Label != null && outline.Label.activeSelf != !content) outline.Label.SetActive(!content);

                SetLit(outline, i == selected || i == hovered);
            }
        }

        private bool Changed()
        {
            IReadOnlyList<HudLayout.Movable> current = HudLayout.Movables;
            if (current.Count != bound.Count) return true;
            for (int i = 0; i < current.Count; i++) if (current[i] != bound[i]) return true;
            return false;
        }

        private void Bind()
        {
            bound.Clear();
            bound.AddRange(HudLayout.Movables);
            // Outlines are unlit before being dropped, so reused template objects do not keep the
            // highlight colour.
            foreach (Outline outline in outlines) SetLit(outline, false);
            outlines.Clear();
            // Old indices point into the discarded list, so selection and hover start over.
            selected = hovered = -1;

            outlineList.Sync(bound.Count, (go, i) =>
            {
                RectTransform r = (RectTransform)go.transform;
                // Anchored at the centre with the pivot at the corner; LateUpdate sizes and positions it every frame.
                r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
                r.pivot = Vector2.zero;

                Transform border = UiBind.Find(go.transform, "Border");
                Image[] lines = border != null ? border.GetComponentsInChildren<Image>(true) : new Image[0];
                Color[] idle = new Color[lines.Length];
                // The prefab's own colours are kept, so unlighting restores them exactly.
                for (int k = 0; k < lines.Length; k++) idle[k] = lines[k].color;

                Transform label = UiBind.Find(go.transform, "Label");
                UiBind.SetText(go.transform, "Label", UiBind.Loc(bound[i].Label));

                Transform body = UiBind.Find(go.transform, "Fill") ?? go.transform;
                HudLayoutDrag drag = body.GetComponent<HudLayoutDrag>();
                // Template objects can be reused, so an existing handle is rebound rather than
                // added twice.
                if (drag == null) drag = body.gameObject.AddComponent<HudLayoutDrag>();
                drag.Editor = this;
                // The index ties the handle to this outline; it stays valid until the next Bind.
                drag.Index = i;

                outlines.Add(new Outline
                {
                    Movable = bound[i],
                    Rect = r,
                    Lines = lines,
                    IdleColors = idle,
                    Label = label != null ? label.gameObject : null
                });
            });
        }

        private static void SetLit(Outline outline, bool lit)
        {
            // Colours are written only on a change of state, not every frame.
            if (outline.Lit == lit) return;
            outline.Lit = lit;
            Color target = GUIManager.Instance.ValheimOrange;
            for (int i = 0; i < outline.Lines.Length; i++)
                if (outline.Lines[i] != null) outline.Lines[i].color = lit ? target : outline.IdleColors[i];
        }

        /// <summary>Clicking empty screen moves nothing and lets go of any selection.</summary>
        public void OnPointerDown(PointerEventData eventData) => selected = -1;

        internal void Select(int index)
        {
            // An index from a stale handle after a rebind is ignored.
            if (index < 0 || index >= outlines.Count) return;
            selected = index;
            // Raise the element being held above the others, so a small element shown inside a big
            // one cannot be buried and stop being grabbable.
            outlines[index].Rect.SetAsLastSibling();
        }

        /// <summary>Whether the pointer is over an element, called by the element's handle as the pointer enters or leaves it.</summary>
        internal void Hover(int index, bool over)
        {
            // Entering sets hover even over another; leaving clears it only when this element
            // still holds it.
            if (over) { hovered = index; return; }
            if (hovered == index) hovered = -1;
        }

        internal void DragBy(int index, Vector2 delta)
        {
            if (index < 0 || index >= outlines.Count) return;
            HudLayout.Movable movable = outlines[index].Movable;
            // Dragging a destroyed element is ignored.
            if (!movable.Alive) return;
            // At sub-unit scales a unit of pointer movement is more or less than a unit of layout, so the
            // delta is taken through the scale the element is drawn at.
            Vector3 parentScale = movable.Rect.parent.lossyScale;
            Vector3 step = new Vector3(
                parentScale.x > 0f ? delta.x / parentScale.x : delta.x,
                parentScale.y > 0f ? delta.y / parentScale.y : delta.y, 0f);
            movable.Rect.localPosition += step;
            // Clamped straight away, so the element cannot be dragged out of the parent before the
            // next frame's clamp.
            HudLayout.Clamp(movable.Rect, movable.Size);
            movable.Moved = true;
        }
    }

    /// <summary>A drag handle on one outline.</summary>
    internal sealed class HudLayoutDrag : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerEnterHandler, IPointerExitHandler
    {
        internal HudLayoutEditor Editor;
        internal int Index;

        /// <summary>
        /// Selects on press so the held outline is raised before dragging starts.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData) => Editor?.Select(Index);

        public void OnDrag(PointerEventData eventData)
        {
            // Only left-button drags move an element.
            if (eventData.button == PointerEventData.InputButton.Left) Editor?.DragBy(Index, eventData.delta);
        }

        public void OnPointerEnter(PointerEventData eventData) => Editor?.Hover(Index, true);

        public void OnPointerExit(PointerEventData eventData) => Editor?.Hover(Index, false);
    }
}
