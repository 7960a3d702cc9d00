// Stand-in for Jotunn.Managers (the Jotunn library is not on these machines): only what Clans calls.
// The managers hold what mods register through them and put it into the game's registries (ZNetScene, ObjectDB).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Utils;
using UnityEngine;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private readonly Dictionary<Assembly, CustomLocalization> byMod = new Dictionary<Assembly, CustomLocalization>();

        public static LocalizationManager Instance { get; } = new LocalizationManager();

        // One localization per calling mod.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public CustomLocalization GetLocalization()
        {
            Assembly mod = Assembly.GetCallingAssembly();
            if (!byMod.TryGetValue(mod, out CustomLocalization localization))
            {
                byMod[mod] = localization = new CustomLocalization();
            }
            return localization;
        }
    }

    public class PrefabManager
    {
        private readonly Dictionary<string, CustomPrefab> prefabs = new Dictionary<string, CustomPrefab>();
        private GameObject container;

        public static PrefabManager Instance { get; } = new PrefabManager();

        // Raised once the game's own prefabs exist (the host calls StandInFireVanillaPrefabsAvailable).
        public static event Action OnVanillaPrefabsAvailable;

        public static void StandInFireVanillaPrefabsAvailable()
        {
            Fire(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));
            Instance.AddAllToScene();
        }

        // Each handler runs on its own, so one failing mod does not stop the others.
        internal static void Fire(Action handlers, string name)
        {
            foreach (Action handler in handlers?.GetInvocationList() ?? new Delegate[0])
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Logger.LogError("A handler of " + name + " failed: " + e);
                }
            }
        }

        public void AddPrefab(CustomPrefab customPrefab)
        {
            if (customPrefab?.Prefab == null)
            {
                Logger.LogWarning("A custom prefab without a GameObject was not added");
                return;
            }
            if (prefabs.ContainsKey(customPrefab.Prefab.name))
            {
                Logger.LogWarning("A prefab named " + customPrefab.Prefab.name + " was already added");
                return;
            }
            prefabs[customPrefab.Prefab.name] = customPrefab;
            AddToScene(customPrefab.Prefab);
        }

        // The mod's prefabs first, then the game's networked prefabs, then its items.
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (prefabs.TryGetValue(name, out CustomPrefab custom))
            {
                return custom.Prefab;
            }
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null)
            {
                found = ObjectDB.instance.GetItemPrefab(name);
            }
            return found;
        }

        // A copy of a prefab, kept under an inactive holder so it does not run as a live object.
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject original = GetPrefab(baseName);
            if (original == null)
            {
                Logger.LogWarning("Cannot copy " + baseName + " to " + name + ": no such prefab");
                return null;
            }
            if (container == null)
            {
                container = new GameObject("Jotunn_PrefabContainer");
                container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(container);
            }
            GameObject clone = UnityEngine.Object.Instantiate(original, container.transform);
            clone.name = name;
            return clone;
        }

        private void AddToScene(GameObject prefab)
        {
            if (ZNetScene.instance != null)
            {
                ZNetScene.instance.StandInAddPrefab(prefab);
            }
        }

        private void AddAllToScene()
        {
            foreach (CustomPrefab custom in prefabs.Values)
            {
                AddToScene(custom.Prefab);
            }
        }

        public static class Cache
        {
            // Prefabs and their components by name; other asset types (materials, sounds) are not loaded
            // on this headless host.
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                GameObject prefab = Instance.GetPrefab(name);
                if (typeof(T) == typeof(GameObject))
                {
                    return prefab as T;
                }
                return prefab != null && typeof(Component).IsAssignableFrom(typeof(T)) ? prefab.GetComponent(typeof(T)) as T : null;
            }
        }
    }

    public class ItemManager
    {
        private readonly List<CustomItem> items = new List<CustomItem>();
        private bool inObjectDB;

        public static ItemManager Instance { get; } = new ItemManager();

        // Raised once the mods' items are in ObjectDB (the host calls StandInFireItemsRegistered).
        public static event Action OnItemsRegistered;

        public static void StandInFireItemsRegistered()
        {
            Instance.inObjectDB = true;
            foreach (CustomItem item in Instance.items)
            {
                Instance.AddToObjectDB(item);
            }
            PieceManager.Instance.StandInAddToPieceTables();
            PrefabManager.Fire(OnItemsRegistered, nameof(OnItemsRegistered));
        }

        public bool AddItem(CustomItem customItem)
        {
            if (customItem?.ItemPrefab == null || customItem.ItemDrop == null)
            {
                Logger.LogWarning("An item without a prefab or ItemDrop was not added");
                return false;
            }
            if (items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Logger.LogWarning("An item named " + customItem.ItemPrefab.name + " was already added");
                return false;
            }
            items.Add(customItem);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customItem.ItemPrefab, false));
            if (inObjectDB)
            {
                AddToObjectDB(customItem);
            }
            return true;
        }

        // Nothing on this host crafts or cooks, so recipes and cooking conversions are taken and dropped.
        public bool AddRecipe(CustomRecipe customRecipe) => true;

        public bool AddItemConversion(CustomItemConversion customItemConversion) => true;

        private void AddToObjectDB(CustomItem item)
        {
            if (ObjectDB.instance != null)
            {
                ObjectDB.instance.StandInAddItem(item.ItemPrefab);
            }
        }
    }

    public class PieceManager
    {
        private readonly List<CustomPiece> pieces = new List<CustomPiece>();

        public static PieceManager Instance { get; } = new PieceManager();

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece?.PiecePrefab == null || customPiece.Piece == null)
            {
                Logger.LogWarning("A piece without a prefab or Piece was not added");
                return false;
            }
            if (pieces.Any(p => p.PiecePrefab.name == customPiece.PiecePrefab.name))
            {
                Logger.LogWarning("A piece named " + customPiece.PiecePrefab.name + " was already added");
                return false;
            }
            pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(new CustomPrefab(customPiece.PiecePrefab, false));
            AddToPieceTable(customPiece);
            return true;
        }

        internal void StandInAddToPieceTables()
        {
            foreach (CustomPiece piece in pieces)
            {
                AddToPieceTable(piece);
            }
        }

        // The piece joins the build menu of its tool (e.g. the Hammer item's piece table).
        private static void AddToPieceTable(CustomPiece piece)
        {
            GameObject tool = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(piece.PieceTable) : null;
            PieceTable table = tool != null ? tool.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces : null;
            if (table != null && !table.m_pieces.Contains(piece.PiecePrefab))
            {
                table.m_pieces.Add(piece.PiecePrefab);
            }
        }
    }

    public class GUIManager
    {
        public static GUIManager Instance { get; } = new GUIManager();

        // No renderer here: window and HUD code is not built at run time.
        public static bool IsHeadless() => true;

        // The host has no keyboard or mouse input for a window to hold.
        public static void BlockInput(bool block)
        {
        }

        public Color ValheimOrange => new Color(1f, 0.631f, 0.235f, 1f);

        // The game's sprite atlas is not loaded on this headless host.
        public Sprite GetSprite(string spriteName) => null;
    }

    // Admin-only config entries (tagged ConfigurationManagerAttributes.IsAdminOnly) follow the server: a player
    // asks for them once welcomed, and the server sends each change to every player.
    public class SynchronizationManager
    {
        // One routed message carries (plug-in GUID, section, key, value); an empty GUID carries "request" or "done".
        private const string Rpc = "StandInJotunnConfig";
        private volatile bool playerIsAdmin;
        private ZRoutedRpc registeredOn;
        private bool watching;
        private readonly HashSet<string> updated = new HashSet<string>();

        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        // Raised on a player once a batch of the server's config values has been applied.
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // Whether the server lists this player in its adminlist.txt (true on the server itself).
        public bool PlayerIsAdmin => playerIsAdmin;

        // Called by the network once the session is up (the server at start, a player when welcomed).
        public void StandInSetAdmin(bool isAdmin)
        {
            playerIsAdmin = isAdmin;
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null || ZNet.instance == null)
            {
                return;
            }
            if (rpc != registeredOn)
            {
                registeredOn = rpc;
                rpc.Register<string, string, string, string>(Rpc, OnMessage);
            }
            if (ZNet.instance.IsServer())
            {
                WatchServerConfigs();
            }
            else
            {
                rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, "", "", "request", "");
            }
        }

        private static IEnumerable<(string Guid, ConfigEntryBase Entry)> AdminEntries() =>
            from plugin in Chainloader.PluginInfos.Values
            where plugin.Instance != null
            from key in plugin.Instance.Config.Keys
            let entry = plugin.Instance.Config[key]
            where entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(t => t.IsAdminOnly)
            select (plugin.Metadata.GUID, entry);

        private void WatchServerConfigs()
        {
            if (watching)
            {
                return;
            }
            watching = true;
            foreach (PluginInfo plugin in Chainloader.PluginInfos.Values.Where(p => p.Instance != null))
            {
                string guid = plugin.Metadata.GUID;
                plugin.Instance.Config.SettingChanged += (sender, args) =>
                {
                    if (ZNet.instance != null && ZNet.instance.IsServer()
                        && args.ChangedSetting.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(t => t.IsAdminOnly))
                    {
                        Send(ZRoutedRpc.Everybody, new[] { (guid, args.ChangedSetting) });
                    }
                };
            }
        }

        private static void Send(long target, IEnumerable<(string Guid, ConfigEntryBase Entry)> entries)
        {
            foreach ((string guid, ConfigEntryBase entry) in entries)
            {
                ZRoutedRpc.instance?.InvokeRoutedRPC(target, Rpc, guid, entry.Definition.Section, entry.Definition.Key, entry.GetSerializedValue());
            }
            ZRoutedRpc.instance?.InvokeRoutedRPC(target, Rpc, "", "", "done", "");
        }

        private void OnMessage(long sender, string guid, string section, string key, string value)
        {
            bool server = ZNet.instance != null && ZNet.instance.IsServer();
            if (guid.Length == 0 && key == "request")
            {
                if (server)
                {
                    Send(sender, AdminEntries().ToList());
                }
                return;
            }
            if (server)
            {
                return;
            }
            if (guid.Length == 0 && key == "done")
            {
                var args = new ConfigurationSynchronizationEventArgs
                {
                    UpdatedPluginGUIDs = new HashSet<string>(updated)
                };
                updated.Clear();
                OnConfigurationSynchronized?.Invoke(this, args);
                return;
            }
            var definition = new ConfigDefinition(section, key);
            if (Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo plugin) && plugin.Instance != null
                && plugin.Instance.Config.ContainsKey(definition))
            {
                ConfigEntryBase entry = plugin.Instance.Config[definition];
                entry.StandInLocalText ??= entry.GetSerializedValue();
                entry.SetSerializedValue(value);
                updated.Add(guid);
            }
        }
    }
}
