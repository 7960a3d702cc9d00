/*
 * Lazily loads an asset bundle embedded in the mod assembly and turns emblem sprite strings into
 * sprites. Load runs once, on first use of Bundle, Prefab or BundleSprite, and indexes every
 * sprite in the bundle by name. EmblemSprite reads a prefix from the string to choose between that
 * index, the game's GUI sprites and item icons. Found sprites are cached until the settings
 * change, and a missing one is not looked up again for ten seconds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace Clans.UI
{
    /// <summary>
    /// The optional asset bundle, plus emblem sprite resolution.
    /// </summary>
    internal static class ClansAssets
    {
        /// <summary>
        /// Clears found emblem sprites whenever the settings change, so edited emblem strings are
        /// looked up afresh; miss timers and warnings are kept.
        /// </summary>
        internal static void Init()
        {
            Settings.ClansSettings.Changed += () => resolved.Clear();
        }

        private const string BundleResource = "Clans.Assets.clans";

        /// <summary>
        /// Set before any attempt, so a headless run, a build without the resource or a failed load
        /// is not tried again this session.
        /// </summary>
        private static bool loaded;
        private static AssetBundle bundle;
        private static readonly Dictionary<string, Sprite> bundleSprites =
            new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        internal static AssetBundle Bundle { get { Load(); return bundle; } }

        private static void Load()
        {
            if (loaded) return;
            loaded = true;
            if (GUIManager.IsHeadless()) return;
            // Matches any manifest resource whose name ends with the bundle name; without one,
            // Bundle stays null and every sprite and prefab lookup returns null.
            if (!typeof(Clans).Assembly.GetManifestResourceNames().Any(n => n.EndsWith(BundleResource)))
            {
                Logger.LogWarning("This Clans build has no asset bundle; the Clans window and emblems cannot be shown.");
                return;
            }
            bundle = Jotunn.Utils.AssetUtils.LoadAssetBundleFromResources(BundleResource,
                typeof(Clans).Assembly);
            if (bundle == null)
            {
                Logger.LogError("The Clans asset bundle failed to load.");
                return;
            }
            Clans.EmbeddedResourceBundle = bundle;
            // The index ignores case, so two sprites whose names differ only in case share one
            // entry and the later one wins.
            foreach (var sprite in bundle.LoadAllAssets<Sprite>())
                bundleSprites[sprite.name] = sprite;
            Logger.LogDebug($"Clans asset bundle loaded: {bundleSprites.Count} sprites.");
        }

        internal static GameObject Prefab(string name)
        {
            var b = Bundle;
            return b != null ? b.LoadAsset<GameObject>(name) : null;
        }

        internal static Sprite BundleSprite(string name)
        {
            Load();
            // A null name is looked up as an empty key, so it returns null rather than throwing.
            bundleSprites.TryGetValue(name ?? "", out var sprite);
            return sprite;
        }

        private static readonly Dictionary<string, Sprite> resolved = new Dictionary<string, Sprite>();
        private static readonly Dictionary<string, float> missingUntil = new Dictionary<string, float>(); // until then, a missing sprite is not looked for again
        private static readonly HashSet<string> reported = new HashSet<string>();                          // warning is once per session, loading re-resolves
        private const float MissingRetrySeconds = 10f;

        /// <summary>Resolves an emblem part to a UI sprite from the mod bundle, the game's sprites or an item icon.</summary>
        internal static Sprite EmblemSprite(Settings.EmblemPart part)
        {
            if (part == null || string.IsNullOrEmpty(part.Sprite)) return null;
            if (resolved.TryGetValue(part.Sprite, out var cached)) return cached;
            // A miss recorded less than ten seconds ago returns null at once; unscaled time keeps
            // a paused or slowed game from stretching the wait.
            if (missingUntil.TryGetValue(part.Sprite, out var retryAt)
                && Time.unscaledTime < retryAt) return null;

            Sprite sprite = null;
            // A prefix needs a colon after the first character: "item:Wood" gives prefix "item"
            // and name "Wood", "Crest" gives "bundle" and "Crest", and ":Crest" also falls to
            // "bundle" with ":Crest" as the name. Prefixes are lower-cased, and an unknown one
            // matches no case and counts as missing.
            int colon = part.Sprite.IndexOf(':');
            string prefix = colon > 0 ? part.Sprite.Substring(0, colon).ToLowerInvariant() : "bundle";
            string name = colon > 0 ? part.Sprite.Substring(colon + 1) : part.Sprite;
            try
            {
                switch (prefix)
                {
                    case "vanilla":                       // a GUIManager.m_sprites entry
                        sprite = GUIManager.Instance != null ? GUIManager.Instance.GetSprite(name) : null;
                        break;
                    case "item":
                        // Takes the first icon of the item's shared data; a missing prefab,
                        // ItemDrop or icon yields null.
                        var itemPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
                        var itemDrop = itemPrefab != null ? itemPrefab.GetComponent<ItemDrop>() : null;
                        sprite = itemDrop != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0
                            ? itemDrop.m_itemData.m_shared.m_icons[0] : null;
                        break;
                    case "bundle":                        // "bundle:" or unprefixed: our own set
                        sprite = BundleSprite(name);
                        break;
                }
            }
            catch (Exception ex) { Logger.LogDebug($"Emblem sprite '{part.Sprite}' failed: {ex.Message}"); }

            if (sprite == null)
            {
                // Retried on a timer instead of hard-blacklisted: an item sprite can resolve after ObjectDB has loaded.
                missingUntil[part.Sprite] = Time.unscaledTime + MissingRetrySeconds;
                if (reported.Add(part.Sprite))
                    Logger.LogWarning($"Emblem sprite '{part.Sprite}' was not found.");
                return null;
            }
            // Cached under the full string, prefix included, so "Crest" and "bundle:Crest" are
            // separate entries.
            resolved[part.Sprite] = sprite;
            return sprite;
        }
    }
}
