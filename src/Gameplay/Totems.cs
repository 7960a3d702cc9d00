using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Clans.Gameplay;

/// Clan-activity objects placed in the world. Each carries a small per-object record (activity, kind, clan) in its
/// own ZDO, so the usual ZDO sync carries it to every client.
internal static class Totems
{
    private static HashSet<int> stampedPrefabs;
    private static int placerHash;
    /// <summary>
    /// Shared scratch list reused by every search; cleared before each use, so the method is not
    /// reentrant.
    /// </summary>
    private static readonly List<ZDO> sectorObjects = new();

    /// Creates a persistent saved object of the given prefab at the given position and rotation.
    internal static ZDO CreateObject(string prefabName, Vector3 position, Quaternion rotation)
    {
        // The prefab id is the stable hash of the name, so the same name yields the same id on
        // every client and across sessions.
        int hash = StringExtensionMethods.GetStableHashCode(prefabName);
        ZDO zdo = ZDOMan.instance.CreateNewZDO(position, hash);
        // Persistent so the object is saved with the world instead of being dropped when its zone
        // unloads.
        zdo.Persistent = true;
        zdo.Type = ZDO.ObjectType.Default;
        // Set again explicitly so the ZDO carries the prefab id the scene uses to instantiate it.
        zdo.SetPrefab(hash);
        zdo.SetRotation(rotation);
        return zdo;
    }

    /// The per-object record.
    internal static void Stamp(ZDO zdo, long activityId, ClansPrefabs.TotemKind kind, long clanId)
    {
        // Activity and clan ids are stored as longs; an activity id of 0 reads as unstamped, and
        // FindStamped refuses it.
        zdo.Set(ClansPrefabs.ActivityKey, activityId);
        zdo.Set(ClansPrefabs.KindKey, (int)kind);
        zdo.Set(ClansPrefabs.ClanKey, clanId);
    }

    /// <summary>
    /// An unstamped object reads kind 0, whatever that enum value is.
    /// </summary>
    internal static ClansPrefabs.TotemKind KindOf(ZDO zdo) => (ClansPrefabs.TotemKind)zdo.GetInt(ClansPrefabs.KindKey);

    internal static bool IsPlacer(ZDO zdo)
    {
        Prepare();
        return zdo.GetPrefab() == placerHash;
    }

    /// Every object stamped with this activity that sits within `reach` of `near`.
    internal static void FindStamped(long activityId, Vector3 near, float reach, List<ZDO> into)
    {
        into.Clear();
        if (ZDOMan.instance is null || activityId == 0) return;
        Prepare();
        // Sectors are 64 m wide, so a reach of 100 m rounds up to 2 sectors each way; the exact XZ
        // distance test below trims the square back to a circle.
        int sectorReach = Mathf.CeilToInt(reach / ZoneSystem.c_ZoneSize);
        sectorObjects.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(near), new SimulationDistance(sectorReach, 0), sectorObjects);
        foreach (ZDO z in sectorObjects)
        {
            // Prefab filter first, since it is a cheap hash lookup that skips most objects before
            // any ZDO field is read.
            if (!stampedPrefabs.Contains(z.GetPrefab())) continue;
            if (z.GetLong(ClansPrefabs.ActivityKey) != activityId) continue;
            // Horizontal distance only, so height differences never exclude a marker.
            if (Utils.DistanceXZ(z.GetPosition(), near) > reach) continue;
            into.Add(z);
        }
    }

    private static void Prepare()
    {
        // Lazy so the hashes are built on first use; the placer is itself a stamped prefab.
        if (stampedPrefabs is not null) return;
        placerHash = StringExtensionMethods.GetStableHashCode(ClansPrefabs.Placer);
        stampedPrefabs = new HashSet<int>
        {
            StringExtensionMethods.GetStableHashCode(ClansPrefabs.RaceStart),
            StringExtensionMethods.GetStableHashCode(ClansPrefabs.RaceEnd),
            StringExtensionMethods.GetStableHashCode(ClansPrefabs.WorldBoss),
            placerHash,
        };
    }

    /// Moves the object onto the terrain once, as soon as its zone is loaded and the ground height can be read;
    /// until then later calls try again.
    internal static void SnapToGround(ZNetView view, Transform transform)
    {
        ZDO zdo = view.GetZDO();
        // Checked first so an already snapped object costs one ZDO read per call.
        if (zdo.GetBool(ClansPrefabs.SnappedKey)) return;
        if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(transform.position)) return;
        // Ground height can fail even in a loaded zone; returning without setting the flag lets a
        // later call retry.
        if (!ZoneSystem.instance.GetGroundHeight(transform.position, out float ground)) return;
        Vector3 spot = transform.position;
        spot.y = ground;
        transform.position = spot;
        // Written to the ZDO too, so other clients and the saved world get the snapped position,
        // not just this transform.
        zdo.SetPosition(spot);
        zdo.Set(ClansPrefabs.SnappedKey, true);
    }
}

/// Attached to the guild-feast prefabs: gives each placed feast a limited lifetime, stored in its ZDO, after which
/// the owner removes it.
internal sealed class GuildFeast : MonoBehaviour
{
    internal const string ExpiresKey = "clans_feast_expires";
    private const float SpawnDistance = 2f;
    private const float CheckSeconds = 2f;

    private static int groundMask;

    private ZNetView nview;

    private void Awake()
    {
        nview = GetComponent<ZNetView>();
        if (nview == null || nview.GetZDO() is null) return;
        // Only objects with a live ZDO get the timer; the first check runs after CheckSeconds, not
        // at once.
        InvokeRepeating(nameof(Check), CheckSeconds, CheckSeconds);
    }

    /// Remaining lifetime in game seconds, or null where there's no running world or no stamped expiry.
    internal double? SecondsLeft()
    {
        ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
        long expires = zdo?.GetLong(ExpiresKey) ?? 0;
        if (expires == 0 || ZNet.instance == null) return null;
        // Game-time ticks converted to seconds; negative once expired. Example: 90 s left gives
        // 90.0.
        return (expires - ZNet.instance.GetTime().Ticks) / (double)TimeSpan.TicksPerSecond;
    }

    /// The owner stamps a missing expiry from the configured lifetime and removes the feast once it has run out.
    private void Check()
    {
        // Only the owner writes the expiry or destroys, so clients never race to remove the same
        // feast.
        if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
        ZDO zdo = nview.GetZDO();
        // Covers feasts that arrived without an expiry, using the configured lifetime from the
        // moment the owner first checks.
        if (zdo.GetLong(ExpiresKey) == 0) zdo.Set(ExpiresKey, ExpiryFromNow(Settings.ClansSettings.Feasts.LifetimeMinutes));
        if (SecondsLeft() is double left && left <= 0) nview.Destroy();
    }

    /// <summary>
    /// A lifetime below one minute, including zero or negative, is raised to one minute.
    /// </summary>
    private static long ExpiryFromNow(int minutes) => ZNet.instance.GetTime().Ticks + TimeSpan.FromMinutes(Math.Max(1, minutes)).Ticks;

    /// Places the feast a couple of metres in front of the local player, on the ground, as a built piece that
    /// expires after `lifetimeMinutes`.
    internal static bool Spawn(ClansPrefabs.GuildFeastVariant variant, int lifetimeMinutes)
    {
        Player player = Player.m_localPlayer;
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(variant.Prefab) : null;
        if (player == null || prefab == null || ZNet.instance == null) return false;

        Vector3 forward = player.transform.forward;
        forward.y = 0;
        // Flattened to the ground plane; looking straight up or down leaves almost nothing, so
        // world forward is used instead.
        forward = forward.sqrMagnitude > 0.001f ? forward.normalized : Vector3.forward;

        // Stop short of an obstruction in front of the player, then find the ground under the spot.
        if (groundMask == 0) groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        float distance = SpawnDistance;
        if (Physics.Raycast(player.transform.position + Vector3.up, forward, out RaycastHit wall, SpawnDistance + 0.6f, groundMask))
            distance = Mathf.Clamp(wall.distance - 0.6f, 0.6f, SpawnDistance);
        Vector3 spot = player.transform.position + forward * distance;
        // Casts from 2 m above down 5 m, so ground up to 3 m below the spot is found; otherwise
        // the player's height is used.
        if (Physics.Raycast(spot + Vector3.up * 2f, Vector3.down, out RaycastHit ground, 5f, groundMask)) spot = ground.point;
        else spot.y = player.transform.position.y;

        // Face the player.
        Quaternion rotation = Quaternion.LookRotation(-forward);

        GameObject feast = UnityEngine.Object.Instantiate(prefab, spot, rotation);
        ZNetView view = feast.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        // Stamped at spawn so the lifetime counts from placement rather than from the owner's
        // first check.
        if (zdo != null) zdo.Set(ExpiresKey, ExpiryFromNow(lifetimeMinutes));

        // Finish it as a placed piece: creator, placement and piece state.
        Piece piece = feast.GetComponent<Piece>();
        if (piece != null) piece.SetCreator(player.GetPlayerID(), Splatform.PlatformManager.DistributionPlatform.LocalUser.PlatformUserID);
        WearNTear wnt = feast.GetComponent<WearNTear>();
        if (wnt != null) wnt.OnPlaced();
        ItemDrop item = feast.GetComponent<ItemDrop>();
        if (item != null) item.MakePiece(true);
        // Effect played last, after the object is fully set up as a piece.
        if (piece != null) piece.m_placeEffect.Create(spot, rotation, feast.transform);
        return true;
    }

    /// A guild feast skips the vanilla eat handling: its owner plays the meal for everyone and confirms it to the
    /// eater. Feasts without a `GuildFeast` behaviour go straight through.
    [HarmonyPatch(typeof(Feast), nameof(Feast.RPC_TryEat))]
    private static class EatPatch
    {
        private static bool Prefix(Feast __instance, long sender)
        {
            if (__instance.GetComponent<GuildFeast>() == null) return true;

            // Only the owner answers.
            ZNetView view = __instance.m_nview;
            // Non-owners swallow the call too, so vanilla handling never runs for a guild feast.
            if (view == null || !view.IsValid() || !view.IsOwner()) return false;
            view.InvokeRPC(ZNetView.Everybody, nameof(Feast.RPC_OnEat));
            view.InvokeRPC(sender, nameof(Feast.RPC_EatConfirmation));
            return false;
        }
    }

    /// A guild feast's hover text, with the time it has left.
    [HarmonyPatch(typeof(Feast), nameof(Feast.GetHoverText))]
    private static class HoverPatch
    {
        private static bool Prefix(Feast __instance, ref string __result)
        {
            GuildFeast guild = __instance.GetComponent<GuildFeast>();
            Player player = Player.m_localPlayer;
            if (guild == null || player == null) return true;

            // Beyond use distance only the too-far text shows, with no remaining time.
            if (Vector3.Distance(player.transform.position, __instance.transform.position) >= __instance.m_useDistance)
            {
                __result = Localization.instance.Localize("<color=#888888>$piece_toofar</color>");
                return false;
            }
            __result = Localization.instance.Localize(__instance.GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>] $item_eat");

            if (guild.SecondsLeft() is double left)
            {
                // Rounded up and at least 1, so 61 s left shows 2 minutes and an expired feast
                // shows 1.
                int minutes = Mathf.Max(1, Mathf.CeilToInt((float)(left / 60)));
                __result += "\n<color=#B4B4B4>" + UI.UiBind.Loc("$clans_feast_leaves", minutes) + "</color>";
            }
            return false;
        }
    }
}
