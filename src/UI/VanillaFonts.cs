using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Clans.UI
{
    /// <summary>
    /// The game's own fonts, found among the loaded font assets by family name, and whether the
    /// text gets the outlined look.
    /// </summary>
    internal static class VanillaFonts
    {
        internal enum Role
        {
            AveriaSerifLibre,
            AveriaSerifLibreOutline,
            AveriaSansLibreOutline,
            NorseBoldOutline,
        }

        private const float OutlineWidth = 0.15f;

        private static readonly Dictionary<string, TMP_FontAsset> byFamily = new Dictionary<string, TMP_FontAsset>();

        internal static void Apply(TMP_Text text, Role role)
        {
            string name = role.ToString();
            bool outline = name.EndsWith("Outline");
            TMP_FontAsset font = Find(outline ? name.Substring(0, name.Length - "Outline".Length) : name);
            // Without the game's font the mod's own stays.
            if (font != null) text.font = font;
            text.outlineWidth = outline ? OutlineWidth : 0f;
        }

        private static TMP_FontAsset Find(string family)
        {
            // "NorseBold" is the Norse family's bold face.
            string wanted = family.Replace("Bold", "");
            if (byFamily.TryGetValue(wanted, out TMP_FontAsset cached) && cached != null) return cached;
            foreach (TMP_FontAsset font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                if (font.name.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) < 0) continue;
                byFamily[wanted] = font;
                return font;
            }
            return null;
        }
    }
}
