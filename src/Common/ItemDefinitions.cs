using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Configs;

namespace Clans.Common
{
    /// <summary>
    /// The item kinds; the value names the asset bundle folder an item's prefab is in.
    /// </summary>
    internal enum Category
    {
        Archery,
    }

    /// <summary>
    /// The item data values a definition can set (see JotunBatchLoader.ItemDataConfigModifier).
    /// </summary>
    internal enum ItemStat
    {
        slash,
        slash_per_level,
        blunt,
        blunt_per_level,
        pierce,
        pierce_per_level,
        pickaxe,
        pickaxe_per_level,
        chop,
        chop_per_level,
        attack_force,
        secondary_attack_force_multiply,
        primary_attack_force_multiply,
        fire,
        fire_per_level,
        lightning,
        lightning_per_level,
        frost,
        frost_per_level,
        poison,
        poison_per_level,
        spirit,
        spirit_per_level,
        block_armor,
        block_armor_per_level,
        parry,
        block_force,
        block_force_per_level,
        primary_attack_stamina,
        primary_attack_eitr,
        primary_attack_flat_health_cost,
        primary_attack_percent_health_cost,
        primary_attack_health_returned,
        primary_attack_damage_bonus_per_missing_hp,
        primary_attack_projectile_count,
        secondary_attack_stamina,
        secondary_attack_eitr,
        secondary_attack_flat_health_cost,
        secondary_attack_percent_health_cost,
        movement_speed,
        bow_draw_speed,
        crossbow_reload_speed,
        crossbow_reload_stamina_drain,
        draw_stamina_drain,
        projectile_velocity,
        projectile_accuracy_max,
        durability,
        durability_per_level,
        max_item_level,
        tool_level,
    }

    /// <summary>
    /// One of the mod's items as JotunBatchLoader registers it: prefab, recipe, stats and the
    /// config entries bound for them.
    /// </summary>
    internal class ItemDefinition
    {
        public string Name;
        public string Prefab;
        // Name without spaces, the config key prefix; set by JotunBatchLoader.
        public string DisplayName;
        public Category Category;
        // Icon asset name in the bundle; empty keeps the prefab's own icon.
        public string Icon;

        public bool Craftable = true;
        public int ReqStationlevel = 1;
        public int CraftAmount = 1;
        public string CraftedAt;
        public RecipeDefinition Recipe;
        // Set for items made through the Frost Foundry from a cast.
        public FrostForgedDefinition FrostForged;

        public Dictionary<ItemStat, ItemStatDefinition> ModifableStats = new Dictionary<ItemStat, ItemStatDefinition>();
        public Dictionary<HitData.DamageType, DamageModDefinition> DamageMods;

        public ConfigEntry<bool> CraftableCfg;
        public ConfigEntry<int> StationLVLCfg;
        public ConfigEntry<int> CraftAmountCfg;
        public ConfigEntry<string> CraftedAtCfg;
    }

    /// <summary>
    /// A stat value of an item; a configurable one gets a float or int config entry within Min..Max.
    /// </summary>
    internal class ItemStatDefinition
    {
        public float Default_value;
        public float Min;
        public float Max;
        public bool Configurable = true;
        public bool IsInt;
        public ConfigEntry<float> Cfg;
        public ConfigEntry<int> CfgInt;
    }

    /// <summary>
    /// How an item takes one damage type.
    /// </summary>
    internal class DamageModDefinition
    {
        public HitData.DamageModifier DamageModifier;
        public bool Configurable = true;
        public ConfigEntry<string> DmgModCfg;
    }

    internal class RecipeDefinition
    {
        // The built-in ingredients, the default of the recipe setting.
        public List<RecipeIngredient> RecipeItems;
        public ConfigEntry<string> RecipeConfig;
        // The requirements in use, parsed from the setting (or the built-in ones).
        public List<RequirementConfig> RecipeReqs;
        // Above 1, a second recipe crafts this many times the amount at this many times the cost.
        public int BulkMultiplier;
        public ConfigEntry<int> BulkMultiplierCfg;
        // The recipes last found in ObjectDB, put back if they go missing from it.
        public Recipe ResolvedRecipe;
        public Recipe ResolvedBulkRecipe;
    }

    internal class RecipeIngredient
    {
        public string Prefab;
        public int Amount;
        public int UpgradeCost;
    }

    /// <summary>
    /// A weapon cast in a mould and hardened in the Frost Foundry. Mould and Cast name the vanilla
    /// items copied for this weapon's own mould and cast (MouldPrefab, CastPrefab).
    /// </summary>
    internal class FrostForgedDefinition
    {
        public string Mould;
        public string Cast;
        public string MouldPrefab;
        public string CastPrefab;
        public Recipe CastRecipe;
    }

    internal static class ItemConfigDrawer
    {
        // A config manager window would draw the item's settings together; there is none in a
        // headless game, and the entries are already bound, so nothing is attached there.
        internal static void Attach(ItemDefinition itemdef)
        {
        }
    }

    /// <summary>
    /// The item drops lying in the loaded world.
    /// </summary>
    internal static class LiveItemDrops
    {
        // Calls the action for every live drop of one of the prefabs, with that prefab's name.
        internal static void ForEach(IEnumerable<string> prefabs, Action<string, ItemDrop> action)
        {
            var wanted = new HashSet<string>(prefabs);
            // A copy: an action may destroy or drop items.
            foreach (ItemDrop drop in ItemDrop.s_instances.ToArray())
            {
                if (drop == null)
                {
                    continue;
                }
                string prefab = Utils.GetPrefabName(drop.gameObject);
                if (wanted.Contains(prefab))
                {
                    action(prefab, drop);
                }
            }
        }
    }
}
