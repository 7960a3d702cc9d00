/*
 * Registers a batch of custom weapons from an asset bundle with Jotunn and keeps their stats and
 * crafting recipes in step with server-synced config. Definitions are queued with AddDefinition.
 * BatchSetup then binds one config entry per setting (WireConfigDefs), writes the configured stats
 * onto each prefab and registers the items with their bulk and frost forged data (BatchAddItems),
 * and subscribes change handlers (SetupOnChange). Recipe edits go through ResolveOwnedRecipes,
 * which finds the item's own recipe and optional bulk recipe in ObjectDB and remembers them so
 * EnsureRecipeInDB can put them back. Stat and damage-modifier changes reach the local inventory
 * at once and loaded world drops one frame later through a shared queue.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System;

using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = Jotunn.Logger;
namespace Clans.Common
{
    /// <summary>
    /// All state is static, so every instance shares one definition list and one set of caches.
    /// Config entries, prefab edits and change handlers are created only inside BatchSetup, for the
    /// definitions queued before it runs.
    /// </summary>
    internal class JotunBatchLoader
    {
        /// <summary>
        /// Shared by every instance and every static pass. Its order is the order in which items
        /// are bound, registered and reapplied, and BatchSetup can reverse it in place.
        /// </summary>
        internal static List<ItemDefinition> resourceDefinitions = new List<ItemDefinition>();
        /// <summary>
        /// Set by BatchSetup and read by BatchAddItems to load each prefab and icon.
        /// </summary>
        internal static AssetBundle? Assets;
        internal static bool runningQueuedChanges = false;
        /// <summary>
        /// Maps each definition's whitespace-free display name to its prefab name. It is filled in
        /// WireConfigDefs, where a repeated display name makes Dictionary.Add throw.
        /// </summary>
        internal static Dictionary<string, string> AddedItems = new();
        /// <summary>
        /// Prefab names of archery items, collected during BatchAddItems and added to the archery
        /// target's ammo return list once the items are registered.
        /// </summary>
        internal static List<string> ArcheryAmmoToAdd = new ();

        // a bulk recipe is registered under its own name, alongside the normal recipe
        private const string BulkRecipeSuffix = "_Bulk";

        // Config-change world updates that arrive between two frames are collected here and applied
        // in a single pass by DrainWorldUpdates, instead of scanning every loaded ItemDrop per change.
        private static readonly List<KeyValuePair<string, Action<ItemDrop.ItemData>>> pendingWorldUpdates = new();
        /// <summary>
        /// True from the moment a drain coroutine is started until it finishes. Updates queued in
        /// that time join the pending list instead of starting another coroutine.
        /// </summary>
        private static bool worldUpdateScheduled = false;

        // recipe lookup cache, valid only while ReapplyAllRecipeConfig runs; see GetRecipeIndex.
        private static Dictionary<string, int> recipeIndexByName = null;
        /// <summary>
        /// Maps an item prefab name to the first non-bulk recipe that crafts it. It is null outside
        /// the cache window and is set and cleared together with recipeIndexByName.
        /// </summary>
        private static Dictionary<string, int> singleRecipeIndexByItem = null;

        /// <summary>
        /// Lists the strings a damage modifier config entry may take, so the Enum.Parse calls on
        /// those entries receive names of HitData.DamageModifier members.
        /// </summary>
        internal static readonly AcceptableValueList<string> allowedModifiers = new AcceptableValueList<string>(new[]
            {HitData.DamageModifier.Normal.ToString(), HitData.DamageModifier.VeryWeak.ToString(),
            HitData.DamageModifier.Weak.ToString(), HitData.DamageModifier.VeryWeak.ToString(),
            HitData.DamageModifier.Resistant.ToString(), HitData.DamageModifier.VeryResistant.ToString(),
            HitData.DamageModifier.Immune.ToString()
            });

        /// <summary>
        /// Runs the whole setup in order. Config binding comes first, because registration and the
        /// handlers read the bound entries. With reverse_order the shared list is reversed in
        /// place: definitions added as A, B, C are bound and registered as C, B, A. Returns true
        /// once setup completes.
        /// </summary>
        public bool BatchSetup(AssetBundle assetBundle, bool reverse_order = true)
        {
            Assets = assetBundle;
            if (reverse_order)
            {
                resourceDefinitions.Reverse();
            }


            // Binding runs on headless servers too, so the server still has every config entry to
            // synchronize.
            WireConfigDefs();

            // a Null graphics device means a headless server
            bool isHeadless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

            // Frost forged items register on headless servers too: the server's ObjectDB
            // needs the recipes.
            bool hasFrostForged = resourceDefinitions.Any(itemdef => itemdef.FrostForged != null);
            // FrostForged.Init runs before BatchAddItems, which calls FrostForged.Register for
            // each frost forged item.
            if (hasFrostForged)
            {
                FrostForged.Init();
            }

            // A headless server with no frost forged item skips registration and all handlers.
            // Only the config entries bound above exist there.
            if (!isHeadless || hasFrostForged)
            {
                BatchAddItems();
                SetupOnChange();

                // Both handlers need registered prefabs, so they wait for Jotunn's item
                // registration. ReapplyAllRecipeConfig also runs on each configuration sync
                // through OnModConfigsChanged.
                ItemManager.OnItemsRegistered += AddAmmoItemsToArcheryTarget;
                ItemManager.OnItemsRegistered += ReapplyAllRecipeConfig;
                Jotunn.Managers.SynchronizationManager.OnConfigurationSynchronized += OnModConfigsChanged;
            }
            // Saves the config after every entry has been bound, whether or not this machine
            // registered the items.
            ValConfig.Save();
            return true;
        }

        /// <summary>
        /// Only queues the definition; nothing is bound or registered until BatchSetup. Always
        /// returns true.
        /// </summary>
        public bool AddDefinition(ItemDefinition itemdef)
        {
            resourceDefinitions.Add(itemdef);
            return true;
        }

        /// <summary>
        /// Binds every per-item config entry and produces the parsed recipe requirements that
        /// registration uses. All entries for one item share the section "Category - Name" and use
        /// keys prefixed by the display name: a Name of "Iron Mace" gives keys such as
        /// "IronMace-craftable".
        /// </summary>
        private static bool WireConfigDefs()
        {
            foreach (ItemDefinition itemdef in resourceDefinitions)
            {
                if (itemdef.Recipe == null)
                {
                    // A definition without a recipe gets an empty one so the recipe config below
                    // can still be bound.
                    itemdef.Recipe = new RecipeDefinition();
                }
                if (itemdef.Recipe.RecipeItems == null)
                {
                    Logger.LogError($"Item definition '{itemdef.Name}' has no recipe items; it will be registered without a crafting recipe.");
                    // An empty ingredient list gives an empty default recipe string.
                    // ValidateRecipeConfig rejects it, so unless the stored config holds a recipe,
                    // RecipeReqs ends up empty and the item registers without a recipe.
                    itemdef.Recipe.RecipeItems = new List<RecipeIngredient>();
                }
                // Splitting on whitespace with empty entries removed, then joining with no
                // separator, strips all whitespace: "Iron  Mace " becomes "IronMace".
                itemdef.DisplayName = string.Join("", itemdef.Name.Split(default(string[]), StringSplitOptions.RemoveEmptyEntries));
                AddedItems.Add(itemdef.DisplayName, itemdef.Prefab);
                // Each bound entry keeps a value already stored in the config file. The
                // definition's own fields serve only as defaults.
                itemdef.CraftableCfg = ValConfig.BindServerConfig<bool>($"{itemdef.Category} - {itemdef.Name}", $"{itemdef.DisplayName}-craftable", itemdef.Craftable, $"Enable/Disable the crafting recipe for {itemdef.Name}.");
                // The ranges passed here limit the station level to 1 through 4 and the craft
                // amount to 1 through 50.
                itemdef.StationLVLCfg = ValConfig.BindServerConfig<int>($"{itemdef.Category} - {itemdef.Name}", $"{itemdef.DisplayName}-stationRequiredLevel", itemdef.ReqStationlevel, $"Sets the required minimum crafting station level to craft {itemdef.Name}", configIsAdmin: true, 1, 4);
                itemdef.CraftAmountCfg = ValConfig.BindServerConfig<int>($"{itemdef.Category} - {itemdef.Name}", $"{itemdef.DisplayName}-craftAmount", itemdef.CraftAmount, $"Sets the amount of {itemdef.Name} crafted per recipe.", configIsAdmin: true, 1, 50);
                itemdef.CraftedAtCfg = ValConfig.BindServerConfig<string>($"{itemdef.Category} - {itemdef.Name}", $"{itemdef.DisplayName}-craftedAt", itemdef.CraftedAt, $"Sets the crafting station for {itemdef.Name}.");
                // Only stats marked Configurable get an entry; the rest are written from
                // Default_value during BatchAddItems. Int stats bind an int entry with the float
                // default, min and max truncated, so a default of 3.9 binds as 3.
                foreach (var stat_map in itemdef.ModifableStats)
                {
                    if (stat_map.Value.Configurable)
                    {
                        if (stat_map.Value.IsInt)
                        {
                            stat_map.Value.CfgInt = ValConfig.BindServerConfig<int>($"{itemdef.Category} - {itemdef.Name}", $"{itemdef.DisplayName}-{stat_map.Key}", (int)stat_map.Value.Default_value, $"Value for {stat_map.Key} on {itemdef.Name}", configIsAdmin: true, (int)stat_map.Value.Min, (int)stat_map.Value.Max);
                        }
                        else
                        {
                            stat_map.Value.Cfg = ValConfig.BindServerConfig<float>($"{itemdef.Category} - {itemdef.Name}", $"{itemdef.DisplayName}-{stat_map.Key}", stat_map.Value.Default_value, $"Value for {stat_map.Key} on {itemdef.Name}", configIsAdmin: true, stat_map.Value.Min, stat_map.Value.Max);
                        }

                    }
                }
                // Each damage modifier entry is limited to allowedModifiers and defaults to the
                // definition's modifier name.
                if (itemdef.DamageMods != null)
                {
                    foreach (var dmgmod_map in itemdef.DamageMods)
                    {
                        dmgmod_map.Value.DmgModCfg = ValConfig.BindServerConfig<string>($"{itemdef.Category} - {itemdef.Name}", $"{itemdef.DisplayName}-{dmgmod_map.Key}-DamageModifier", dmgmod_map.Value.DamageModifier.ToString(), $"Damage modifier for {dmgmod_map.Key} on {itemdef.Name}", allowedModifiers, configIsAdmin: true);
                    }
                }


                // Display defaults
                string frostforgedNote = itemdef.FrostForged != null
                    ? $" {itemdef.Name} is frost forged: the amounts make its cast, which the Frost Foundry hardens into the weapon, and its mould is required on top of what is listed here."
                    : "";
                // The default recipe string is built from RecipeItems. A fresh config therefore
                // shows the built-in recipe in the same pipe-and-comma format that the parser
                // expects.
                itemdef.Recipe.RecipeConfig = ValConfig.BindServerConfig<string>($"{itemdef.Category} - {itemdef.Name}", $"{itemdef.DisplayName}-recipe", BuildStringRecipeFromItemDef(itemdef), $"Recipe for {itemdef.Name}. Should be in the format of Prefab,Amount,AmountPerLevel|Prefab,Amount,AmountPerLevel eg: Wood,12,2|Stone,2,0{frostforgedNote}");
                // When the stored recipe is malformed, registration falls back to the built-in
                // ingredients. The bad config value itself stays as it is.
                if (!ValidateRecipeConfig(itemdef))
                {
                    BuildRecipeReqsFromDefault(itemdef);
                }

                // Frost forged items keep only their single recipe. The multiplier is zeroed, so
                // no bulk entry is bound and BulkMultiplier reads 0.
                if (itemdef.FrostForged != null && itemdef.Recipe.BulkMultiplier > 1)
                {
                    Logger.LogWarning($"{itemdef.Name} is frost forged, so its bulk recipe is ignored.");
                    itemdef.Recipe.BulkMultiplier = 0;
                }

                // The bulk entry exists only for multipliers above 1, and its range starts at 2.
                // Items without it are read through the plain field by BulkMultiplier.
                if (itemdef.Recipe.BulkMultiplier > 1)
                {
                    itemdef.Recipe.BulkMultiplierCfg = ValConfig.BindServerConfig<int>(
                        $"{itemdef.Category} - {itemdef.Name}", $"{itemdef.DisplayName}-bulkRecipeMultiplier", itemdef.Recipe.BulkMultiplier,
                        $"How many {itemdef.Name} the bulk recipe crafts at once, and the factor it multiplies every ingredient cost by. The bulk recipe otherwise follows the recipe above.",
                        configIsAdmin: true, 2, 50);
                }

                // Runs after every entry of this item is bound, so all of them exist when it is
                // called.
                ItemConfigDrawer.Attach(itemdef);
            }
            return true;
        }

        /// <summary>
        /// Wires each bound entry to the code that applies it at runtime. Each handler only
        /// schedules work with ConfigChangeDebouncer, keyed by its own entry. The scheduled work
        /// reads the entry's value when it runs, not the value at the time of the event. Always
        /// returns true.
        /// </summary>
        private bool SetupOnChange()
        {
            // Subscribe to every configuration-change event for each item.
            // Handlers are debounced per setting through ConfigChangeDebouncer.
            foreach (ItemDefinition itemdef in resourceDefinitions)
            {
                // These four settings only rewrite ObjectDB recipes, so they need no pass over the
                // inventory or world drops.
                itemdef.CraftableCfg.SettingChanged += (a, b) => ConfigChangeDebouncer.Schedule(itemdef.CraftableCfg, () => EnableDisableItemInDB(itemdef, itemdef.CraftableCfg.Value));
                itemdef.StationLVLCfg.SettingChanged += (a, b) => ConfigChangeDebouncer.Schedule(itemdef.StationLVLCfg, () => ModifyItemRecipeLevel(itemdef, itemdef.StationLVLCfg.Value));
                itemdef.CraftedAtCfg.SettingChanged += (a, b) => ConfigChangeDebouncer.Schedule(itemdef.CraftedAtCfg, () => ModifyItemRecipeCraftedAt(itemdef));
                itemdef.CraftAmountCfg.SettingChanged += (a, b) => ConfigChangeDebouncer.Schedule(itemdef.CraftAmountCfg, () => ModifyItemRecipeCraftAmount(itemdef, itemdef.CraftAmountCfg.Value));
                foreach (var stat in itemdef.ModifableStats)
                {
                    if (stat.Value.Configurable)
                    {
                        // Since C# 5 each foreach iteration has its own stat variable, so every
                        // lambda captures its own stat. The int and float handlers differ only in
                        // which entry they read.
                        if (stat.Value.IsInt)
                            stat.Value.CfgInt.SettingChanged += (sender, args) => ConfigChangeDebouncer.Schedule(stat.Value.CfgInt, () =>
                            {
                                // exit if not in a game
                                if (ZNet.instance == null || !ZNet.instance.enabled) return;
                                // Default_value is overwritten with the new value, so both
                                // callbacks below and any later read of Default_value see the
                                // configured number.
                                stat.Value.Default_value = stat.Value.CfgInt.Value;
                                // update player inventory
                                UpdateItemInPlayerInventory(itemdef.Prefab, item => ItemDataConfigModifier(stat.Key, stat.Value.Default_value,item));
                                // delayed update loaded worlds (see DrainWorldUpdates)
                                EnqueueWorldUpdate(itemdef.Prefab, item => ItemDataConfigModifier(stat.Key, stat.Value.Default_value,item));
                            });
                        else
                            stat.Value.Cfg.SettingChanged += (sender, args) => ConfigChangeDebouncer.Schedule(stat.Value.Cfg, () =>
                            {
                                // exit if not in a game
                                if (ZNet.instance == null || !ZNet.instance.enabled) return;
                                // Same flow as the int handler: the inventory is updated at once
                                // and world drops on the next drained pass, both with the stored
                                // float.
                                stat.Value.Default_value = stat.Value.Cfg.Value;
                                // update player inventory
                                UpdateItemInPlayerInventory(itemdef.Prefab, item => ItemDataConfigModifier(stat.Key, stat.Value.Default_value,item));
                                // delayed update loaded worlds (see DrainWorldUpdates)
                                EnqueueWorldUpdate(itemdef.Prefab, item => ItemDataConfigModifier(stat.Key, stat.Value.Default_value,item));
                            });
                    }
                }
                // At runtime a recipe edit that fails to parse is ignored, and the live recipes
                // keep their last valid costs. ValidateRecipeConfig logs a warning for every
                // malformed value except an empty part.
                itemdef.Recipe.RecipeConfig.SettingChanged += (sender, args) => ConfigChangeDebouncer.Schedule(itemdef.Recipe.RecipeConfig, () =>
                {
                    if (ValidateRecipeConfig(itemdef))
                    {
                        ModifyItemRecipeInODB(itemdef);
                    }
                });
                // Only items whose multiplier was above 1 at bind time have this entry. A config
                // change can resize the bulk recipe but never creates or removes it.
                if (itemdef.Recipe.BulkMultiplierCfg != null)
                {
                    itemdef.Recipe.BulkMultiplierCfg.SettingChanged += (a, b) => ConfigChangeDebouncer.Schedule(itemdef.Recipe.BulkMultiplierCfg, () =>
                    {
                        // Costs are rescaled through ModifyItemRecipeInODB, which multiplies each
                        // bulk cost by the new multiplier.
                        if (ValidateRecipeConfig(itemdef))
                        {
                            ModifyItemRecipeInODB(itemdef);
                        }
                        // the bulk recipe's amount depends on the multiplier, so it is recomputed here
                        ModifyItemRecipeCraftAmount(itemdef, itemdef.CraftAmountCfg.Value);
                    });
                }

                // Damage modifier changes follow the same path as stats: inventory now, world
                // drops later.
                if (itemdef.DamageMods != null) // not exactly part of stats but runs well and i didnt know a better place to put it
                {
                    foreach (var dmgmod in itemdef.DamageMods)
                    {
                        dmgmod.Value.DmgModCfg.SettingChanged += (a, b) => ConfigChangeDebouncer.Schedule(dmgmod.Value.DmgModCfg, () =>
                        {
                            // exit if not in a game
                            if (ZNet.instance == null || !ZNet.instance.enabled) return;
                            // The entry is limited to allowedModifiers, so Enum.Parse receives a
                            // member name of HitData.DamageModifier.
                            var modifier = (HitData.DamageModifier)Enum.Parse(typeof(HitData.DamageModifier), dmgmod.Value.DmgModCfg.Value);
                            // update player inventory
                            UpdateItemInPlayerInventory(itemdef.Prefab, item => SetItemDamageModifier(modifier, dmgmod.Key, item));
                            // delayed update loaded worlds (see DrainWorldUpdates)
                            EnqueueWorldUpdate(itemdef.Prefab, item => SetItemDamageModifier(modifier, dmgmod.Key, item));
                        });
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Re-derives every recipe this batch owns from the server-synced config, and refreshes
        /// the player's known recipes. Called when Jotunn has registered the items and whenever
        /// the configuration is synchronized.
        /// </summary>
        private static void ReapplyAllRecipeConfig()
        {
            // Returns early when ObjectDB or its recipe list is missing, since there are no
            // recipes to edit.
            if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null)
            {
                return;
            }

            // lookups below are a few per item and would be a full scan of m_recipes each
            BuildRecipeIndexCache();
            try
            {
                // Missing recipes are restored first so the edits below find them. A stored recipe
                // that fails to parse leaves the previous costs in place, while level, station,
                // amount and craftable state are still applied.
                foreach (var itemdef in resourceDefinitions)
                {
                    EnsureRecipeInDB(itemdef);
                    if (ValidateRecipeConfig(itemdef))
                    {
                        ModifyItemRecipeInODB(itemdef);
                    }
                    ModifyItemRecipeLevel(itemdef, itemdef.StationLVLCfg.Value);
                    ModifyItemRecipeCraftedAt(itemdef);
                    ModifyItemRecipeCraftAmount(itemdef, itemdef.CraftAmountCfg.Value);
                    EnableDisableItemInDB(itemdef, itemdef.CraftableCfg.Value);
                }
            }
            finally
            {
                // The cache is cleared in finally so that no later GetRecipeIndex call trusts
                // indices that would go stale once the recipe list changes outside this pass.
                recipeIndexByName = null;
                singleRecipeIndexByItem = null;
            }

            // refresh the local player's recipe list (no-op while no Player exists, e.g. at the main menu)
            if (Player.m_localPlayer != null)
            {
                // Runs once per pass, after every item has been reapplied, so the new craftable
                // states and stations show in the player's recipe list.
                Player.m_localPlayer.UpdateKnownRecipesList();
            }
        }

        /// <summary>
        /// Ignores synchronization events for other plugins; runs the re-apply when our configs
        /// are in the updated set, or when the event carries no GUID list at all.
        /// </summary>
        private static void OnModConfigsChanged(object sender, Jotunn.Utils.ConfigurationSynchronizationEventArgs e)
        {
            // A null or empty GUID list counts as a match. A list naming only other plugins
            // returns early: ["other.mod"] is skipped, while an empty list reapplies.
            if (e.UpdatedPluginGUIDs != null && e.UpdatedPluginGUIDs.Count > 0
                && !e.UpdatedPluginGUIDs.Contains("BralaDex.Clans"))
            {
                return;
            }
            ReapplyAllRecipeConfig();
        }

        /// <summary>
        /// Loads each prefab, writes its configured stats and damage modifiers onto the prefab's
        /// ItemData, then registers it with Jotunn, with a recipe when it has requirements. Because
        /// the edits land on the prefab before registration, the registered item carries the
        /// configured values from the start. Always returns true.
        /// </summary>
        private static bool BatchAddItems()
        {
            foreach (ItemDefinition itemdef in resourceDefinitions)
            {
                // Prefabs are loaded from Assets/Custom/Weapons/<Category>/<Prefab>.prefab and
                // icons from Assets/Custom/Icons/<Icon>.png.
                GameObject prefab = Assets.LoadAsset<GameObject>($"Assets/Custom/Weapons/{itemdef.Category}/{itemdef.Prefab}.prefab");
                // a missing icon asset is fine, the prefab keeps its own icon
                Sprite icon = string.IsNullOrEmpty(itemdef.Icon) ? null : Assets.LoadAsset<Sprite>("Assets/Custom/Icons/" + itemdef.Icon + ".png");
                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();

                // Write the configured stat values onto the weapon
                foreach (var stat in itemdef.ModifableStats)
                {
                    // Non-configurable stats use Default_value. Configurable ones read the bound
                    // entry, so a value stored in the config file wins over the definition's
                    // default.
                    if (!stat.Value.Configurable)
                    {
                        // Non Configurable deifinitions still need to be written to the weapon
                        ItemDataConfigModifier(stat.Key, stat.Value.Default_value, itemDrop.m_itemData);
                    }
                    else
                    {
                        if (stat.Value.IsInt)
                        {
                            ItemDataConfigModifier(stat.Key, stat.Value.CfgInt.Value, itemDrop.m_itemData);
                        }
                        else
                        {
                            ItemDataConfigModifier(stat.Key, stat.Value.Cfg.Value, itemDrop.m_itemData);
                        }
                    }
                }
                // Only configurable modifiers are written here, and an entry that was never bound
                // is skipped.
                if (itemdef.DamageMods != null)
                {
                    foreach (var dmgmod in itemdef.DamageMods)
                    {
                        if (dmgmod.Value.Configurable)
                        {
                            if (dmgmod.Value.DmgModCfg == null) continue;
                            SetItemDamageModifier((HitData.DamageModifier)Enum.Parse(typeof(HitData.DamageModifier), dmgmod.Value.DmgModCfg.Value), dmgmod.Key, itemDrop.m_itemData);
                        }
                        // Non configureable will be factored into the prefab
                    }
                }

                // a missing icon asset is not fatal, the item keeps its prefab's own icon
                if (icon == null)
                {
                    // When the prefab has no icons either, the item is skipped entirely: it is not
                    // registered, not added to the archery list and not frost forged.
                    Sprite[] existing = itemDrop.m_itemData.m_shared.m_icons;
                    if (existing == null || existing.Length == 0)
                    {
                        Logger.LogWarning($"{itemdef.Name} has no icon in the asset bundle and none on the {itemdef.Prefab} prefab, it will not be added. Export the icon and rebuild the asset bundle.");
                        continue;
                    }
                    Logger.LogDebug($"No icon loaded from the asset bundle for {itemdef.Name}, using the icon on the {itemdef.Prefab} prefab.");
                }

                // a recipe with no entries registers the item without a recipe
                if (itemdef.Recipe.RecipeReqs == null || itemdef.Recipe.RecipeReqs.Count == 0)
                {
                    // This branch also covers a recipe config that fell back to an empty
                    // ingredient list in WireConfigDefs. No bulk recipe is added in this branch.
                    Logger.LogError($"Item '{itemdef.Name}' has no valid recipe requirements; registering it without a crafting recipe.");
                    if (icon != null)
                    {
                        // No ItemConfig carries the icon in this branch, so it is set on the
                        // shared item data directly.
                        itemDrop.m_itemData.m_shared.m_icons = new Sprite[]
                        {
                            icon
                        };
                    }
                    ItemManager.Instance.AddItem(new CustomItem(prefab, fixReference: true));
                }
                else
                {
                    // Amount, station and level come from the bound entries, so the item registers
                    // with the configured recipe. ReapplyAllRecipeConfig rewrites it in ObjectDB
                    // once registration completes.
                    ItemConfig itemConfig = new ItemConfig
                    {
                        Amount = itemdef.CraftAmountCfg.Value,
                        CraftingStation = itemdef.CraftedAtCfg.Value ?? "",
                        MinStationLevel = itemdef.StationLVLCfg.Value,
                        Enabled = true,
                        Requirements = itemdef.Recipe.RecipeReqs.ToArray()
                    };

                    // Jotunn receives either the bundle icon or the prefab's existing icons. The
                    // check above guarantees those are non-empty when no bundle icon loaded.
                    itemConfig.Icons = icon != null ? new Sprite[] { icon } : itemDrop.m_itemData.m_shared.m_icons;

                    ItemManager.Instance.AddItem(new CustomItem(prefab, fixReference: true, itemConfig));
                    // The bulk recipe is added only alongside a real recipe. BulkMultiplier is 0
                    // for frost forged items, so they never get one.
                    if (BulkMultiplier(itemdef) > 1)
                    {
                        AddBulkRecipe(itemdef);
                    }
                }

                // Skipped items never reach this point, so only registered items are collected.
                if (itemdef.Category == Category.Archery)
                {
                    ArcheryAmmoToAdd.Add(itemdef.Prefab);
                }

                // Frost forged registration comes after the item has been handed to Jotunn.
                if (itemdef.FrostForged != null)
                {
                    FrostForged.Register(itemdef, itemDrop);
                }
            }
            return true;
        }

        /// <summary>
        /// Registers a bulk recipe: a second recipe for the same item, under the name
        /// Recipe_<prefab>_Bulk, whose every ingredient cost is the single recipe's cost multiplied by
        /// the bulk multiplier and whose item amount is that many times the configured craft amount.
        /// </summary>
        private static void AddBulkRecipe(ItemDefinition itemdef)
        {
            // Example: Wood,12,2 with multiplier 10 and a craft amount of 3 gives a bulk recipe
            // that costs 120 Wood plus 20 per level and crafts 30.
            int multiplier = BulkMultiplier(itemdef);
            var reqs = new List<Jotunn.Configs.RequirementConfig>();
            foreach (var req in itemdef.Recipe.RecipeReqs)
            {
                reqs.Add(new Jotunn.Configs.RequirementConfig
                {
                    Item = req.Item,
                    Amount = req.Amount * multiplier,
                    AmountPerLevel = req.AmountPerLevel * multiplier,
                    Recover = req.Recover
                });
            }
            // The bulk recipe uses the crafted-at station for both crafting and repair, like
            // ModifyItemRecipeCraftedAt, which sets both on each owned recipe.
            ItemManager.Instance.AddRecipe(new CustomRecipe(new RecipeConfig
            {
                Name = BulkRecipeName(itemdef),
                Item = itemdef.Prefab,
                Amount = itemdef.CraftAmountCfg.Value * multiplier,
                CraftingStation = itemdef.CraftedAtCfg.Value,
                RepairStation = itemdef.CraftedAtCfg.Value,
                MinStationLevel = itemdef.StationLVLCfg.Value,
                Enabled = true,
                Requirements = reqs.ToArray()
            }));
        }

        /// <summary>
        /// Maps each ItemStat onto its field in the item's shared data. A null item is ignored, and
        /// a stat with no mapping only logs a warning.
        /// </summary>
        private static void ItemDataConfigModifier(ItemStat target_attribute, float updatedValue, ItemDrop.ItemData itemData)
        {
            if (itemData == null) return;
            switch (target_attribute)
            {
                // Base damages go to m_damages, and the matching per_level stats go to
                // m_damagesPerLevel.
                case ItemStat.slash:
                    itemData.m_shared.m_damages.m_slash = updatedValue;
                    break;
                case ItemStat.slash_per_level:
                    itemData.m_shared.m_damagesPerLevel.m_slash = updatedValue;
                    break;
                case ItemStat.blunt:
                    itemData.m_shared.m_damages.m_blunt = updatedValue;
                    break;
                case ItemStat.blunt_per_level:
                    itemData.m_shared.m_damagesPerLevel.m_blunt = updatedValue;
                    break;
                case ItemStat.pierce:
                    itemData.m_shared.m_damages.m_pierce = updatedValue;
                    break;
                case ItemStat.pierce_per_level:
                    itemData.m_shared.m_damagesPerLevel.m_pierce = updatedValue;
                    break;
                case ItemStat.pickaxe:
                    itemData.m_shared.m_damages.m_pickaxe = updatedValue;
                    break;
                case ItemStat.pickaxe_per_level:
                    itemData.m_shared.m_damagesPerLevel.m_pickaxe = updatedValue;
                    break;
                case ItemStat.chop:
                    itemData.m_shared.m_damages.m_chop = updatedValue;
                    break;
                case ItemStat.chop_per_level:
                    itemData.m_shared.m_damagesPerLevel.m_chop = updatedValue;
                    break;

                case ItemStat.attack_force:
                    itemData.m_shared.m_attackForce = updatedValue;
                    break;
                case ItemStat.secondary_attack_force_multiply:
                    itemData.m_shared.m_secondaryAttack.m_forceMultiplier = updatedValue;
                    break;
                case ItemStat.primary_attack_force_multiply:
                    itemData.m_shared.m_attack.m_forceMultiplier = updatedValue;
                    break;

                case ItemStat.fire:
                    itemData.m_shared.m_damages.m_fire = updatedValue;
                    break;
                case ItemStat.fire_per_level:
                    itemData.m_shared.m_damagesPerLevel.m_fire = updatedValue;
                    break;
                case ItemStat.lightning:
                    itemData.m_shared.m_damages.m_lightning = updatedValue;
                    break;
                case ItemStat.lightning_per_level:
                    itemData.m_shared.m_damagesPerLevel.m_lightning = updatedValue;
                    break;
                case ItemStat.frost:
                    itemData.m_shared.m_damages.m_frost = updatedValue;
                    break;
                case ItemStat.frost_per_level:
                    itemData.m_shared.m_damagesPerLevel.m_frost = updatedValue;
                    break;
                case ItemStat.poison:
                    itemData.m_shared.m_damages.m_poison = updatedValue;
                    break;
                case ItemStat.poison_per_level:
                    itemData.m_shared.m_damagesPerLevel.m_poison = updatedValue;
                    break;
                case ItemStat.spirit:
                    itemData.m_shared.m_damages.m_spirit = updatedValue;
                    break;
                case ItemStat.spirit_per_level:
                    itemData.m_shared.m_damagesPerLevel.m_spirit = updatedValue;
                    break;

                case ItemStat.block_armor:
                    itemData.m_shared.m_blockPower = updatedValue;
                    break;
                case ItemStat.block_armor_per_level:
                    itemData.m_shared.m_blockPowerPerLevel = updatedValue;
                    break;
                case ItemStat.parry:
                    itemData.m_shared.m_timedBlockBonus = updatedValue;
                    break;
                case ItemStat.block_force:
                    itemData.m_shared.m_deflectionForce = updatedValue;
                    break;
                case ItemStat.block_force_per_level:
                    itemData.m_shared.m_deflectionForcePerLevel = updatedValue;
                    break;

                case ItemStat.primary_attack_stamina:
                    itemData.m_shared.m_attack.m_attackStamina = updatedValue;
                    break;
                case ItemStat.primary_attack_eitr:
                    itemData.m_shared.m_attack.m_attackEitr = updatedValue;
                    break;
                case ItemStat.primary_attack_flat_health_cost:
                    itemData.m_shared.m_attack.m_attackHealth = updatedValue;
                    break;
                case ItemStat.primary_attack_percent_health_cost:
                    itemData.m_shared.m_attack.m_attackHealthPercentage = updatedValue;
                    break;
                case ItemStat.primary_attack_health_returned:
                    itemData.m_shared.m_attack.m_attackHealthReturnHit = updatedValue;
                    break;
                case ItemStat.primary_attack_damage_bonus_per_missing_hp:
                    itemData.m_shared.m_attack.m_damageMultiplierPerMissingHP = updatedValue;
                    break;

                // Projectile count is an int field, so the float is truncated toward zero: 2.7
                // gives 2.
                case ItemStat.primary_attack_projectile_count:
                    itemData.m_shared.m_attack.m_projectiles = (int)updatedValue;
                    break;

                case ItemStat.secondary_attack_stamina:
                    itemData.m_shared.m_secondaryAttack.m_attackStamina = updatedValue;
                    break;
                case ItemStat.secondary_attack_eitr:
                    itemData.m_shared.m_secondaryAttack.m_attackEitr = updatedValue;
                    break;
                case ItemStat.secondary_attack_flat_health_cost:
                    itemData.m_shared.m_secondaryAttack.m_attackHealth = updatedValue;
                    break;
                case ItemStat.secondary_attack_percent_health_cost:
                    itemData.m_shared.m_secondaryAttack.m_attackHealthPercentage = updatedValue;
                    break;

                case ItemStat.movement_speed:
                    itemData.m_shared.m_movementModifier = updatedValue;
                    break;

                case ItemStat.bow_draw_speed:
                    itemData.m_shared.m_attack.m_drawDurationMin = updatedValue;
                    break;
                case ItemStat.crossbow_reload_speed:
                    itemData.m_shared.m_attack.m_reloadTime = updatedValue;
                    break;
                case ItemStat.crossbow_reload_stamina_drain:
                    itemData.m_shared.m_attack.m_reloadStaminaDrain = updatedValue;
                    break;
                case ItemStat.draw_stamina_drain:
                    itemData.m_shared.m_attack.m_drawStaminaDrain = updatedValue;
                    break;
                case ItemStat.projectile_velocity:
                    itemData.m_shared.m_attack.m_projectileVel = updatedValue;
                    break;
                case ItemStat.projectile_accuracy_max:
                    // The value is configured as accuracy but stored inverted: the game field
                    // takes 100 minus the value, so 85 becomes 15 and 100 becomes 0.
                    itemData.m_shared.m_attack.m_projectileAccuracy = 100f - updatedValue;
                    break;

                case ItemStat.durability:
                    itemData.m_shared.m_maxDurability = updatedValue;
                    break;
                case ItemStat.durability_per_level:
                    itemData.m_shared.m_durabilityPerLevel = updatedValue;
                    break;

                case ItemStat.max_item_level:
                    // Max quality and tool tier are ints as well, so 3.5 is stored as 3.
                    itemData.m_shared.m_maxQuality = (int)updatedValue;
                    break;
                case ItemStat.tool_level:
                    itemData.m_shared.m_toolTier = (int)updatedValue;
                    break;

                // The item is left as it was for this stat only.
                default:
                    Logger.LogWarning($"Unknown item stat {target_attribute} for {itemData.m_shared.m_name}");
                    break;
            }
        }

        // Parses the recipe config into requirements; returns false when it is malformed
        private static bool ValidateRecipeConfig(ItemDefinition itemdef)
        {
            // Prefabname,amount,amounntperlvl|prefabname,amount,amountperlvl
            List<RequirementConfig> reqList = new List<RequirementConfig>();
            // On success the parsed list replaces RecipeReqs. On any failure RecipeReqs is left
            // untouched, so the last valid or default list stays in use. "Wood,12,2|Stone,2,0"
            // yields two requirements, while "Wood,12" fails the three-part check.
            try
            {
                string[] recipes = itemdef.Recipe.RecipeConfig.Value.Split('|');
                foreach (string recipe in recipes)
                {
                    string[] recipeParts = recipe.Split(',');
                    // A part with no comma, including the empty string, fails without a warning.
                    // An empty recipe value or a trailing "|" therefore rejects the whole recipe.
                    if (recipeParts.Length == 1)
                    {
                        // empty
                        return false;
                    }
                    if (recipeParts.Length != 3)
                    {
                        Logger.LogWarning($"Invalid ({itemdef.Name}) recipe config detected: {recipe}. Needs three entries eg: Wood,1,1");
                        return false;
                    }

                    // Item names are used exactly as written, spaces included. int.Parse throws on
                    // non-numbers such as "Wood,x,1", and the catch turns that into a warning and
                    // a false result.
                    var req = new RequirementConfig()
                    {
                        // Our resource name
                        Item = recipeParts[0],
                        // Amount it wants
                        Amount = int.Parse(recipeParts[1]),
                        // amount it wants per each upgrade level
                        AmountPerLevel = int.Parse(recipeParts[2])
                    };

                    reqList.Add(req);
                }
                itemdef.Recipe.RecipeReqs = reqList;
                return true;
            }
            catch
            {
                Logger.LogWarning($"Recipe is Invalid. Should have the format of Wood,1,1|Stone,2,0 - Prefab,cost,upgrade.");
                return false;
            }
        }

        /// <summary>
        /// Used when the stored recipe string does not parse, so registration still gets the
        /// built-in ingredients, with UpgradeCost as the per-level amount.
        /// </summary>
        private static void BuildRecipeReqsFromDefault(ItemDefinition itemdef)
        {
            var reqList = new List<RequirementConfig>();
            foreach (var entry in itemdef.Recipe.RecipeItems)
            {
                RequirementConfig req = new RequirementConfig()
                {
                    // Our resource name
                    Item = entry.Prefab,
                    // Amount it wants
                    Amount = entry.Amount,
                    // amount it wants per each upgrade level
                    AmountPerLevel = entry.UpgradeCost
                };
                reqList.Add(req);
            }
            itemdef.Recipe.RecipeReqs = reqList;
        }

        // Build the Config Entry
        private static string BuildStringRecipeFromItemDef(ItemDefinition itemdef)
        {
            // Produces the Prefab,Amount,UpgradeCost format that ValidateRecipeConfig parses:
            // ingredients Wood 12/2 and Stone 2/0 give "Wood,12,2|Stone,2,0", and no ingredients
            // give an empty string.
            var recipeParts = new List<string>();

            foreach (var entry in itemdef.Recipe.RecipeItems)
            {
                string part = $"{entry.Prefab},{entry.Amount},{entry.UpgradeCost}";
                recipeParts.Add(part);
            }
            return string.Join("|", recipeParts);
        }

        // Crafted at is a CraftingStation object NOT a string, it needs to be a prefab
        // with the CraftingStation component.
        // Each owned recipe gets the station, the bulk recipe included.
        private static bool ModifyItemRecipeCraftedAt(ItemDefinition itemdef)
        {
            // Returns false when no owned recipe is found, or when the configured prefab is
            // missing or has no CraftingStation. In both cases every recipe's station stays
            // unchanged.
            var owned = ResolveOwnedRecipes(itemdef, "crafting station");
            if (owned.Count == 0)
            {
                return false;
            }
            CraftingStation station = PrefabManager.Instance.GetPrefab(itemdef.CraftedAtCfg.Value)?.GetComponent<CraftingStation>();
            if (station == null)
            {
                Logger.LogWarning("Crafting Station " + itemdef.CraftedAtCfg.Value + " prefab not found, or does not have a crafting station componet.");
                return false;
            }
            foreach (var entry in owned)
            {
                entry.Key.m_craftingStation = station;
                entry.Key.m_repairStation = station;
            }
            // The frost forged cast recipe copies the tool's stations, so it is synced after they
            // change.
            SyncFrostForgedRecipes(itemdef);
            return true;
        }

        private static void ModifyItemRecipeInODB(ItemDefinition itemdef)
        {
            // Recipes are resolved before costs are built, so an item whose recipe is missing
            // returns without looking up any ingredient.
            var owned = ResolveOwnedRecipes(itemdef, "recipe");
            if (owned.Count == 0)
            {
                return;
            }

            // the cost list is built once; each recipe gets its scaled copy
            var reqList = new List<Piece.Requirement>();
            foreach (var entry in itemdef.Recipe.RecipeReqs)
            {
                // An unknown ingredient ends the update before any recipe is touched, so recipes
                // never receive a partial cost list.
                GameObject requirement = ObjectDB.instance.GetItemPrefab(entry.Item);
                if (requirement == null)
                {
                    Logger.LogWarning($"Recipe of {itemdef.Prefab} has an invalid requirement {entry.Item}.");
                    return;
                }
                reqList.Add(new Piece.Requirement
                {
                    m_resItem = requirement.GetComponent<ItemDrop>(),
                    m_amount = entry.Amount,
                    m_amountPerLevel = entry.AmountPerLevel
                });
            }

            foreach (var entry in owned)
            {
                // Each recipe gets its own array, scaled by its multiplier: 1 for the single
                // recipe and the bulk multiplier for the bulk one. The two never share requirement
                // objects.
                entry.Key.m_resources = ScaleRequirements(reqList, entry.Value);
            }
            // The new arrays carry no mould, so the frost forged sync adds it back to the tool
            // recipe.
            SyncFrostForgedRecipes(itemdef);
        }

        /// <summary>
        /// Keeps a frost forged item's recipes in sync with its own recipe: the tool recipe
        /// becomes upgrade-only and requires the mould, and the cast recipe copies the tool's
        /// amount, state, stations, level and non-upgrade costs. The cast recipe is created on
        /// first use and added to the ObjectDB when missing. Without the mould or cast prefab
        /// the tool recipe stays craftable.
        /// </summary>
        private static void SyncFrostForgedRecipes(ItemDefinition itemdef)
        {
            var frostForged = itemdef.FrostForged;
            if (frostForged == null || ObjectDB.instance == null || ObjectDB.instance.m_recipes == null) return;
            // The tool recipe is found as in ResolveOwnedRecipes: by name first, then by the first
            // non-bulk recipe that crafts the prefab.
            int index = GetRecipeIndex(BaseRecipeName(itemdef), itemdef.Prefab);
            if (index == -1) return;
            Recipe tool = ObjectDB.instance.m_recipes[index];

            ItemDrop mould = ObjectDB.instance.GetItemPrefab(frostForged.MouldPrefab)?.GetComponent<ItemDrop>();
            ItemDrop cast = ObjectDB.instance.GetItemPrefab(frostForged.CastPrefab)?.GetComponent<ItemDrop>();
            // Unless both prefabs exist, the tool recipe is made craftable again and no cast
            // recipe is created or updated.
            if (mould == null || cast == null)
            {
                tool.m_noCraftOnlyUpgrade = false;
                return;
            }

            tool.m_noCraftOnlyUpgrade = true;
            // The mould is prepended only when absent, so repeated syncs after each config change
            // add it once: [A x20] becomes [mould x1, A x20] and stays that way.
            if (!tool.m_resources.Any(req => req.m_resItem == mould))
            {
                Piece.Requirement mouldReq = new Piece.Requirement { m_resItem = mould, m_amount = 1, m_amountPerLevel = 0 };
                tool.m_resources = new[] { mouldReq }.Concat(tool.m_resources).ToArray();
            }

            // The cast recipe is named after the cast prefab and created once. It is then kept on
            // the frost forged data and updated in place on every sync.
            string recipeName = "Recipe_" + frostForged.CastPrefab;
            if (frostForged.CastRecipe == null)
            {
                frostForged.CastRecipe = ScriptableObject.CreateInstance<Recipe>();
                frostForged.CastRecipe.name = recipeName;
            }
            Recipe castRecipe = frostForged.CastRecipe;
            castRecipe.m_item = cast;
            castRecipe.m_amount = tool.m_amount;
            castRecipe.m_enabled = tool.m_enabled;
            castRecipe.m_craftingStation = tool.m_craftingStation;
            castRecipe.m_repairStation = tool.m_repairStation;
            castRecipe.m_minStationLevel = tool.m_minStationLevel;
            // Requirements marked m_upgraderResource are left out of the cast recipe; all other
            // tool requirements are copied.
            castRecipe.m_resources = tool.m_resources.Where(req => !req.m_upgraderResource).ToArray();

            // The recipe is added only when no recipe has that name, which keeps the cast recipe
            // from being added twice across syncs.
            if (GetRecipeIndex(recipeName, null) == -1)
            {
                AddRecipeToDB(castRecipe);
            }
        }

        /// <summary>
        /// Returns new Requirement objects with only item, amount and per-level amount set, so
        /// every other requirement field takes its default. Amount 12 and per level 2 with
        /// multiplier 10 give 120 and 20.
        /// </summary>
        private static Piece.Requirement[] ScaleRequirements(List<Piece.Requirement> requirements, int multiplier)
        {
            var scaled = new Piece.Requirement[requirements.Count];
            for (int i = 0; i < requirements.Count; i++)
            {
                scaled[i] = new Piece.Requirement
                {
                    m_resItem = requirements[i].m_resItem,
                    m_amount = requirements[i].m_amount * multiplier,
                    m_amountPerLevel = requirements[i].m_amountPerLevel * multiplier
                };
            }
            return scaled;
        }

        /// <summary>
        /// Puts a missing recipe back into ObjectDB.m_recipes from the last resolved copy,
        /// so the config edits keep working on the item's recipes.
        /// </summary>
        private static void EnsureRecipeInDB(ItemDefinition itemdef)
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null)
            {
                return;
            }
            // the item's own recipe restores from its resolved copy; the bulk recipe is restored
            // independently, and only while the item has a bulk multiplier
            if (GetRecipeIndex(BaseRecipeName(itemdef), itemdef.Prefab) == -1
                && itemdef.Recipe.ResolvedRecipe != null)
            {
                // The restored object is the one last returned by ResolveOwnedRecipes, so earlier
                // config edits on it are kept.
                AddRecipeToDB(itemdef.Recipe.ResolvedRecipe);
            }
            if (BulkMultiplier(itemdef) > 1
                && GetRecipeIndex(BulkRecipeName(itemdef), null) == -1
                && itemdef.Recipe.ResolvedBulkRecipe != null)
            {
                // The bulk copy is restored only while the multiplier is at least 2. This matches
                // ResolveOwnedRecipes, which never looks for a bulk recipe below that.
                AddRecipeToDB(itemdef.Recipe.ResolvedBulkRecipe);
            }
        }

        /// <summary>
        /// Appends a recipe to the ObjectDB and keeps an active lookup cache current.
        /// </summary>
        private static void AddRecipeToDB(Recipe recipe)
        {
            // Appending never moves existing positions, so every cached index stays valid, and the
            // new recipe is indexed at the last position.
            ObjectDB.instance.m_recipes.Add(recipe);
            if (recipeIndexByName != null)
            {
                IndexRecipe(recipe, ObjectDB.instance.m_recipes.Count - 1);
            }
        }

        /// <summary>
        /// Writes the same flag on the single and bulk recipe. A craftable value of false disables
        /// both, and the cast recipe then copies the tool's disabled state.
        /// </summary>
        private static void EnableDisableItemInDB(ItemDefinition itemdef, bool enable)
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null)
            {
                return;
            }
            // Make sure the bulk recipe is in the DB before its state is written
            EnsureRecipeInDB(itemdef);
            // the bulk recipe has to follow the single one, or it stays craftable at a disabled item
            foreach (var entry in ResolveOwnedRecipes(itemdef, "craftable state"))
            {
                entry.Key.m_enabled = enable;
            }
            // the frost forged cast recipe follows its tool recipe too
            SyncFrostForgedRecipes(itemdef);
        }

        /// <summary>
        /// Both owned recipes get the same level; the bulk multiplier does not affect it.
        /// </summary>
        private static void ModifyItemRecipeLevel(ItemDefinition itemdef, int level)
        {
            foreach (var entry in ResolveOwnedRecipes(itemdef, "required level"))
            {
                entry.Key.m_minStationLevel = level;
            }
            SyncFrostForgedRecipes(itemdef);
        }

        /// <summary>
        /// Craft amount 3 with bulk multiplier 10 sets the single recipe to 3 and the bulk recipe
        /// to 30.
        /// </summary>
        private static void ModifyItemRecipeCraftAmount(ItemDefinition itemdef, int amount)
        {
            foreach (var entry in ResolveOwnedRecipes(itemdef, "craft amount"))
            {
                entry.Key.m_amount = amount * entry.Value;
            }
            SyncFrostForgedRecipes(itemdef);
        }

        /// <summary>
        /// Recipes are looked up by this name first. An item whose recipe has another name is found
        /// through the prefab fallback in GetRecipeIndex.
        /// </summary>
        private static string BaseRecipeName(ItemDefinition itemdef)
        {
            return "Recipe_" + itemdef.Prefab;
        }

        /// <summary>
        /// The suffix is also how GetRecipeIndex and IndexRecipe tell bulk recipes apart from
        /// single ones.
        /// </summary>
        private static string BulkRecipeName(ItemDefinition itemdef)
        {
            return "Recipe_" + itemdef.Prefab + BulkRecipeSuffix;
        }

        /// <summary>
        /// Prefers the bound entry, which exists only for multipliers above 1, and otherwise reads
        /// the raw field, which is 0 for frost forged items. Callers treat anything below 2 as no
        /// bulk recipe.
        /// </summary>
        private static int BulkMultiplier(ItemDefinition itemdef)
        {
            return itemdef.Recipe.BulkMultiplierCfg == null ? itemdef.Recipe.BulkMultiplier : itemdef.Recipe.BulkMultiplierCfg.Value;
        }

        /// <summary>
        /// Finds a recipe in the ObjectDB by recipe name, falling back to the non-bulk entry that
        /// crafts the given item. With a null prefab the recipe is matched by name only.
        /// </summary>
        private static int GetRecipeIndex(string recipeName, string prefab)
        {
            // while the cache is built the lookups are constant-time instead of rescanning the whole list
            if (recipeIndexByName != null)
            {
                // In cache mode the result is the first index found when the cache was built, or a
                // recipe appended since then through AddRecipeToDB.
                if (recipeIndexByName.TryGetValue(recipeName, out int named))
                {
                    return named;
                }
                if (prefab == null)
                {
                    return -1;
                }
                return singleRecipeIndexByItem.TryGetValue(prefab, out int solo) ? solo : -1;
            }

            // Without a cache each call scans the list, first by name and then by item when a
            // prefab is given.
            int index = ObjectDB.instance.m_recipes.FindIndex(r => r.name == recipeName);
            // bulk recipes share the item prefab, so they never stand in for a single recipe
            if (index != -1 || prefab == null)
            {
                return index;
            }
            // With only Recipe_X_Bulk present, a search for Recipe_X with prefab X returns -1
            // rather than the bulk recipe.
            return ObjectDB.instance.m_recipes.FindIndex(r => r.m_item != null && r.m_item.name == prefab && !r.name.EndsWith(BulkRecipeSuffix));
        }

        /// <summary>
        /// Index recipes by both keys once so owned recipes resolve without rescanning the
        /// recipe list several times per item. The first entry wins each key, like the scans
        /// in GetRecipeIndex.
        /// </summary>
        private static void BuildRecipeIndexCache()
        {
            // Both dictionaries are replaced on every build, so a pass always starts from the
            // current list.
            recipeIndexByName = new Dictionary<string, int>();
            singleRecipeIndexByItem = new Dictionary<string, int>();
            List<Recipe> recipes = ObjectDB.instance.m_recipes;
            for (int i = 0; i < recipes.Count; i++)
            {
                IndexRecipe(recipes[i], i);
            }
        }

        private static void IndexRecipe(Recipe recipe, int index)
        {
            // Null slots are skipped but keep their position, so indices still match m_recipes.
            if (recipe == null)
            {
                return;
            }
            string name = recipe.name;
            // Checking ContainsKey before Add keeps the first recipe for a repeated name, the same
            // one FindIndex would return.
            if (!recipeIndexByName.ContainsKey(name))
            {
                recipeIndexByName.Add(name, index);
            }
            // Recipes with no item, or with a bulk name, are indexed by name only, so the item
            // fallback never returns a bulk recipe.
            if (recipe.m_item == null || name.EndsWith(BulkRecipeSuffix))
            {
                return;
            }
            string itemName = recipe.m_item.name;
            if (!singleRecipeIndexByItem.ContainsKey(itemName))
            {
                singleRecipeIndexByItem.Add(itemName, index);
            }
        }

        /// <summary>
        /// The live recipes a config setting should rewrite, paired with the output multiplier
        /// applied to their item amount: the item's own recipe, and its bulk recipe when one is
        /// registered. Missing recipes are logged under the given context and skipped.
        /// </summary>
        private static List<KeyValuePair<Recipe, int>> ResolveOwnedRecipes(ItemDefinition itemdef, string context)
        {
            var owned = new List<KeyValuePair<Recipe, int>>();
            if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null)
            {
                return owned;
            }

            // Resolving also stores the found recipes on the definition. EnsureRecipeInDB uses
            // them to restore the recipes if they leave ObjectDB.
            int index = GetRecipeIndex(BaseRecipeName(itemdef), itemdef.Prefab);
            if (index == -1)
            {
                Logger.LogWarning("Recipe of " + itemdef.Prefab + " not found in ObjectDB, " + context + " will not be modified.");
            }
            else
            {
                itemdef.Recipe.ResolvedRecipe = ObjectDB.instance.m_recipes[index];
                owned.Add(new KeyValuePair<Recipe, int>(itemdef.Recipe.ResolvedRecipe, 1));
            }

            int multiplier = BulkMultiplier(itemdef);
            // Below 2 only the single recipe is returned, so a frost forged item with multiplier 0
            // gets one entry at most.
            if (multiplier < 2)
            {
                return owned;
            }
            int bulkIndex = GetRecipeIndex(BulkRecipeName(itemdef), null);
            if (bulkIndex == -1)
            {
                Logger.LogWarning("Bulk recipe of " + itemdef.Prefab + " not found in ObjectDB, " + context + " will not be modified.");
            }
            else
            {
                itemdef.Recipe.ResolvedBulkRecipe = ObjectDB.instance.m_recipes[bulkIndex];
                // The bulk entry carries its multiplier so that amount and cost rewrites scale it:
                // amount 3 becomes 30 at multiplier 10.
                owned.Add(new KeyValuePair<Recipe, int>(itemdef.Recipe.ResolvedBulkRecipe, multiplier));
            }
            return owned;
        }

        /// <summary>
        /// Replaces the modifier for one damage type and keeps the others. [Fire Weak, Frost
        /// Resistant] with Fire set to Immune gives [Frost Resistant, Fire Immune], so the changed
        /// type moves to the end.
        /// </summary>
        private static void SetItemDamageModifier(HitData.DamageModifier modifier, HitData.DamageType type, ItemDrop.ItemData itemData)
        {
            // Get all current damageModPairs and remove the entries for the given type (Fire, Blunt, ...)
            List<HitData.DamageModPair> filtered = itemData.m_shared.m_damageModifiers.Where(entry => entry.m_type != type).ToList();
            // If the length is now 0 we removed the only entry, so add this one and be done
            if (filtered.Count == 0)
            {
                // When no other type is left, the existing list object is cleared and reused
                // instead of replaced.
                itemData.m_shared.m_damageModifiers.Clear();
                itemData.m_shared.m_damageModifiers.Add(new HitData.DamageModPair() { m_modifier = modifier, m_type = type });
            }
            else
            {
                filtered.Add(new HitData.DamageModPair() { m_modifier = modifier, m_type = type });
                // Otherwise the field points to the new filtered list.
                itemData.m_shared.m_damageModifiers = filtered;
            }
        }

        /// <summary>
        /// Applies the callback to any instances of the given prefab that are found in the
        /// player's inventory
        /// </summary>
        private static void UpdateItemInPlayerInventory(string prefab, Action<ItemDrop.ItemData> callback)
        {
            // Only the local player's inventory is touched here.
            if (Player.m_localPlayer == null) return; // exit if there is no local player

            // update player inventory
            foreach (ItemDrop.ItemData item in Player.m_localPlayer.m_inventory.GetAllItems())
            {
                // Items match by their drop prefab's name, so every stack and copy of the weapon
                // gets the callback.
                if (item != null && item.m_dropPrefab.name == prefab)
                {
                    callback(item);
                }
            }
        }

        /// <summary>
        /// Queues a delayed world update (ItemDrops in loaded zones) for a config change.
        /// Changes landing in one frame share a single pass (DrainWorldUpdates).
        /// </summary>
        private static void EnqueueWorldUpdate(string prefab, Action<ItemDrop.ItemData> callback)
        {
            // With no ThreadingHelper instance the world update is dropped, while the inventory
            // update the caller already made stays.
            ThreadingHelper th = ThreadingHelper.Instance;
            if (th == null)
            {
                return;
            }
            // Every change is queued even when a drain is already scheduled, so the pending drain
            // covers it.
            pendingWorldUpdates.Add(new KeyValuePair<string, Action<ItemDrop.ItemData>>(prefab, callback));
            if (worldUpdateScheduled)
            {
                return;
            }
            // The flag is set before the coroutine starts, and DrainWorldUpdates resets it when
            // done.
            worldUpdateScheduled = true;
            th.StartCoroutine(DrainWorldUpdates());
        }

        /// <summary>
        /// Waiting one frame bundles every config change that lands in that frame together,
        /// so rapid changes trigger one scan of LiveItemDrops.ForEach for what used to be one
        /// scan per change. Callbacks run per matching weapon, like LiveItemDrops.ForEach.
        /// </summary>
        private static IEnumerator DrainWorldUpdates()
        {
            // Yielding null waits one frame, so every change enqueued before the coroutine resumes
            // is applied in this pass.
            yield return null;
            try
            {
                if (pendingWorldUpdates.Count > 0)
                {
                    // group the callbacks by weapon prefab, keeping the order they were queued in
                    Dictionary<string, List<Action<ItemDrop.ItemData>>> updatesByPrefab = new();
                    // Grouping keeps queue order within a prefab: a damage change queued before a
                    // durability change for the same prefab runs first on each drop.
                    foreach (KeyValuePair<string, Action<ItemDrop.ItemData>> pending in pendingWorldUpdates)
                    {
                        if (!updatesByPrefab.TryGetValue(pending.Key, out List<Action<ItemDrop.ItemData>> updates))
                        {
                            updates = new List<Action<ItemDrop.ItemData>>();
                            updatesByPrefab.Add(pending.Key, updates);
                        }
                        updates.Add(pending.Value);
                    }
                    // One ForEach call covers every queued prefab, and each matching drop gets its
                    // prefab's callbacks in order.
                    LiveItemDrops.ForEach(updatesByPrefab.Keys, (prefab, drop) =>
                    {
                        foreach (Action<ItemDrop.ItemData> update in updatesByPrefab[prefab])
                        {
                            update(drop.m_itemData);
                        }
                    });
                }
            }
            finally
            {
                // runs even if a callback throws, so one bad update can never wedge scheduling
                pendingWorldUpdates.Clear();
                worldUpdateScheduled = false;
            }
        }

        /// <summary>
        /// Adds each collected archery prefab to the archery target's ammo return list, skipping
        /// prefabs already there, so repeated registration events add nothing twice. The target
        /// component is searched on the piece prefab, inactive children included.
        /// </summary>
        private static void AddAmmoItemsToArcheryTarget()
        {
            ArcheryTarget archeryTarget = PrefabManager.Instance.GetPrefab("piece_ArcheryTarget").GetComponentInChildren<ArcheryTarget>(true);
            foreach (string ammo in ArcheryAmmoToAdd)
            {
                Logger.LogDebug($"Adding {ammo} to Archery Target Ammo Return.");
                ItemDrop prefab = PrefabManager.Instance.GetPrefab(ammo).GetComponent<ItemDrop>();
                // A prefab without an ItemDrop is skipped.
                if(prefab != null && !archeryTarget.m_returnAmmo.Contains(prefab)) archeryTarget.m_returnAmmo.Add(prefab);
            }
        }

        }
}
