// Stand-in for the game's own content that Clans names (the game's prefabs are not on these machines): blank
// placeholders of the pieces Clans copies or sets out, the items and the creatures its default settings name, each
// with only the components Clans looks for on it. They are built as the game builds its content, when ObjectDB
// (the items) and ZNetScene (the networked prefabs) wake up, before Jotunn tells the mods that they exist. A name
// that is not listed here is no prefab of this world.
using System;
using System.Collections.Generic;
using UnityEngine;

internal static class StandInContent
{
    // Each kind: its components, how many of its items go in one stack and what one weighs, its prefab names.
    private static readonly (Type[] Components, int Stack, float Weight, string Names)[] s_kinds =
    {
        // Coins, which weigh little (the treasury, feast costs, activity rewards).
        (new[] { typeof(ItemDrop) }, 999, 0.1f, "Coins"),
        // Materials, food and tokens (clan levels, clan storage, feasts, activity rewards).
        (new[] { typeof(ItemDrop) }, 999, 1f,
            "Wood FineWood RoundLog Stone Flint Resin LeatherScraps DeerHide Bronze TrollHide ElderBark Iron Guck "
            + "WitheredBone Silver WolfPelt Obsidian Crystal BlackMetal LinenThread Tar LoxPelt YggdrasilWood Eitr "
            + "Carapace BlackCore Blackwood FlametalNew AskHide CeramicPlate CharredBone MorgenSinew MorgenHeart "
            + "CookedMeat CookedDeerMeat Carrot CookedBjornMeat NeckTailGrilled Turnip SerpentMeatCooked FishCooked "
            + "CookedWolfMeat Onion CookedLoxMeat CookedChickenMeat Barley CookedHareMeat CookedBugMeat "
            + "MushroomJotunPuffs MushroomMagecap CookedAsksvinMeat CookedVoltureMeat CookedMooseMeat "
            + "CookedSealBlubber Kale Oat ForestToken IronBountyToken GoldBountyToken"),
        // Weapons and armour (the magic item pools of activity rewards).
        (new[] { typeof(ItemDrop) }, 1, 1f,
            "AxeFlint SpearFlint KnifeFlint Club Bow ShieldWood ArmorLeatherChest ArmorLeatherLegs HelmetLeather "
            + "AxeBronze SwordBronze MaceBronze SpearBronze AtgeirBronze BowFineWood ShieldBronzeBuckler "
            + "ArmorBronzeChest ArmorBronzeLegs HelmetBronze ArmorTrollLeatherChest SwordIron MaceIron AxeIron "
            + "AtgeirIron SpearElderbark Battleaxe BowHuntsman ShieldIronSquare ArmorIronChest ArmorIronLegs "
            + "HelmetIron SwordSilver SpearWolfFang MaceSilver BowDraugrFang ShieldSilver ArmorWolfChest "
            + "ArmorWolfLegs HelmetDrake SwordBlackmetal AxeBlackMetal AtgeirBlackmetal KnifeBlackMetal MaceNeedle "
            + "ShieldBlackmetal ArmorPaddedCuirass ArmorPaddedGreaves HelmetPadded SwordMistwalker AxeJotunBane "
            + "SpearCarapace KnifeSkollAndHati BowSpineSnap CrossbowArbalest StaffFireball ShieldCarapace "
            + "ArmorCarapaceChest ArmorCarapaceLegs HelmetCarapace ArmorMageChest SwordNiedhogg AxeBerzerkr "
            + "MaceEldner SpearSplitner BowAshlands CrossbowRipper StaffClusterbomb ArmorAshlandsMediumChest "
            + "ArmorAshlandsMediumlegs HelmetAshlandsMediumHood"),
        // Hildir's chests (race chests): items that lie in the world on their own.
        (new[] { typeof(ZNetView), typeof(ItemDrop) }, 1, 1f, "chest_hildir1 chest_hildir2 chest_hildir3"),
        // Feasts (guild feasts): items set out as a meal.
        (new[] { typeof(ZNetView), typeof(ItemDrop), typeof(Feast) }, 10, 1f,
            "FeastMeadows FeastBlackforest FeastSwamps FeastOceans FeastMountains FeastPlains FeastMistlands "
            + "FeastAshlands FeastDeepNorth"),
        // Chests and boss stones (activity totems) and banners (clan banners).
        (new[] { typeof(ZNetView), typeof(Container) }, 0, 0f, "piece_chest_wood piece_chest piece_chest_blackmetal"),
        (new[] { typeof(ZNetView), typeof(BossStone) }, 0, 0f, "BossStone_Eikthyr BossStone_Bonemass"),
        (new[] { typeof(ZNetView), typeof(Piece) }, 0, 0f,
            "piece_banner01 piece_banner02 piece_banner04 piece_banner05 piece_banner08 piece_banner10 piece_banner11"),
        // Creatures (trophy hunt targets and world bosses).
        (new[] { typeof(ZNetView), typeof(Character) }, 0, 0f,
            "Boar Deer Neck Greyling Eikthyr Greydwarf Greydwarf_Elite Greydwarf_Shaman Troll Skeleton gd_king "
            + "Draugr Draugr_Elite Blob BlobElite Leech Wraith Surtling Abomination Bonemass Wolf Hatchling "
            + "StoneGolem Fenring Ulv Fenring_Cultist Dragon Goblin GoblinBrute GoblinShaman Deathsquito Lox BlobTar "
            + "GoblinKing Seeker SeekerBrute Tick Gjall Hare SeekerQueen Charred_Melee Charred_Archer Charred_Mage "
            + "Morgen Asksvin Volture FallenValkyrie BlobLava Fader"),
    };

    private static GameObject s_holder;
    private static List<GameObject> s_prefabs;

    // The placeholders, made once; they live under an inactive object, so they never wake up.
    internal static List<GameObject> Prefabs
    {
        get
        {
            if (s_prefabs == null)
            {
                s_prefabs = new List<GameObject>();
                foreach ((Type[] components, int stack, float weight, string names) in s_kinds)
                {
                    foreach (string name in names.Split(' '))
                    {
                        s_prefabs.Add(Make(name, components, stack, weight));
                    }
                }
            }
            return s_prefabs;
        }
    }

    // A blank prefab; an item is named "$item_<name>" and drops as itself.
    private static GameObject Make(string name, Type[] components, int stack, float weight)
    {
        if (s_holder == null)
        {
            s_holder = new GameObject("StandInContent");
            s_holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(s_holder);
        }
        GameObject prefab = new GameObject(name);
        prefab.transform.SetParent(s_holder.transform, false);
        foreach (Type component in components)
        {
            prefab.AddComponent(component);
        }
        ItemDrop drop = prefab.GetComponent<ItemDrop>();
        if (drop != null)
        {
            drop.m_itemData.m_dropPrefab = prefab;
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            drop.m_itemData.m_shared.m_weight = weight;
        }
        return prefab;
    }
}
