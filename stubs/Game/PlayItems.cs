// Stand-in for the game's item classes (the game is not on these machines): only what Clans calls.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// The saved item format. Inventory.Save writes Current; ItemData.Load reads Oldest..Current.
public static class Version
{
    public enum Item
    {
        Oldest = 108,
        Current = 110
    }
}

public class ItemDrop : MonoBehaviour
{
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public bool m_autoDestroy = true;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // A copy shares the prefab's ItemData after Instantiate; each drop gets its own.
        m_itemData = m_itemData.Clone();
        s_instances.Add(this);
    }

    private void OnDestroy()
    {
        s_instances.Remove(this);
    }

    // A dropped item stays in the world as a piece (a set-out feast).
    public void MakePiece(bool destroyOnPickup = false)
    {
        m_autoDestroy = false;
    }

    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        if (item == null || item.m_dropPrefab == null)
        {
            return null;
        }
        GameObject go = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, rotation);
        go.SetActive(true);
        ItemDrop drop = go.GetComponent<ItemDrop>();
        if (drop == null)
        {
            return null;
        }
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_dropPrefab = item.m_dropPrefab;
        drop.m_itemData.m_equipped = false;
        if (amount > 0)
        {
            drop.m_itemData.m_stack = amount;
        }
        return drop;
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public int m_worldLevel;
        public float m_durability;
        public bool m_equipped;
        public long m_crafterID;
        public string m_crafterName = "";
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public ItemData Clone()
        {
            ItemData copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData ?? new Dictionary<string, string>());
            return copy;
        }

        public float GetMaxDurability() =>
            m_shared.m_maxDurability + Mathf.Max(0, m_quality - 1) * m_shared.m_durabilityPerLevel;

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            return icons == null || icons.Length == 0 ? null : icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)];
        }

        public string GetTooltip(int stackOverride = -1)
        {
            // The text here is only name, stack, quality and description, far shorter than the
            // game's tooltip, which also lists stats such as weight and durability.
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            string text = m_shared.m_name + (stack > 1 ? " x" + stack : "");
            if (m_quality > 1)
            {
                text += "\n$item_quality: " + m_quality;
            }
            return string.IsNullOrEmpty(m_shared.m_description) ? text : text + "\n" + m_shared.m_description;
        }

        // One record: prefab hash, x, y, quality and a flags byte (offset 7), then by flag: variant (4),
        // stack (8; absent means 1), durability (2), crafter (16), world level (32), custom data (64);
        // bit 1 marks an equipped item. StorageService patches the stack bytes in place.
        public void Save(ZPackage pkg)
        {
            int prefab = m_dropPrefab != null ? m_dropPrefab.name.GetStableHashCode() : 0;
            int flags = 0;
            if (m_equipped) flags |= 1;
            if (m_durability != 0f) flags |= 2;
            if (m_variant != 0) flags |= 4;
            if (m_stack != 1) flags |= 8;
            if (m_crafterID != 0L || !string.IsNullOrEmpty(m_crafterName)) flags |= 16;
            if (m_worldLevel != 0) flags |= 32;
            if (m_customData != null && m_customData.Count > 0) flags |= 64;

            pkg.Write(prefab);
            pkg.Write((byte)Mathf.Clamp(m_gridPos.x, 0, 255));
            pkg.Write((byte)Mathf.Clamp(m_gridPos.y, 0, 255));
            pkg.Write((byte)Mathf.Clamp(m_quality, 0, 255));
            pkg.Write((byte)flags);
            if ((flags & 4) != 0) pkg.Write((short)m_variant);
            if ((flags & 8) != 0) pkg.Write((ushort)Mathf.Clamp(m_stack, 0, ushort.MaxValue));
            if ((flags & 2) != 0) pkg.Write(m_durability);
            if ((flags & 16) != 0)
            {
                pkg.Write(m_crafterID);
                pkg.Write(m_crafterName ?? "");
            }
            if ((flags & 32) != 0) pkg.Write((byte)Mathf.Clamp(m_worldLevel, 0, 255));
            if ((flags & 64) != 0)
            {
                pkg.Write(m_customData.Count);
                foreach (KeyValuePair<string, string> kv in m_customData)
                {
                    pkg.Write(kv.Key);
                    pkg.Write(kv.Value ?? "");
                }
            }
        }

        // Reads one record; the item has no shared data or prefab yet (the caller looks them up by hash).
        public static (int, ItemData) Load(ZPackage pkg, Version.Item version)
        {
            if (version < Version.Item.Oldest || version > Version.Item.Current)
            {
                throw new InvalidDataException("unknown item format " + (int)version);
            }
            ItemData item = new ItemData { m_shared = null };
            int prefab = pkg.ReadInt();
            item.m_gridPos = new Vector2i(pkg.ReadByte(), pkg.ReadByte());
            item.m_quality = pkg.ReadByte();
            int flags = pkg.ReadByte();
            item.m_equipped = (flags & 1) != 0;
            if ((flags & 4) != 0) item.m_variant = pkg.ReadShort();
            item.m_stack = (flags & 8) != 0 ? pkg.ReadUShort() : 1;
            if ((flags & 2) != 0) item.m_durability = pkg.ReadSingle();
            if ((flags & 16) != 0)
            {
                item.m_crafterID = pkg.ReadLong();
                item.m_crafterName = pkg.ReadString();
            }
            if ((flags & 32) != 0) item.m_worldLevel = pkg.ReadByte();
            if ((flags & 64) != 0)
            {
                int count = pkg.ReadInt();
                for (int i = 0; i < count; i++)
                {
                    string key = pkg.ReadString();
                    item.m_customData[key] = pkg.ReadString();
                }
            }
            return (prefab, item);
        }

        // Stacks of one kind merge: same item, quality and world level.
        internal bool StandInStacksWith(ItemData other) =>
            other != null && other != this && m_shared != null && other.m_shared != null &&
            m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality &&
            m_worldLevel == other.m_worldLevel && m_shared.m_maxStackSize > 1;

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_teleportable = true;
            public bool m_questItem;
            public int m_toolTier;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_movementModifier;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            public float m_attackForce;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus;
            public float m_deflectionForce;
            public float m_deflectionForcePerLevel;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public PieceTable m_buildPieces;
        }
    }
}

// A weapon's attack settings, as items carry them.
[Serializable]
public class Attack
{
    public float m_attackStamina;
    public float m_attackEitr;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public float m_attackHealthReturnHit;
    public float m_damageMultiplierPerMissingHP;
    public float m_forceMultiplier = 1f;
    public int m_projectiles = 1;
    public float m_projectileVel;
    public float m_projectileAccuracy;
    public float m_drawDurationMin;
    public float m_drawStaminaDrain;
    public float m_reloadTime;
    public float m_reloadStaminaDrain;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    // The game's items (the stand-in world's placeholders) are here from the start.
    private void Awake()
    {
        instance = this;
        m_items.AddRange(StandInContent.Prefabs.FindAll(prefab => prefab.GetComponent<ItemDrop>() != null));
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public GameObject GetItemPrefab(string name)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name == name)
            {
                return item;
            }
        }
        return null;
    }

    public GameObject GetItemPrefab(int hash)
    {
        foreach (GameObject item in m_items)
        {
            if (item != null && item.name.GetStableHashCode() == hash)
            {
                return item;
            }
        }
        return null;
    }

    // Jotunn's ItemManager registers the mod's items here (once per name).
    public void StandInAddItem(GameObject prefab)
    {
        if (prefab != null && GetItemPrefab(prefab.name) == null)
        {
            m_items.Add(prefab);
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public bool m_noCraftOnlyUpgrade;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class CraftingStation : MonoBehaviour
{
}
