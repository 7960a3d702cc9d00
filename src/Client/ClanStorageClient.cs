/*
 * Opens a clan storage tab as a game container that exists only on this client. Open asks the
 * server for a lease, and Show loads the returned snapshot into a hidden container that follows
 * the player, then opens it in the inventory panel. Player edits set a timer so the next Tick
 * uploads a snapshot. Closing the panel uploads the final contents along with the release of the
 * lease. Server messages can replace the contents or end the lease, and Harmony patches keep the
 * game's own container code away from this object.
 */
using Clans.Core;
using Clans.Net;
using Clans.UI;
using HarmonyLib;
using UnityEngine;
using static Clans.Server.StorageService;

namespace Clans.Client;

internal static class ClanStorageClient
{
    internal static event System.Action Changed;

    /// <summary>
    /// A nonzero lease id means the server granted access. Every upload path checks it.
    /// </summary>
    internal static bool IsOpen => leaseId != 0;
    internal static TabKind OpenKind => openKind;
    internal static int OpenIndex => openIndex;

    private static GameObject host;
    private static Container container;
    private static long leaseId;
    private static TabKind openKind;
    private static int openIndex;

    internal static bool IsOurs(Container c)
    {
        // Only one client-side container exists, so reference equality identifies it.
        return c != null && container != null && c == container;
    }

    internal static bool IsOurs(Inventory inventory)
    {
        return inventory != null && container != null && container.m_inventory == inventory;
    }

    internal static bool Loading => loading;

    internal static bool CanTake =>
        IsOpen && (openKind == TabKind.Personal || ClanClient.HasPermission(ClanPermission.StorageWithdraw));

    internal static bool CanPut =>
        IsOpen && (openKind == TabKind.Personal || ClanClient.HasPermission(ClanPermission.StorageDeposit));

    // The kind and index are the user's intent; the server rechecks membership.
    internal static void Open(TabKind kind, int index, System.Action<NetResult> done = null)
    {
        // Does nothing without a player or an inventory panel. Otherwise it closes any open panel
        // and releases the old lease first, so at most one lease is held. Show runs only on
        // success, while done is called either way.
        if (Player.m_localPlayer == null || InventoryGui.instance == null)
            return;
        ClosePanel();
        SendClose();
        ClanRequests.Send(Op.OpenStorage,
            pkg => { pkg.Write((byte)kind); pkg.Write(index); },
            result =>
            {
                if (result.Ok)
                    Show(result.Extra);
                done?.Invoke(result);
            });
    }

    private static void Show(ZPackage extra)
    {
        // The reads must follow the server's reply order: lease, kind, index, snapshot.
        leaseId = extra.ReadLong();
        openKind = (TabKind)extra.ReadByte();
        openIndex = extra.ReadInt();
        byte[] snapshot = extra.ReadByteArray();
        Ensure();
        // Clan tabs are named 1-based, so index 0 shows as 1.
        container.m_name = openKind == TabKind.Personal
            ? "$clans_storage_personal"
            : string.Format(Localization.instance.Localize("$clans_storage_tab_name"), openIndex + 1);
        container.GetInventory().m_name = container.m_name;
        Load(snapshot);
        ClansWindow.Close();
        // InventoryGui measures the player's distance every frame and closes the
        // panel past its stash radius. The stash must stand by the player.
        if (Player.m_localPlayer != null)
            host.transform.position = Player.m_localPlayer.transform.position;
        host.SetActive(true);
        InventoryGui.instance.Show(container, 1);
        Changed?.Invoke();
    }

    /// <summary>
    /// Builds the host once and reuses it afterward. The Marker goes on before the Container, so
    /// the patched Awake recognizes it. Switching the host on and then off runs that Awake once,
    /// which creates the inventory while the host stays hidden.
    /// </summary>
    private static void Ensure()
    {
        if (container != null)
            return;
        host = new GameObject("Clans_Storage");
        Object.DontDestroyOnLoad(host);
        host.SetActive(false);
        host.AddComponent<Marker>();

        GameObject view = new GameObject("Clans_StorageView");
        // The view child stays inactive, so its ZNetView never runs its own setup. AwakePatch
        // still finds it, because inactive children are included.
        view.SetActive(false);
        view.transform.SetParent(host.transform, false);
        view.AddComponent<ZNetView>();

        container = host.AddComponent<Container>();
        container.m_name = "$clans_storage";
        container.m_width = Width;
        container.m_height = Height;
        host.SetActive(true);
        host.SetActive(false);
    }

    private static void Load(byte[] bytes)
    {
        Inventory inventory = container.GetInventory();
        // The flag makes OnInventoryChanged ignore the changes Load itself causes. The finally
        // block clears it even if Load throws. A null or empty snapshot empties the inventory.
        loading = true;
        try
        {
            if (bytes == null || bytes.Length == 0)
                inventory.RemoveAll();
            else
                inventory.Load(new ZPackage(bytes));
        }
        finally
        {
            loading = false;
        }
    }

    private static byte[] Save()
    {
        ZPackage pkg = new ZPackage();
        container.GetInventory().Save(pkg);
        return pkg.GetArray();
    }

    private static bool loading;
    private static float sendTimer = -1f;

    private static void OnInventoryChanged()
    {
        // Inventory.Load also changes it; the loaded copy already is the server's.
        if (loading || leaseId == 0)
            return;
        // Zero means upload on the very next Tick. Several changes in one frame still produce a
        // single upload.
        sendTimer = 0f;
    }

    internal static void Tick(float dt)
    {
        // -1 means no upload is pending.
        if (sendTimer < 0f)
            return;
        sendTimer -= dt;
        if (sendTimer > 0f)
            return;
        sendTimer = -1f;
        if (leaseId == 0 || container == null)
            return;

        // The lease and bytes are captured now, so the writer sends what the inventory held at
        // this moment.
        long id = leaseId;
        byte[] bytes = Save();
        ClanRequests.Report(Op.StorageSnapshot, pkg => { pkg.Write(id); pkg.Write(bytes); });
    }

    private static void SendClose()
    {
        if (leaseId == 0 || container == null)
            return;

        long id = leaseId;
        byte[] bytes = Save();
        // The lease is cleared before sending. After that, edits and a second call do nothing.
        leaseId = 0;
        sendTimer = -1f;
        ClanRequests.Report(Op.CloseStorage, pkg => { pkg.Write(id); pkg.Write(bytes); });
        if (host != null)
            host.SetActive(false);
        Changed?.Invoke();
    }

    private static void OnClosed(uint reqId, ZPackage body)
    {
        long id = body.ReadLong();
        string reason = body.ReadString();
        // Messages for an older lease are ignored.
        if (id != leaseId || container == null)
            return;

        leaseId = 0;
        sendTimer = -1f;
        // A closed vault must not keep painting the previous contents.
        ClosePanel();
        // Cleared under the loading flag, so the emptying is not treated as a player edit.
        loading = true;
        try
        {
            container.GetInventory().RemoveAll();
        }
        finally
        {
            loading = false;
        }

        if (host != null)
            host.SetActive(false);
        if (!string.IsNullOrEmpty(reason))
            ClanNotices.ShowError(Localization.instance.Localize(reason));
        Changed?.Invoke();
    }

    private static void ClosePanel()
    {
        InventoryGui gui = InventoryGui.instance;
        if (gui != null && container != null && gui.m_currentContainer == container)
            gui.CloseContainer();
    }

    private static void OnResync(uint reqId, ZPackage body)
    {
        long id = body.ReadLong();
        byte[] bytes = body.ReadByteArray();
        string reason = body.ReadString();
        // Replaces the local contents with the server's copy for the current lease, then shows the
        // reason.
        if (id != leaseId || container == null)
            return;

        Load(bytes);
        ClanNotices.ShowError(Localization.instance.Localize(reason));
    }

    internal static void Init()
    {
        ClanNet.RegisterClient(Op.StorageResync, OnResync);
        ClanNet.RegisterClient(Op.StorageClosed, OnClosed);
    }

    internal static void Reset()
    {
        // Save before forgetting the lease. Quitting while the vault is open
        // must not orphan the server's lease.
        try
        {
            SendClose();
        }
        catch (System.Exception)
        {
            // World objects may already be gone.
        }

        // Set again here in case SendClose threw partway through.
        leaseId = 0;
        sendTimer = -1f;
        if (container != null)
            container.GetInventory().RemoveAll();
    }

    internal sealed class Marker : MonoBehaviour
    {
        /// <summary>
        /// Runs after movement every frame, so the inventory panel's distance check never closes
        /// the stash.
        /// </summary>
        private void LateUpdate()
        {
            if (Player.m_localPlayer != null)
                transform.position = Player.m_localPlayer.transform.position;
        }
    }

    [HarmonyPatch(typeof(Container), "Awake")]
    private static class AwakePatch
    {
        /// <summary>
        /// Containers without the Marker keep the game's code. Ours gets its inventory built
        /// directly and its change hook wired to the upload timer. Returning false skips the game's
        /// Awake.
        /// </summary>
        private static bool Prefix(Container __instance)
        {
            if (__instance.GetComponent<Marker>() == null)
                return true;
            __instance.m_nview = __instance.GetComponentInChildren<ZNetView>(true);
            __instance.m_inventory = new Inventory(__instance.m_name, null, __instance.m_width, __instance.m_height);
            __instance.m_inventory.m_onChanged += OnInventoryChanged;
            return false;
        }
    }

    // Both must skip the game's code for this container, which has no ZDO.
    [HarmonyPatch(typeof(Container), "IsOwner")]
    private static class IsOwnerPatch
    {
        private static bool Prefix(Container __instance, ref bool __result)
        {
            if (!IsOurs(__instance))
                return true;
            // Claims ownership so the panel lets the player edit the contents.
            __result = true;
            return false;
        }
    }

    [HarmonyPatch(typeof(Container), "SetInUse")]
    private static class SetInUsePatch
    {
        private static bool Prefix(Container __instance, bool inUse)
        {
            if (!IsOurs(__instance))
                return true;
            // The panel marks the container as no longer in use when it closes, which ends the
            // lease.
            if (!inUse)
                SendClose();
            return false;
        }
    }

    // StackAll on this container only runs when the player may deposit.
    [HarmonyPatch(typeof(Container), "StackAll")]
    private static class StackAllPatch
    {
        private static bool Prefix(Container __instance)
        {
            if (!IsOurs(__instance))
                return true;
            // Without deposit permission, stack-all does nothing here.
            if (CanPut && Player.m_localPlayer != null)
                __instance.GetInventory().StackAll(Player.m_localPlayer.GetInventory(), false);
            return false;
        }
    }
}
