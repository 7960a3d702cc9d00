using System.Collections.Generic;
using Clans.Client;
using Clans.Net;
using Clans.Settings;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Clans.UI
{
    // The clan emblem beside a player's name on the health bar plate
    // (ClansConfig.ShowNameplateEmblems), and the name in red for a clan at war
    // with ours. The emblem is added once to the game's player plate template, so
    // every plate instantiated from it carries one. Players only.
    [HarmonyPatch(typeof(EnemyHud))]
    internal static class Nameplates
    {
        private const string EmblemName = "Clans_Emblem";
        private const float EmblemSize = 28f;
        private static readonly Color WarColor = new Color(1f, 0.35f, 0.3f, 1f);

        /// <summary>
        /// Keyed by plate object, valued by the version it was last drawn at; a plate is redrawn
        /// only when its stored version differs from the current one.
        /// </summary>
        private static readonly Dictionary<GameObject, int> drawn = new Dictionary<GameObject, int>();
        /// <summary>
        /// Starts at 1 so a plate never drawn cannot match; Invalidate bumps it, which forces every
        /// plate to redraw on the next UpdateHuds.
        /// </summary>
        private static int version = 1;
        /// <summary>
        /// The template name's original colour, captured in Awake, restored when a war ends.
        /// </summary>
        private static Color nameColor = Color.white;
        private static bool subscribed;

        [HarmonyPostfix]
        [HarmonyPatch(nameof(EnemyHud.Awake))]
        private static void AddToTemplate(EnemyHud __instance)
        {
            // Guarded by a flag, so a HUD created again does not add the handlers a second time.
            Subscribe();
            // A new HUD means new plates; the old ones are gone.
            drawn.Clear();

            GameObject plate = __instance.m_baseHudPlayer;
            // Idempotent.
            if (plate == null || plate.transform.Find(EmblemName) != null)
            {
                return;
            }

            Transform nameText = plate.transform.Find("Name");
            if (nameText != null && nameText.GetComponent<TMP_Text>() is TMP_Text name)
            {
                // Read before any war colouring touches plates, so this is the template's own
                // colour.
                nameColor = name.color;
            }

            GameObject root = new GameObject(EmblemName, typeof(RectTransform)) { layer = plate.layer };
            root.transform.SetParent(plate.transform, false);
            RectTransform rt = (RectTransform)root.transform;
            rt.sizeDelta = new Vector2(EmblemSize, EmblemSize);
            // Starts on the name's spot; Draw moves it left of the name once the text width is
            // known.
            rt.anchoredPosition = nameText != null ? ((RectTransform)nameText.transform).anchoredPosition : Vector2.zero;

            // Two layers, both filled by EmblemView.Apply: the back, and the front
            // inset within it.
            AddLayer(root.transform, "Back", 0f);
            AddLayer(root.transform, "Front", 5.6f);

            // Hidden on the template, so a new plate shows no emblem until Draw decides it should.
            root.SetActive(false);
        }

        private static void AddLayer(Transform parent, string name, float inset)
        {
            GameObject layerObject = new GameObject(name, typeof(RectTransform))
            {
                layer = parent.gameObject.layer,
            };
            layerObject.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)layerObject.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);

            Image image = layerObject.AddComponent<Image>();
            // Decorative only; it must not swallow clicks meant for whatever lies under the plate.
            image.raycastTarget = false;
            image.preserveAspect = true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(nameof(EnemyHud.UpdateHuds))]
        private static void Refresh(EnemyHud __instance)
        {
            foreach (KeyValuePair<Character, EnemyHud.HudData> pair in __instance.m_huds)
            {
                // Non-player characters and hidden plates are skipped; a hidden plate keeps its
                // old version and is drawn when it shows again.
                if (!(pair.Key is Player player) || pair.Value.m_gui == null || !pair.Value.m_gui.activeSelf)
                {
                    continue;
                }

                if (drawn.TryGetValue(pair.Value.m_gui, out int drawnVersion) && drawnVersion == version)
                {
                    continue;
                }

                if (Draw(player, pair.Value))
                {
                    // Recorded only on success, so a player whose account is not yet mapped is
                    // retried every update.
                    drawn[pair.Value.m_gui] = version;
                }
            }

            // Destroyed plates stay as null keys until pruned; pruning only past 64 entries keeps
            // the scan off most frames.
            if (drawn.Count > 64)
            {
                Prune();
            }
        }

        // False while the player's account is not known yet, so the caller keeps retrying.
        private static bool Draw(Player player, EnemyHud.HudData hud)
        {
            Transform badge = hud.m_gui.transform.Find(EmblemName);
            string account = PlayerMap.AccountOf(player);
            if (account == null)
            {
                if (badge != null)
                {
                    badge.gameObject.SetActive(false);
                }
                return false;
            }

            long clanId = ClanClient.ClanIdOf(account);
            ClanSummary clan = ClanClient.Clan(clanId);

            // The player's name reads red while their clan is at war with ours.
            bool atWar = ClanClient.ActiveWar(ClanClient.Me.ClanId, clanId) != null;
            if (hud.m_name != null)
            {
                hud.m_name.color = atWar ? WarColor : nameColor;
            }

            // Needs both a known clan and the setting; a clanless player shows no emblem.
            bool show = clan != null && ClansConfig.ShowNameplateEmblems.Value;
            if (badge == null)
            {
                // This plate has no emblem; nothing more to draw.
                return true;
            }

            badge.gameObject.SetActive(show);
            if (!show)
            {
                return true;
            }

            EmblemView.Apply(badge, clan.Emblem);

            // Left of the name, clear of its text: the offset follows the string's width.
            if (hud.m_name != null)
            {
                // Example: a 120 wide name centred at x 0 puts the emblem's centre at -60 - 14 - 4
                // = -78, a 4 unit gap left of the text.
                float stringWidth = hud.m_name.GetPreferredValues(hud.m_name.text).x;
                Vector2 anchored = hud.m_name.rectTransform.anchoredPosition;
                ((RectTransform)badge).anchoredPosition = new Vector2(
                    anchored.x - stringWidth / 2f - EmblemSize / 2f - 4f, anchored.y);
            }

            return true;
        }

        // Drops the plates destroyed since they were drawn, collected first and
        // removed after the loop.
        private static void Prune()
        {
            List<GameObject> dead = new List<GameObject>();
            foreach (GameObject key in drawn.Keys)
            {
                // Unity's overloaded equality makes a destroyed GameObject compare equal to null.
                if (key == null)
                {
                    dead.Add(key);
                }
            }

            // Removal happens in a second loop because changing the dictionary while iterating its
            // keys throws.
            foreach (GameObject key in dead)
            {
                drawn.Remove(key);
            }
        }

        private static void Subscribe()
        {
            if (subscribed)
            {
                return;
            }

            subscribed = true;
            ClanClient.DirectoryChanged += Invalidate;
            ClanClient.RosterChanged += Invalidate;
            ClanClient.AccountChanged += Invalidate;
            ClansSettings.Changed += Invalidate;
            // Wrapped in a lambda because SettingChanged passes sender and args, which Invalidate
            // does not take.
            ClansConfig.ShowNameplateEmblems.SettingChanged += (sender, args) => Invalidate();
        }

        private static void Invalidate()
        {
            version++;
        }
    }
}
