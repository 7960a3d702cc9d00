// Stand-in for the game's characters and players (the game is not on these machines): only what Clans calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        ForestMonsters
    }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f;
    public ZNetView m_nview;
    public HitData m_lastHit;
    protected float m_maxHealth;
    protected bool m_dead;

    public static List<Character> GetAllCharacters() => s_characters;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_maxHealth = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public virtual bool IsPlayer() => false;
    public virtual bool IsPVPEnabled() => false;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public float GetMaxHealth() => m_maxHealth;
    public float GetHealthPercentage() => m_maxHealth > 0f ? m_health / m_maxHealth : 0f;
    public bool IsDead() => m_dead;

    public void SetHealth(float health)
    {
        m_health = Mathf.Clamp(health, 0f, m_maxHealth);
        SyncHealth();
    }

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        m_health = Mathf.Min(m_health, m_maxHealth);
        SyncHealth();
    }

    // Health rides on the character's ZDO so other machines (the server's party status) can read it.
    protected void SyncHealth()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
            m_nview.GetZDO().Set(ZDOVars.s_maxHealth, m_maxHealth);
        }
    }

    /// <summary>
    /// These two give fixed values in this stub: never swimming and always on the ground. The
    /// game's character works both out from how it is moving.
    /// </summary>
    public bool IsSwimming() => false;
    public bool IsOnGround() => true;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    public void Damage(HitData hit)
    {
        RPC_Damage(ZDOMan.GetSessionID(), hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (m_dead || hit == null)
        {
            return;
        }
        // Between players a hit only lands when both have PvP on, unless the hit ignores it.
        if (IsPlayer() && hit.GetAttacker() is Player attacker && attacker != this && !hit.m_ignorePVP
            && !(IsPVPEnabled() && attacker.IsPVPEnabled()))
        {
            return;
        }
        m_lastHit = hit;
        RecordAttacker(hit.GetAttacker() as Player);
        SetHealth(m_health - hit.GetTotalDamage());
        if (m_health <= 0f)
        {
            m_dead = true;
            OnDeath();
        }
    }

    // Each attacking player is marked on the ZDO by name, with a count of them.
    private void RecordAttacker(Player attacker)
    {
        if (attacker == null || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        ZDO zdo = m_nview.GetZDO();
        string key = ZDOVars.s_attackers + attacker.GetPlayerName();
        if (!zdo.GetBool(key, false))
        {
            zdo.Set(key, true);
            zdo.Set(ZDOVars.s_attackers, zdo.GetInt(ZDOVars.s_attackers, 0) + 1);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        StandInWorld.DestroyObject(gameObject, m_nview);
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public PieceTable m_buildPieces;
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private string m_playerName = "";
    private long m_playerID;
    private bool m_pvp;
    private Skills m_skills;

    public static List<Player> GetAllPlayers() => s_players;

    protected override void Awake()
    {
        m_faction = Faction.Players;
        base.Awake();
        m_skills = GetComponent<Skills>() ?? gameObject.AddComponent<Skills>();
        m_skills.m_player = this;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this)
        {
            m_localPlayer = null;
        }
    }

    public override bool IsPlayer() => true;
    public override bool IsPVPEnabled() => m_pvp;

    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public Skills GetSkills() => m_skills;
    /// <summary>
    /// This always gives false in this stub, so TeleportTo never refuses. The game's player gives
    /// true while a teleport is under way.
    /// </summary>
    public bool IsTeleporting() => false;

    public void SetPlayerID(long playerID, string name)
    {
        m_playerID = playerID;
        m_playerName = name;
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner())
        {
            m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
            m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
        }
    }

    public bool IsEncumbered()
    {
        float weight = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
        {
            weight += item.m_shared.m_weight * item.m_stack;
        }
        return weight > 300f;
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(type, amount > 0 ? msg + " x" + amount : msg);
        }
    }

    public void ShowPickupMessage(ItemDrop.ItemData item, int amount)
    {
        Message(MessageHud.MessageType.TopLeft, "$msg_added " + item.m_shared.m_name, amount, item.GetIcon());
    }

    // Knows a recipe once every resource it needs has been carried.
    public void UpdateKnownRecipesList()
    {
        if (ObjectDB.instance != null)
        {
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe != null && recipe.m_enabled && recipe.m_item != null
                    && Array.TrueForAll(recipe.m_resources, r => r.m_resItem != null
                        && m_inventory.HaveItem(r.m_resItem.m_itemData.m_shared.m_name)))
                {
                    m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
                }
            }
        }
        UpdateAvailablePiecesList();
    }

    public void UpdateAvailablePiecesList()
    {
        if (m_buildPieces != null)
        {
            m_buildPieces.UpdateAvailable(m_knownRecipes, this, false, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSpawned()
    {
        SetPlayerID(m_playerID, m_playerName);
        SyncHealth();
        UpdateKnownRecipesList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        m_dead = true;
        CreateTombStone();
        Message(MessageHud.MessageType.Center, "$msg_youdied");
    }

    // The carried items move into a tombstone where the player fell.
    private void CreateTombStone()
    {
        if (m_inventory.NrOfItems() == 0)
        {
            return;
        }
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player_tombstone") : null;
        GameObject go;
        if (prefab != null)
        {
            go = Instantiate(prefab, transform.position, transform.rotation);
        }
        else
        {
            go = new GameObject("Player_tombstone");
            go.SetActive(false);
            go.transform.position = transform.position;
            go.AddComponent<ZNetView>();
            Container box = go.AddComponent<Container>();
            box.m_name = "$piece_tombstone";
            box.m_width = m_inventory.GetWidth();
            box.m_height = m_inventory.GetHeight();
            go.AddComponent<TombStone>();
            go.SetActive(true);
        }
        TombStone tomb = go.GetComponent<TombStone>();
        Inventory grave = tomb.m_container.GetInventory();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            item.m_equipped = false;
            grave.AddItem(item);
        }
        m_inventory.RemoveAll();
        tomb.Setup(m_playerName, m_playerID);
    }

    /// <summary>
    /// In this stub the player moves at once and distantTeleport is ignored. The game's player
    /// starts a teleport that ends over later frames.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (IsTeleporting())
        {
            return false;
        }
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    // Builds the piece two metres in front of the player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        if (piece == null)
        {
            return false;
        }
        Vector3 spot = transform.position + transform.forward * 2f;
        GameObject placed = Instantiate(piece.gameObject, spot, transform.rotation);
        Piece built = placed.GetComponent<Piece>();
        built.SetCreator(m_playerID, default);
        foreach (IPlaced listener in placed.GetComponents<IPlaced>())
        {
            listener.OnPlaced();
        }
        WearNTear wear = placed.GetComponent<WearNTear>();
        if (wear != null)
        {
            wear.OnPlaced();
        }
        return true;
    }

    // The host's local player: a Player with the character's id and saved custom data, holding the
    // given items (those ObjectDB knows), then spawned.
    public static Player StandInSpawnLocal(string characterName, IEnumerable<KeyValuePair<string, int>> items)
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        if (profile == null)
        {
            profile = new PlayerProfile(characterName);
        }
        if (ObjectDB.instance == null)
        {
            new GameObject("_GameMain").AddComponent<ObjectDB>();
        }
        GameObject go = new GameObject("Player");
        go.SetActive(false);
        go.AddComponent<ZNetView>();
        Player player = go.AddComponent<Player>();
        go.SetActive(true);
        m_localPlayer = player;
        player.m_playerID = profile.GetPlayerID();
        player.m_playerName = characterName;
        player.m_customData = new Dictionary<string, string>(profile.StandInCustomData);
        if (items != null)
        {
            foreach (KeyValuePair<string, int> entry in items)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(entry.Key);
                if (prefab == null)
                {
                    Debug.LogWarning("No item " + entry.Key + " in this game; " + characterName + " has none");
                    continue;
                }
                ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = entry.Value;
                if (entry.Value > 0 && !player.m_inventory.AddItem(item))
                {
                    Debug.LogWarning("No room for " + entry.Value + " " + entry.Key + " in " + characterName + "'s inventory");
                }
            }
        }
        player.OnSpawned();
        return player;
    }
}

// The character's save file: id, name, custom data and the inventory.
public class PlayerProfile
{
    private readonly string m_filename;
    private readonly string m_playerName;
    private long m_playerID;
    private byte[] m_inventoryData = new byte[0];
    internal Dictionary<string, string> StandInCustomData = new Dictionary<string, string>();

    public PlayerProfile(string characterName)
    {
        m_playerName = characterName;
        // The host points BepInEx at its data folder; characters sit beside BepInEx there.
        string root = Path.GetDirectoryName(BepInEx.Paths.BepInExRootPath);
        m_filename = Path.Combine(root, "characters", characterName + ".fch");
        if (!LoadPlayerFromDisk())
        {
            m_playerID = new System.Random().NextInt64(1, long.MaxValue);
        }
    }

    public string GetName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    public void SavePlayerData(Player player)
    {
        StandInCustomData = new Dictionary<string, string>(player.m_customData);
        ZPackage pkg = new ZPackage();
        player.GetInventory().Save(pkg);
        m_inventoryData = pkg.GetArray();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SavePlayerToDisk()
    {
        try
        {
            if (Player.m_localPlayer != null)
            {
                SavePlayerData(Player.m_localPlayer);
            }
            ZPackage pkg = new ZPackage();
            pkg.Write(m_playerID);
            pkg.Write(m_playerName);
            pkg.Write(StandInCustomData.Count);
            foreach (KeyValuePair<string, string> kv in StandInCustomData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
            pkg.Write(m_inventoryData);
            Directory.CreateDirectory(Path.GetDirectoryName(m_filename));
            File.WriteAllBytes(m_filename, pkg.GetArray());
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("Could not save the character " + m_playerName + ": " + e.Message);
            return false;
        }
    }

    private bool LoadPlayerFromDisk()
    {
        if (!File.Exists(m_filename))
        {
            return false;
        }
        try
        {
            ZPackage pkg = new ZPackage(File.ReadAllBytes(m_filename));
            m_playerID = pkg.ReadLong();
            pkg.ReadString();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                string key = pkg.ReadString();
                StandInCustomData[key] = pkg.ReadString();
            }
            m_inventoryData = pkg.ReadByteArray();
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("Could not read the character " + m_playerName + ": " + e.Message);
            return false;
        }
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Blocking,
        Axes,
        Bows,
        ElementalMagic,
        BloodMagic,
        Unarmed,
        Pickaxes,
        WoodCutting,
        Crossbows,
        Jump,
        Sneak,
        Run,
        Swim,
        Fishing,
        Cooking,
        Farming,
        Crafting,
        Ride
    }

    public class SkillDef
    {
        public SkillType m_skill;
    }

    private class Skill
    {
        public float m_level;
        public float m_accumulator;
    }

    public Player m_player;
    public List<SkillDef> m_skills = new List<SkillDef>();
    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private void Awake()
    {
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
        {
            if (type != SkillType.None)
            {
                m_skills.Add(new SkillDef { m_skill = type });
            }
        }
    }

    public SkillDef GetSkillDef(SkillType type) => m_skills.Find(d => d.m_skill == type);

    // Each level takes one more point of practice than the last; 100 is the top.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        SkillDef def = GetSkillDef(skillType);
        if (def == null)
        {
            return;
        }
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            skill = new Skill();
            m_skillData[skillType] = skill;
        }
        if (skill.m_level >= 100f)
        {
            return;
        }
        skill.m_accumulator += factor;
        while (skill.m_level < 100f && skill.m_accumulator >= skill.m_level + 1f)
        {
            skill.m_accumulator -= skill.m_level + 1f;
            skill.m_level++;
            if (m_player != null)
            {
                m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + skill.m_level);
            }
        }
    }
}

public class HitData
{
    public DamageTypes m_damage;
    public bool m_ignorePVP;
    public ZDOID m_attacker = ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker == ZDOID.None || ZNetScene.instance == null)
        {
            return null;
        }
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    [Serializable]
    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage() => m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    [Flags]
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }
}

// A creature's brain: here it only picks the nearest enemy as its target.
public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 30f;
    protected Character m_character;
    protected Character m_targetCreature;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
    }

    protected virtual void Update()
    {
        if (m_character == null || m_character.IsDead())
        {
            return;
        }
        m_targetCreature = null;
        float best = m_viewRange;
        foreach (Character other in Character.GetAllCharacters())
        {
            float distance = Vector3.Distance(other.transform.position, transform.position);
            if (other != m_character && !other.IsDead() && distance < best && IsEnemy(m_character, other))
            {
                best = distance;
                m_targetCreature = other;
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == b)
        {
            return false;
        }
        if (a is Player && b is Player)
        {
            return a.IsPVPEnabled() && b.IsPVPEnabled();
        }
        return a.m_faction != b.m_faction;
    }
}

public class Talker : MonoBehaviour
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
        Ping
    }
}
