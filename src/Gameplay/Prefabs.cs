/*
 * Registers the mod's cloned prefabs once the game's own prefabs exist: two plain totems, a race
 * destination totem with a container, a bare networked placer, one race chest per tier, clan
 * banners and per-biome guild feasts. Init subscribes Register to Jotunn's vanilla-prefab event
 * and subscribes the two Apply methods to settings changes. Register unsubscribes itself when it
 * finishes and is also guarded by a flag. Each totem is cloned from the first existing base in a
 * candidate list and then stripped of its behaviour. Chest weights and feast food values are kept
 * in lists here and rewritten into both the registered item and ObjectDB's prefab whenever the
 * settings change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Clans.Settings;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Clans.Gameplay
{
    internal static class Prefabs
    {
        /// <summary>
        /// Set on the first Register call so that any later call returns at once.
        /// </summary>
        private static bool registered;

        /// <summary>
        /// Grid size of the race destination's container; 8 by 5 gives 40 slots.
        /// </summary>
        internal const int DestinationWidth = 8;
        internal const int DestinationHeight = 5;

        /// <summary>
        /// A linear scan comparing by reference: a null piece, or a piece whose banner failed to
        /// register, gives false.
        /// </summary>
        internal static bool IsBanner(Piece piece)
        {
            if (piece == null) return false;
            foreach (BannerPiece banner in BannerPieces)
                if (banner.Piece == piece) return true;
            return false;
        }

        // Candidate bases for each clone, tried in order; the first that exists is used.
        private static readonly string[] RaceStartBases = { "BossStone_Eikthyr", "piece_chest_wood" };
        /// <summary>
        /// MakeTotem tries each list from left to right, so a plain wooden chest at the end is the
        /// last fallback.
        /// </summary>
        private static readonly string[] WorldBossBases = { "BossStone_Bonemass", "BossStone_Eikthyr", "piece_chest_wood" };
        private static readonly string[] RaceEndBases = { "piece_chest_blackmetal", "piece_chest", "piece_chest_wood" };
        /// <summary>
        /// Unlike the lists above, this one is indexed by tier rather than tried in order.
        /// RegisterChests reads entries 0 to RaceTiers-1, so the array must have at least RaceTiers
        /// entries.
        /// </summary>
        private static readonly string[] ChestBases = { "chest_hildir1", "chest_hildir2", "chest_hildir3" };
        /// <summary>
        /// One entry per tier, in tier order, including copies that failed. This lets
        /// ApplyChestSettings pair index i with settings tier i.
        /// </summary>
        private static readonly List<CustomItem> chests = new List<CustomItem>();

        /// <summary>
        /// Apart from the banner setup, the Apply handlers only loop over lists that Register
        /// fills, so they have no effect until registration has run.
        /// </summary>
        internal static void Init()
        {
            PrefabManager.OnVanillaPrefabsAvailable += Register;
            ClansSettings.Changed += ApplyChestSettings;
            ClansSettings.Changed += ApplyFeastSettings;
            ClanBanner.Init();
        }

        /// <summary>
        /// Builds every prefab in a fixed order: totems, placer, chests, banners, then feasts,
        /// followed by the first application of feast settings.
        /// </summary>
        private static void Register()
        {
            if (registered) return;
            registered = true;

            // One exception stops the remaining steps but is only logged; whatever was already
            // added stays registered.
            try
            {
                GameObject start = MakeTotem(ClansPrefabs.RaceStart, RaceStartBases, false);
                // ClanTotem is added after MakeTotem has stripped the clone, so Strip cannot
                // remove it.
                if (start != null) start.AddComponent<ClanTotem>();

                // The same as the race start, but with the Bonemass stone tried first.
                GameObject boss = MakeTotem(ClansPrefabs.WorldBoss, WorldBossBases, false);
                if (boss != null) boss.AddComponent<ClanTotem>();

                // The race destination keeps its base chest's container, resized and made public.
                GameObject end = MakeTotem(ClansPrefabs.RaceEnd, RaceEndBases, true);
                if (end != null)
                {
                    // Passing true also finds a container on an inactive child. If the base has no
                    // container, a new one is added to the root.
                    Container chest = end.GetComponentInChildren<Container>(true);
                    if (chest == null) chest = end.AddComponent<Container>();
                    chest.m_name = "$clans_race_destination";
                    chest.m_width = DestinationWidth;
                    chest.m_height = DestinationHeight;
                    chest.m_privacy = Container.PrivacySetting.Public;
                    // With this set to false, ward areas are not checked before the container is
                    // used.
                    chest.m_checkGuardStone = false;

                    // RaceChests finds this component with GetComponentInParent to accept chests
                    // of the destination's own race.
                    end.AddComponent<RaceDestination>();
                    AddDestinationTotem(end);
                }

                GameObject placer = MakePlacer();

                // Null entries are skipped, so a totem with no existing base is simply left out.
                foreach (GameObject prefab in new[] { start, boss, end, placer })
                    if (prefab != null)
                        PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));

                RegisterChests();

                foreach (ClansPrefabs.BannerVariant banner in ClansPrefabs.Banners)
                    RegisterBanner(banner);

                foreach (ClansPrefabs.GuildFeastVariant feast in ClansPrefabs.GuildFeasts)
                    RegisterGuildFeast(feast);
                // Applied once here so the settings' food values hold from the start; later edits
                // arrive through ClansSettings.Changed.
                ApplyFeastSettings();
            }
            catch (Exception ex)
            {
                Logger.LogError("Could not register the Clans activity prefabs: " + ex);
            }
            finally
            {
                // Runs even after a failure, so registration is attempted at most once per
                // session.
                PrefabManager.OnVanillaPrefabsAvailable -= Register;
            }
        }

        /// A guild feast registered for one biome, with the food values of its base.
        // cloned Feast prefab handled as a food item Clans feeds the player
        private sealed class GuildFeastPrefab
        {
            /// <summary>
            /// Stored so that ApplyFeastSettings can look up this feast's settings by its biome.
            /// </summary>
            internal ClansPrefabs.GuildFeastVariant Variant;
            internal CustomItem Item;
            /// <summary>
            /// The base's food values, captured before any settings are applied. ApplyFood falls
            /// back to them when the settings give no food.
            /// </summary>
            internal float Health;
            internal float Stamina;
            internal float Eitr;
        }

        /// <summary>
        /// Holds only the feasts that registered successfully.
        /// </summary>
        private static readonly List<GuildFeastPrefab> guildFeasts = new List<GuildFeastPrefab>();

        internal sealed class BannerPiece
        {
            internal Piece Piece;
            internal ClansPrefabs.BannerVariant Variant;
            /// <summary>
            /// The icon the cloned base piece had when the banner was registered.
            /// </summary>
            internal Sprite VanillaIcon;
        }

        /// <summary>
        /// One entry per successfully registered banner, in the order of ClansPrefabs.Banners.
        /// </summary>
        internal static readonly List<BannerPiece> BannerPieces = new List<BannerPiece>();

        /// <summary>
        /// The placer is a child of an inactive holder that survives scene loads, so it never runs
        /// in the scene itself and is only added as a prefab.
        /// </summary>
        private static GameObject MakePlacer()
        {
            GameObject holder = new GameObject("Clans_PrefabHolder");
            // Deactivated before the child is added, so that Awake of the components added below
            // does not run.
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);

            GameObject placer = new GameObject(ClansPrefabs.Placer);
            placer.transform.SetParent(holder.transform, false);
            ZNetView nview = placer.AddComponent<ZNetView>();
            // The same network settings that MakeTotem gives the totems.
            nview.m_persistent = true;
            nview.m_type = ZDO.ObjectType.Default;
            nview.m_distant = false;
            placer.AddComponent<TotemPlacer>();
            return placer;
        }

        /// A totem's clone, made with the first of its candidate bases that exists.
        private static GameObject MakeTotem(string name, string[] bases, bool keepContainer)
        {
            GameObject prefab = null;
            foreach (string basePrefab in bases)
            {
                if (PrefabManager.Instance.GetPrefab(basePrefab) == null) continue;
                prefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
                if (prefab != null) break;
            }
            if (prefab == null)
            {
                Logger.LogError("None of " + string.Join(", ", bases) + " exist; the " + name + " totem is unavailable.");
                return null;
            }

            // The clone is stripped first, then given a ZNetView if its base had none.
            Strip(prefab, keepContainer);
            ZNetView nview = prefab.GetComponent<ZNetView>();
            if (nview == null) nview = prefab.AddComponent<ZNetView>();
            nview.m_persistent = true;
            nview.m_type = ZDO.ObjectType.Default;
            nview.m_distant = false;
            return prefab;
        }

        /// Removes the base's own behaviour and any networked objects parented to it.
        private static void Strip(GameObject prefab, bool keepContainer)
        {
            // Every networked child object is destroyed whole; only the root's own ZNetView
            // survives.
            foreach (ZNetView view in prefab.GetComponentsInChildren<ZNetView>(true))
                if (view.gameObject != prefab)
                    UnityEngine.Object.DestroyImmediate(view.gameObject);

            // Transforms and the root ZNetView are always kept, and a Container is kept when
            // keepContainer is set. Component types not listed below, such as renderers and
            // colliders, survive and keep the base's look.
            foreach (Component component in prefab.GetComponentsInChildren<Component>(true))
            {
                if (component == null) continue;
                if (component is Transform || component is ZNetView) continue;
                if (keepContainer && component is Container) continue;
                if (component is Piece || component is WearNTear || component is Destructible ||
                    component is ItemStand || component is BossStone || component is Hoverable ||
                    component is Interactable || component is Container || component is ImpactEffect)
                    UnityEngine.Object.DestroyImmediate(component);
            }
        }

        /// The stone that stands beside the race destination.
        private const string DestinationTotemBase = "BossStone_Eikthyr";
        /// <summary>
        /// Distance between the destination's left mesh edge and the stone's right mesh edge.
        /// </summary>
        private const float DestinationTotemGap = 0.3f;

        /// Adds a decorative copy of the totem stone as a child of the destination, placed beside its chest.
        private static void AddDestinationTotem(GameObject destination)
        {
            // The stone is a plain child with only meshes and colliders left, so it adds no
            // network object or behaviour of its own.
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(DestinationTotemBase);
            if (basePrefab == null)
            {
                Logger.LogWarning(DestinationTotemBase + " does not exist; the race destination has no totem beside it.");
                return;
            }

            // Measured before the stone is added, so only the destination's own meshes count.
            Vector3 minimum = MeshBounds(destination, destination.transform).min;

            // Placed at the destination's origin first, so the bounds measured below give the
            // stone's extent relative to that origin.
            GameObject totem = UnityEngine.Object.Instantiate(basePrefab, destination.transform, false);
            totem.name = "Clans_DestinationTotem";
            totem.transform.localPosition = Vector3.zero;
            totem.transform.localRotation = Quaternion.identity;

            foreach (ZNetView view in totem.GetComponentsInChildren<ZNetView>(true))
                if (view.gameObject != totem)
                    UnityEngine.Object.DestroyImmediate(view.gameObject);
            // All behaviours are destroyed, walking the array from its last entry.
            MonoBehaviour[] behaviours = totem.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = behaviours.Length - 1; i >= 0; i--)
                if (behaviours[i] != null) UnityEngine.Object.DestroyImmediate(behaviours[i]);
            foreach (Rigidbody body in totem.GetComponentsInChildren<Rigidbody>(true))
                UnityEngine.Object.DestroyImmediate(body);

            Bounds totemBounds = MeshBounds(totem, destination.transform);
            // Example: a destination whose left edge is at -1.0 and a stone reaching 0.5 to the
            // right give -1.0 - 0.3 - 0.5 = -1.8. That is within [-2.0, -0.8], so the stone's
            // right edge ends up at -1.3. A result of -0.6 would be clamped to -0.8.
            float x = Mathf.Clamp(minimum.x - DestinationTotemGap - totemBounds.max.x, -2.0f, -0.8f);
            totem.transform.localPosition = new Vector3(x, 0f, 0f);
        }

        /// The bounds of a clone's renderers, in a given object's coordinates.
        private static Bounds MeshBounds(GameObject of, Transform space)
        {
            Matrix4x4 worldToSpace = space.worldToLocalMatrix;
            Bounds bounds = new Bounds();
            bool found = false;
            foreach (MeshFilter filter in of.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                // Chains mesh-local to world to target space in one matrix.
                Matrix4x4 toSpace = worldToSpace * filter.transform.localToWorldMatrix;
                Bounds local = filter.sharedMesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    // Bit 0 picks the sign of x, bit 1 the sign of y and bit 2 the sign of z. For
                    // example, corner 5 (binary 101) gives (+1, -1, +1).
                    Vector3 direction = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                    Vector3 point = toSpace.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, direction));
                    // The first point seeds the bounds, so the origin is not swept in by the empty
                    // default.
                    if (found) bounds.Encapsulate(point);
                    else { bounds = new Bounds(point, Vector3.zero); found = true; }
                }
            }
            return bounds;
        }

        /// <summary>
        /// A missing base or a failed copy logs an error and leaves this colour out of
        /// BannerPieces.
        /// </summary>
        private static void RegisterBanner(ClansPrefabs.BannerVariant variant)
        {
            if (PrefabManager.Instance.GetPrefab(variant.Base) == null)
            {
                Logger.LogError(variant.Base + " does not exist; the " + variant.Colour + " clan banner is unavailable.");
                return;
            }

            // A CustomPiece clones the base prefab itself and makes it placeable with the hammer; the custom
            // behaviour goes on the prefab it created.
            CustomPiece piece = new CustomPiece(variant.Prefab, variant.Base, "Hammer");
            if (piece.PiecePrefab == null || piece.Piece == null)
            {
                Logger.LogError("Could not copy " + variant.Base + " for the " + variant.Colour + " clan banner.");
                return;
            }

            piece.Piece.m_name = variant.Name;
            piece.Piece.m_description = "$clans_banner_description";
            piece.PiecePrefab.AddComponent<ClanBanner>();
            PieceManager.Instance.AddPiece(piece);

            // The icon is captured here from the finished piece.
            BannerPieces.Add(new BannerPiece { Piece = piece.Piece, Variant = variant, VanillaIcon = piece.Piece.m_icon });
        }

        /// <summary>
        /// Needs a base that has both Feast and ItemDrop. Without one, the biome's feast is skipped
        /// with an information message rather than an error.
        /// </summary>
        private static void RegisterGuildFeast(ClansPrefabs.GuildFeastVariant variant)
        {
            GameObject basePrefab = PrefabManager.Instance.GetPrefab(variant.Base);
            if (basePrefab == null || basePrefab.GetComponent<Feast>() == null || basePrefab.GetComponent<ItemDrop>() == null)
            {
                Logger.LogInfo("This game has no " + variant.Base + "; the " + variant.Biome + " guild feast is not offered.");
                return;
            }

            CustomItem item = new CustomItem(variant.Prefab, variant.Base);
            if (item.ItemDrop == null)
            {
                Logger.LogError("Could not copy " + variant.Base + " for the " + variant.Biome + " guild feast.");
                return;
            }

            // The base's food values are kept as the fallback for when the settings give none.
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            GuildFeastPrefab feast = new GuildFeastPrefab
            {
                Variant = variant,
                Item = item,
                Health = shared.m_food,
                Stamina = shared.m_foodStamina,
                Eitr = shared.m_foodEitr,
            };
            shared.m_name = variant.Name;
            shared.m_description = "$clans_feast_description";

            // The placed feast gets the same name and cannot be deconstructed for resources.
            Piece piece = item.ItemPrefab.GetComponent<Piece>();
            if (piece != null)
            {
                piece.m_name = variant.Name;
                piece.m_description = "$clans_feast_description";
                piece.m_canBeRemoved = false;
                // An empty requirement list means removal gives back no materials.
                piece.m_resources = new Piece.Requirement[0];
            }

            item.ItemPrefab.AddComponent<GuildFeast>();
            ItemManager.Instance.AddItem(item);
            // Added to the list only after the item has been handed to ItemManager.
            guildFeasts.Add(feast);
        }

        /// Food values are re-read whenever the settings change, so an edit takes effect this session.
        private static void ApplyFeastSettings()
        {
            // The settings are read once per call; each feast's definition is looked up by its
            // biome.
            FeastsSettings settings = ClansSettings.Feasts;
            foreach (GuildFeastPrefab feast in guildFeasts)
            {
                // Find may return null, and ApplyFood then uses the captured base values.
                GuildFeastDef definition = settings.Find(feast.Variant.Biome);
                ApplyFood(feast.Item.ItemDrop, feast, definition, settings.FoodMinutes);

                // ObjectDB may hold a different copy of the prefab; it gets the same values.
                GameObject live = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(feast.Variant.Prefab) : null;
                ItemDrop dropped = live != null ? live.GetComponent<ItemDrop>() : null;
                // Applied a second time only when ObjectDB returns a different ItemDrop from the
                // registered one.
                if (dropped != null && dropped != feast.Item.ItemDrop)
                    ApplyFood(dropped, feast, definition, settings.FoodMinutes);
            }
        }

        /// <summary>
        /// The settings' values are used only when a definition exists and its GivesFood is true.
        /// </summary>
        private static void ApplyFood(ItemDrop drop, GuildFeastPrefab feast, GuildFeastDef definition, int minutes)
        {
            if (drop == null) return;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            bool rich = definition != null && definition.GivesFood;
            shared.m_food = rich ? definition.Health : feast.Health;
            shared.m_foodStamina = rich ? definition.Stamina : feast.Stamina;
            shared.m_foodEitr = rich ? definition.Eitr : feast.Eitr;
            // Minutes become seconds with a floor of one minute. For example, 30 gives 1800
            // seconds, while 0 or a negative value gives 60.
            shared.m_foodBurnTime = Mathf.Max(1, minutes) * 60f;
        }

        private static void RegisterChests()
        {
            // Each tier's base comes from the settings when they name a prefab that exists, and
            // from ChestBases otherwise.
            for (int tier = 0; tier < ClansPrefabs.RaceTiers; tier++)
            {
                string basePrefab = ChestBases[tier];
                List<RaceTier> tiers = ClansSettings.Activities.Race.Tiers;
                if (tier < tiers.Count && !string.IsNullOrEmpty(tiers[tier].BasePrefab) && PrefabManager.Instance.GetPrefab(tiers[tier].BasePrefab) != null)
                    basePrefab = tiers[tier].BasePrefab;
                CustomItem item = new CustomItem(ClansPrefabs.RaceChest(tier), basePrefab);
                // A chest that cannot be copied keeps its place, so each later chest stays at its tier's index.
                if (item.ItemDrop == null) { Logger.LogError($"Could not copy {basePrefab} for race chest tier {tier}."); chests.Add(item); continue; }

                ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
                shared.m_name = "$clans_race_chest_" + tier;
                shared.m_description = "$clans_race_chest_description";
                shared.m_teleportable = false;
                shared.m_toolTier = 1000;
                shared.m_maxStackSize = 1;
                shared.m_questItem = false;
                // With this set to false, a dropped chest is not removed by the game's automatic
                // cleanup; RaceChests.Purge removes stale chests instead.
                item.ItemDrop.m_autoDestroy = false;
                ItemManager.Instance.AddItem(item);
                chests.Add(item);
            }
            // Applies the chest weights once the chests exist.
            ApplyChestSettings();
        }

        private static void ApplyChestSettings()
        {
            List<RaceTier> tiers = ClansSettings.Activities.Race.Tiers;
            // Bounded by both counts, so extra settings tiers or extra chests are ignored.
            for (int i = 0; i < chests.Count && i < tiers.Count; i++)
            {
                // Weights below 1 are raised to 1; a setting of 0.5 gives 1.
                ItemDrop live = chests[i].ItemDrop; if (live != null) live.m_itemData.m_shared.m_weight = Mathf.Max(1f, tiers[i].Weight);
                // Before a world is loaded, ObjectDB.instance is null and only the registered copy
                // is updated.
                GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(ClansPrefabs.RaceChest(i)) : null;
                ItemDrop asset = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (asset != null) asset.m_itemData.m_shared.m_weight = Mathf.Max(1f, tiers[i].Weight);
            }
        }
    }
}
