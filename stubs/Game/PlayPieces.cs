// Stand-in for the game's built pieces and world objects (the game is not on these machines): only what Clans calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

// Told when its piece has just been built.
public interface IPlaced
{
    void OnPlaced();
}

// The keys of the game's own values on a ZDO.
public static class ZDOVars
{
    public static readonly int s_owner = "owner".GetStableHashCode();
    public static readonly int s_ownerName = "ownerName".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    // A count of attacking players; "<s_attackers><player name>" marks each of them.
    public static readonly int s_attackers = "attackers".GetStableHashCode();
}

// Sounds and particles; nothing is drawn here, so Create makes nothing.
[Serializable]
public class EffectList
{
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        // The game's EffectList instantiates its effect prefabs at the given position and returns
        // them; this stub returns an empty array.
        return new GameObject[0];
    }
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;
    }

    public string m_name = "";
    public string m_description = "";
    public Sprite m_icon;
    public bool m_canBeRemoved = true;
    public Requirement[] m_resources = new Requirement[0];
    public EffectList m_placeEffect = new EffectList();
    public ZNetView m_nview;
    private long m_creator;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void SetCreator(long uid, Splatform.PlatformUserID user)
    {
        m_creator = uid;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
        }
    }

    public long GetCreator() =>
        m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator, m_creator) : m_creator;
}

// A tool's build menu.
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>> { new List<Piece>() };

    // Offers the pieces whose resources the player has come across (all of them without placement cost).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (List<Piece> category in m_availablePiecesByCategory)
        {
            category.Clear();
        }
        foreach (GameObject go in m_pieces)
        {
            Piece piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece != null && (noPlacementCost || Array.TrueForAll(piece.m_resources, r =>
                r.m_resItem == null || knownRecipies.Contains(r.m_resItem.m_itemData.m_shared.m_name)
                || player.GetInventory().HaveItem(r.m_resItem.m_itemData.m_shared.m_name))))
            {
                m_availablePieces.Add(piece);
                m_availablePiecesByCategory[0].Add(piece);
            }
        }
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public int m_stackMin;
        public int m_stackMax;
        public float m_weight;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;

    // Rolls the table: how many drops, then each one by weight.
    public List<ItemDrop.ItemData> GetDropListItems()
    {
        List<ItemDrop.ItemData> result = new List<ItemDrop.ItemData>();
        float total = 0f;
        foreach (DropData d in m_drops)
        {
            total += Mathf.Max(0f, d.m_weight);
        }
        if (total <= 0f || UnityEngine.Random.value > m_dropChance)
        {
            return result;
        }
        int count = UnityEngine.Random.Range(m_dropMin, m_dropMax + 1);
        for (int i = 0; i < count; i++)
        {
            float roll = UnityEngine.Random.Range(0f, total);
            foreach (DropData d in m_drops)
            {
                roll -= Mathf.Max(0f, d.m_weight);
                ItemDrop drop = d.m_item != null ? d.m_item.GetComponent<ItemDrop>() : null;
                if (roll <= 0f && d.m_weight > 0f && drop != null)
                {
                    ItemDrop.ItemData item = drop.m_itemData.Clone();
                    item.m_dropPrefab = d.m_item;
                    item.m_stack = Mathf.Max(1, UnityEngine.Random.Range(d.m_stackMin, d.m_stackMax + 1));
                    result.Add(item);
                    break;
                }
            }
        }
        return result;
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    // Called by the piece or destructible as it is destroyed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroyed()
    {
        foreach (ItemDrop.ItemData item in m_dropWhenDestroyed.GetDropListItems())
        {
            ItemDrop.DropItem(item, item.m_stack, transform.position + Vector3.up, Quaternion.identity);
        }
    }

    internal void StandInDestroyed() => OnDestroyed();
}

// A built piece's wear: here only placing and tearing down.
public class WearNTear : MonoBehaviour
{
    public ZNetView m_nview;
    public float m_health = 100f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void OnPlaced()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        }
    }

    public void Remove()
    {
        // Only the drop table is rolled here, whereas the game's teardown also drops the piece's
        // build resources and plays its destroy effects.
        GetComponent<DropOnDestroyed>()?.StandInDestroyed();
        StandInWorld.DestroyObject(gameObject, m_nview);
    }
}

// Rocks, trees and the like.
public class Destructible : MonoBehaviour
{
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Destroy()
    {
        GetComponent<DropOnDestroyed>()?.StandInDestroyed();
        StandInWorld.DestroyObject(gameObject, m_nview);
    }
}

internal static class StandInWorld
{
    internal static void DestroyObject(GameObject go, ZNetView view)
    {
        if (view != null && view.IsValid() && ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(go);
        }
        else
        {
            UnityEngine.Object.Destroy(go);
        }
    }
}

// A cart: only told apart from other containers.
public class Wagon : MonoBehaviour
{
}

public class Ship : MonoBehaviour
{
}

public class BossStone : MonoBehaviour
{
}

public class ImpactEffect : MonoBehaviour
{
}

// A ward: nobody else may open containers inside its radius while it is on.
public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 32f;
    public bool m_enabled = true;
    public long m_owner;

    private void Awake()
    {
        m_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        m_allAreas.Remove(this);
    }

    public bool IsInside(Vector3 point, float radius) =>
        Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    public static bool CheckAccess(Vector3 point, long playerID)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            // Only the ward's own owner gets through in this stub; the game's ward also admits the
            // players it has been told to permit.
            if (area.m_enabled && area.m_owner != playerID && area.IsInside(point, 0f))
            {
                return false;
            }
        }
        return true;
    }
}

public class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        PlayerBase = 4
    }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;
    public float m_radius = 10f;

    private void Awake()
    {
        s_allAreas.Add(this);
    }

    private void OnDestroy()
    {
        s_allAreas.Remove(this);
    }

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if ((area.m_type & type) != 0 && Vector3.Distance(area.transform.position, p) < area.m_radius + radius)
            {
                return area;
            }
        }
        return null;
    }
}

public class Container : MonoBehaviour, Interactable
{
    public enum PrivacySetting
    {
        Private,
        Public
    }

    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    public bool m_checkGuardStone = true;
    public DropTable m_defaultItems = new DropTable();
    public Wagon m_wagon;
    public ZNetView m_nview;
    public Inventory m_inventory;
    private bool m_loading;
    private uint m_lastRevision = uint.MaxValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        Load();
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner() && !zdo.GetBool(ZDOVars.s_addedDefaultItems, false))
        {
            AddDefaultItems();
            zdo.Set(ZDOVars.s_addedDefaultItems, true);
        }
    }

    // Picks up what another machine stored.
    private void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner() && m_nview.GetZDO().DataRevision != m_lastRevision)
        {
            Load();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddDefaultItems()
    {
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems())
        {
            m_inventory.AddItem(item);
        }
    }

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOwner() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner();

    // InventoryGui calls it as it shows (true) and hides (false) the container.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInUse(bool inUse)
    {
        if (IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_inUse, inUse ? 1 : 0);
        }
    }

    // InventoryGui's stack-all button: the local player's items of kinds already here come in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StackAll()
    {
        if (Player.m_localPlayer != null)
        {
            m_inventory.StackAll(Player.m_localPlayer.GetInventory(), true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckAccess(long playerID)
    {
        if (m_checkGuardStone && !PrivateArea.CheckAccess(transform.position, playerID))
        {
            return false;
        }
        if (m_privacy != PrivacySetting.Private)
        {
            return true;
        }
        Piece piece = GetComponentInParent<Piece>();
        long creator = piece != null ? piece.GetCreator() : 0L;
        return creator == 0L || creator == playerID;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player))
        {
            return false;
        }
        if (!CheckAccess(player.GetPlayerID()))
        {
            character.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        if (InventoryGui.instance != null)
        {
            InventoryGui.instance.Show(this, 1);
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    private void OnContainerChanged()
    {
        if (!m_loading && IsOwner())
        {
            Save();
        }
    }

    private void Save()
    {
        ZPackage pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    private void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_lastRevision = zdo.DataRevision;
        byte[] bytes = zdo.GetByteArray(ZDOVars.s_items);
        m_loading = true;
        try
        {
            if (bytes == null || bytes.Length == 0)
            {
                m_inventory.RemoveAll();
            }
            else
            {
                m_inventory.Load(new ZPackage(bytes));
            }
        }
        finally
        {
            m_loading = false;
        }
    }
}

// A fallen player's grave: a container that knows its owner.
public class TombStone : MonoBehaviour, Hoverable, Interactable
{
    public string m_text = "$piece_tombstone";
    public ZNetView m_nview;
    public Container m_container;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_container = GetComponent<Container>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(string ownerName, long ownerUID)
    {
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.GetZDO().Set(ZDOVars.s_owner, ownerUID);
            m_nview.GetZDO().Set(ZDOVars.s_ownerName, ownerName);
        }
    }

    public string GetOwnerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName, "") : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (m_nview == null || !m_nview.IsValid())
        {
            return "";
        }
        return Localization.instance.Localize(m_text + " " + GetOwnerName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold)
        {
            return false;
        }
        return m_container.Interact(character, false, false);
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class ItemStand : MonoBehaviour, Interactable
{
    private ItemDrop.ItemData m_attached;

    // One item at a time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAttach(ItemDrop.ItemData item) => item != null && m_attached == null;

    // Hangs one of the item on the stand.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        // CanAttach accepts any item while the stand is empty, and the hung item lives only in a
        // field on this machine; the game's stand also checks the item against the kinds it
        // supports and keeps it on the networked object so other players see it.
        if (!CanAttach(item))
        {
            user.Message(MessageHud.MessageType.Center, "$piece_itemstand_cantattach");
            return true;
        }
        m_attached = item.Clone();
        m_attached.m_stack = 1;
        user.GetInventory().RemoveItem(item, 1);
        return true;
    }

    // Takes the hung item back.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_attached == null || !user.GetInventory().AddItem(m_attached))
        {
            return false;
        }
        m_attached = null;
        return true;
    }
}

// A set-out meal: using it asks the owner, who plays the meal for everyone and confirms it to the eater.
public class Feast : MonoBehaviour, Hoverable, Interactable
{
    public float m_useDistance = 3f;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_nview.Register(nameof(RPC_TryEat), RPC_TryEat);
            m_nview.Register(nameof(RPC_OnEat), RPC_OnEat);
            m_nview.Register(nameof(RPC_EatConfirmation), RPC_EatConfirmation);
        }
    }

    public string GetHoverName()
    {
        ItemDrop drop = GetComponent<ItemDrop>();
        return drop != null ? drop.m_itemData.m_shared.m_name : "$item_feast";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $item_eat");

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid())
        {
            return false;
        }
        m_nview.InvokeRPC(nameof(RPC_TryEat));
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_TryEat(long sender)
    {
        if (!m_nview.IsOwner())
        {
            return;
        }
        m_nview.InvokeRPC(ZNetView.Everybody, nameof(RPC_OnEat));
        m_nview.InvokeRPC(sender, nameof(RPC_EatConfirmation));
    }

    public void RPC_OnEat(long sender)
    {
    }

    public void RPC_EatConfirmation(long sender)
    {
        if (Player.m_localPlayer != null)
        {
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_ate " + GetHoverName());
        }
    }
}

// An archery target hands back the arrows shot into it.
public class ArcheryTarget : MonoBehaviour
{
    public List<ItemDrop> m_returnAmmo = new List<ItemDrop>();
}
