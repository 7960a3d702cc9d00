using System;
using Clans.Core;
using Clans.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace Clans.UI
{
    // Four lists: the background and symbol artwork as buttons, drawn by the same
    // code as the player's crest so the list and the preview can never drift
    // apart, and the colours the server is configured with as swatches for the
    // background and the symbol.
    internal sealed class EmblemEditor
    {
        private readonly Transform root;
        private readonly TemplateList backgrounds;
        private readonly TemplateList symbols;
        private readonly TemplateList backColors;
        private readonly TemplateList frontColors;

        internal EmblemData Value { get; private set; }
        internal event Action Changed;
        internal GameObject GameObject => root.gameObject;

        internal static EmblemEditor Create(Transform host, EmblemData initial,
            Action<EmblemData> onSave = null, Action onCancel = null)
        {
            GameObject prefab = ClansAssets.Prefab("Clans_UI_EmblemEditor");
            if (prefab == null || host == null) return null;

            GameObject go = UnityEngine.Object.Instantiate(prefab, host, false);
            ClansStyle.Apply(go);

            EmblemEditor editor = new EmblemEditor(go.transform, initial);

            // With neither callback the editor is a live picker read through Value and Changed,
            // and the Save/Cancel row is hidden.
            bool editing = onSave != null || onCancel != null;
            UiBind.SetActive(go.transform, "Buttons", editing);
            if (editing)
            {
                // A clone, so the receiver does not share the object the editor keeps changing.
                UiBind.OnClick(go.transform, "Buttons/Save", () => onSave?.Invoke(editor.Value.Clone()));
                UiBind.OnClick(go.transform, "Buttons/Cancel", () => onCancel?.Invoke());
            }

            return editor;
        }

        private EmblemEditor(Transform root, EmblemData initial)
        {
            this.root = root;
            // Value is always sanitized, so an unknown or missing part or colour shows as whatever
            // Sanitize maps it to.
            Value = ClansSettings.Emblems.Sanitize(initial);

            backgrounds = new TemplateList(UiBind.Find(root, "Backgrounds"), "Item");
            symbols = new TemplateList(UiBind.Find(root, "Symbols"), "Item");
            backColors = new TemplateList(UiBind.Find(root, "BackColors"), "Item");
            frontColors = new TemplateList(UiBind.Find(root, "FrontColors"), "Item");

            Refresh();
        }

        internal void Set(EmblemData value)
        {
            Value = ClansSettings.Emblems.Sanitize(value);
            Refresh();
        }

        internal void Refresh()
        {
            EmblemSettings emblems = ClansSettings.Emblems;
            EmblemView.Apply(UiBind.Find(root, "Preview"), Value);

            // Parts first: the colours that apply to the selected one live under it,
            // and on a narrow side panel the second group otherwise pushes the first
            // off the bottom and it is never found.
            FillParts(backgrounds, emblems.Backgrounds, Value.BackId, Value.BackColor, id => Value.BackId = id);
            FillParts(symbols, emblems.Symbols, Value.FrontId, Value.FrontColor, id => Value.FrontId = id);
            // Only colour tokens that do not resolve on this client are dropped here.
            System.Collections.Generic.List<string> usable = emblems.Palette.FindAll(colour => EmblemColors.TryParse(colour, out _));
            FillColors(backColors, usable, Value.BackColor, c => Value.BackColor = c);
            FillColors(frontColors, usable, Value.FrontColor, c => Value.FrontColor = c);
        }

        private void FillParts(TemplateList list, System.Collections.Generic.List<EmblemPart> parts, string selected, string colour, Action<string> pick)
        {
            list.Sync(parts.Count, (item, i) =>
            {
                EmblemPart part = parts[i];
                // Tinted parts are drawn in one fixed colour in the list, so every choice looks
                // alike apart from its shape.
                EmblemView.Layer(item.transform.Find("Icon"), part, part.Tint ? "#F2E6CF" : null);

                Transform check = item.transform.Find("Selected");
                check?.gameObject.SetActive(part.Id == selected);

                // Each pick redraws all four lists so only one check mark shows per list.
                UiBind.OnClick(item.GetComponent<Button>(), () => { pick(part.Id); Refresh(); Changed?.Invoke(); });
            });
        }

        private void FillColors(TemplateList list, System.Collections.Generic.List<string> palette, string selected, Action<string> pick)
        {
            list.Sync(palette.Count, (item, i) =>
            {
                string colour = palette[i];
                Image swatch = item.transform.Find("Swatch")?.GetComponent<Image>();
                if (swatch != null && EmblemColors.TryParse(colour, out Color value)) swatch.color = value;

                Transform check = item.transform.Find("Selected");
                // Colour tokens compare case-insensitively, so the stored and palette spellings
                // need not match in case.
                check?.gameObject.SetActive(string.Equals(colour, selected, StringComparison.OrdinalIgnoreCase));

                UiBind.OnClick(item.GetComponent<Button>(), () => { pick(colour); Refresh(); Changed?.Invoke(); });
            });
        }
    }

    // Draws one emblem: a background under a symbol. Shared by the picker's
    // preview and the clan window's header.
    internal static class EmblemView
    {
        internal static void Apply(Transform emblem, EmblemData data)
        {
            if (emblem == null) return;
            EmblemSettings emblems = ClansSettings.Emblems;
            // Sanitized here too, so the header can take raw server data.
            EmblemData value = emblems.Sanitize(data);

            Layer(emblem.Find("Back"), emblems.FindBackground(value.BackId), value.BackColor);
            Layer(emblem.Find("Front"), emblems.FindSymbol(value.FrontId), value.FrontColor);
        }

        internal static void Layer(Transform layer, EmblemPart part, string colour)
        {
            Image image = layer != null ? layer.GetComponent<Image>() : null;
            if (image == null) return;

            Sprite sprite = ClansAssets.EmblemSprite(part);
            // A part with no sprite hides its layer rather than showing a blank white image.
            image.enabled = sprite != null;
            if (sprite == null) return;

            image.sprite = sprite;
            image.preserveAspect = true;
            // Untinted parts, and tints that do not parse, draw in their own colours.
            image.color = part.Tint && EmblemColors.TryParse(colour, out Color value) ? value : Color.white;
        }
    }
}
