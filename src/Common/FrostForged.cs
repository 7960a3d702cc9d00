/*
 * Creates frost forged moulds and casts and puts the moulds into vanilla loot wherever the vanilla
 * mould they copy can drop. Init binds the config and patches chest default items and on-destroyed
 * drops. Register is called per weapon: it names the mould and cast prefabs, files the weapon
 * under its vanilla mould and adds a foundry conversion from cast to weapon. Once vanilla prefabs
 * are available, the mould and cast are cloned for each weapon registered so far. Later, each loot
 * prefix extends the drop list before loot is rolled.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Clans.Common
{
    internal static class FrostForged
    {
        private const string Section = "Mould Loot";
        private const string FrostFoundry = "piece_FrostFoundry";
        /// <summary>
        /// Cook time of the foundry conversion that turns a cast into its weapon.
        /// </summary>
        private const float CastHardenTime = 50f;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<float> MouldWeight;
        private static bool initialized;
        private static Harmony harmony;

        // Every frost forged weapon registered this session, keyed by its definition.
        private static readonly Dictionary<ItemDefinition, ItemDrop> Weapons = new Dictionary<ItemDefinition, ItemDrop>();

        // The frost forged weapons to follow a vanilla mould into its loot, keyed by the mould.
        private static readonly Dictionary<string, List<ItemDefinition>> WeaponsByVanillaMould = new Dictionary<string, List<ItemDefinition>>();

        // Moulds that could not be found, logged once each rather than on every loot generation.
        private static readonly HashSet<string> MissingMouldsLogged = new HashSet<string>();

        internal static void Init()
        {
            if (initialized)
            {
                return;
            }
            // Set before any binding or patching, so a second call never binds the config or
            // patches twice.
            initialized = true;

            Enabled = ValConfig.BindServerConfig(Section, "EnableMouldLoot", true,
                "Adds the moulds of this mod's frost forged weapons to loot, wherever the vanilla mould "
                + "each one is copied from can be found (chests, trash piles, weapon stands and the like). "
                + "Only loot generated after this is enabled is affected. Moulds of weapons whose crafting "
                + "is disabled are left out.",
                null, false);
            // Multiplies the vanilla mould's weight, so a vanilla weight of 2 with a MouldWeight
            // of 1.5 gives the frost forged mould a weight of 3.
            MouldWeight = ValConfig.BindServerConfig(Section, "MouldWeight", 1f,
                "How often one of this mod's moulds turns up compared to the vanilla mould it is found "
                + "with. 1 makes it as common as that mould, 0 adds none.",
                true, 0f, 5f);

            // Clones need the vanilla items to exist, so they are made only when vanilla prefabs
            // become available.
            PrefabManager.OnVanillaPrefabsAvailable += CreateMouldsAndCasts;
            harmony = new Harmony("BralaDex.Clans.frostforged");
            PatchLoot(typeof(Container), "AddDefaultItems", nameof(AddMouldsToChestLoot));
            PatchLoot(typeof(DropOnDestroyed), "OnDestroyed", nameof(AddMouldsToDestroyedLoot));
        }

        /// <summary>
        /// A missing or failing target is only logged, so one broken loot source leaves the rest of
        /// the mod working.
        /// </summary>
        private static void PatchLoot(System.Type type, string methodName, string prefix)
        {
            try
            {
                MethodInfo method = AccessTools.Method(type, methodName);
                if (method == null)
                {
                    Logger.LogWarning(type.Name + "." + methodName + " not found; frost forged moulds will not be added to that loot.");
                    return;
                }
                // The prefix is looked up by name in this class, and Harmony fills its __instance
                // parameter with the object being patched.
                harmony.Patch(method, prefix: new HarmonyMethod(AccessTools.Method(typeof(FrostForged), prefix)));
            }
            catch (System.Exception e)
            {
                Logger.LogWarning("Could not patch " + type.Name + "." + methodName + " for frost forged mould loot: " + e.Message);
            }
        }

        /// <summary>
        /// Several weapons may share one vanilla mould, so each mould maps to a list of weapons.
        /// </summary>
        internal static void Register(ItemDefinition itemdef, ItemDrop weapon)
        {
            FrostForgedDefinition frost = itemdef.FrostForged;
            frost.MouldPrefab = itemdef.Prefab + "_mold";
            frost.CastPrefab = itemdef.Prefab + "_cast";
            Weapons[itemdef] = weapon;
            if (!WeaponsByVanillaMould.TryGetValue(frost.Mould, out List<ItemDefinition> weapons))
            {
                weapons = new List<ItemDefinition>();
                WeaponsByVanillaMould.Add(frost.Mould, weapons);
            }
            weapons.Add(itemdef);

            ItemManager.Instance.AddItemConversion(new CustomItemConversion(new CookingConversionConfig
            {
                Station = FrostFoundry,
                FromItem = frost.CastPrefab,
                ToItem = itemdef.Prefab,
                CookTime = CastHardenTime
            }));
        }

        private static void CreateMouldsAndCasts()
        {
            // Unsubscribes after the first run, so the clones are added once; weapons registered
            // after this point get no mould or cast.
            PrefabManager.OnVanillaPrefabsAvailable -= CreateMouldsAndCasts;
            foreach (KeyValuePair<ItemDefinition, ItemDrop> entry in Weapons)
            {
                FrostForgedDefinition frost = entry.Key.FrostForged;
                string weapon = entry.Value.m_itemData.m_shared.m_name;
                // The display name is a localization token followed by the weapon's own name
                // token.
                AddCopy(frost.MouldPrefab, frost.Mould, "$item_mold_frostforged " + weapon);
                AddCopy(frost.CastPrefab, frost.Cast, "$item_cast_frostforged " + weapon);
            }
        }

        private static void AddCopy(string prefab, string vanillaPrefab, string name)
        {
            CustomItem copy = new CustomItem(prefab, vanillaPrefab);
            // CustomItem yields no ItemDrop when the vanilla prefab it copies cannot be found.
            if (copy.ItemDrop == null)
            {
                Logger.LogWarning("Vanilla item " + vanillaPrefab + " was not found, " + prefab + " will not be added and its weapon stays craftable without it.");
                return;
            }
            copy.ItemDrop.m_itemData.m_shared.m_name = name;
            ItemManager.Instance.AddItem(copy);
        }

        private static ItemDrop MouldFor(ItemDefinition itemdef, List<DropTable.DropData> loot)
        {
            // A null CraftableCfg means there is no crafting toggle, so the mould still counts as
            // craftable.
            if (itemdef.CraftableCfg != null && !itemdef.CraftableCfg.Value)
            {
                return null;
            }
            string mouldName = itemdef.FrostForged.MouldPrefab;
            // If ObjectDB does not exist yet, the lookup fails like a missing mould. The warning
            // is then used up, but later calls retry the lookup.
            GameObject moldObject = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(mouldName) : null;
            ItemDrop mould = moldObject != null ? moldObject.GetComponent<ItemDrop>() : null;
            if (mould == null)
            {
                if (MissingMouldsLogged.Add(mouldName))
                {
                    Logger.LogWarning("Mould " + mouldName + " was not found, it will not be added to loot.");
                }
                return null;
            }
            // The prefixes write the extended list back into the table, so on a second call the
            // mould is already present and is not added again.
            return loot.Any(entry => entry.m_item == mould.gameObject) ? null : mould;
        }

        // The loot table with the frost forged moulds added, or null when it needs none.
        private static List<DropTable.DropData> WithMoulds(DropTable table)
        {
            if (WeaponsByVanillaMould.Count == 0 || !Enabled.Value || MouldWeight.Value <= 0)
            {
                return null;
            }
            if (table == null || table.m_drops.Count == 0)
            {
                return null;
            }
            List<DropTable.DropData> result = null;
            foreach (DropTable.DropData entry in table.m_drops)
            {
                // Entries are matched by prefab name. Entries with zero weight are skipped because
                // a copy of them could never drop.
                if (entry.m_item == null || entry.m_weight <= 0 || !WeaponsByVanillaMould.TryGetValue(entry.m_item.name, out List<ItemDefinition> weapons))
                {
                    continue;
                }
                foreach (ItemDefinition weapon in weapons)
                {
                    ItemDrop mould = MouldFor(weapon, table.m_drops);
                    if (mould == null)
                    {
                        continue;
                    }
                    if (result == null)
                    {
                        // The copy is made only once a mould is actually added, so a table that
                        // needs nothing keeps its own list and the method returns null.
                        result = new List<DropTable.DropData>(table.m_drops);
                    }
                    // The mould inherits the vanilla entry's stack size and scaling. For example,
                    // a vanilla entry with weight 2 and stack 1–1 at MouldWeight 0.5 yields a
                    // mould entry with weight 1 and stack 1–1.
                    result.Add(new DropTable.DropData
                    {
                        m_item = mould.gameObject,
                        m_stackMin = entry.m_stackMin,
                        m_stackMax = entry.m_stackMax,
                        m_weight = entry.m_weight * MouldWeight.Value,
                        m_dontScale = entry.m_dontScale
                    });
                }
            }
            return result;
        }

        private static void AddMouldsToChestLoot(Container __instance)
        {
            // This runs as a prefix, so the extended list is already in place when the chest rolls
            // its default items.
            List<DropTable.DropData> table = WithMoulds(__instance.m_defaultItems);
            if (table != null)
            {
                __instance.m_defaultItems.m_drops = table;
            }
        }

        private static void AddMouldsToDestroyedLoot(DropOnDestroyed __instance)
        {
            // The list is replaced before OnDestroyed runs, so the extra moulds can already drop
            // from this destruction.
            List<DropTable.DropData> table = WithMoulds(__instance.m_dropWhenDestroyed);
            if (table != null)
            {
                __instance.m_dropWhenDestroyed.m_drops = table;
            }
        }
    }
}
