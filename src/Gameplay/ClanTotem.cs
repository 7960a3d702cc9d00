/*
 * Drives one clan event totem: on load it reads its kind and activity id from its network object,
 * then ticks once a second. Every client draws portal mist for a running world boss from the point
 * list stored on the totem, while only the owner re-seats the totem on the ground and advances the
 * boss runner. Hovering shows the activity as the activity client knows it. Using the totem asks
 * the server either to begin the activity or to hand over a race chest. Replies arrive as
 * callbacks, and only a successful chest reply puts an item in the player's inventory.
 */
using System;
using System.Collections.Generic;
using Clans.Client;
using Clans.Core;
using Clans.Net;
using Clans.Server;
using Clans.Server.Model;
using Clans.Settings;
using Clans.UI;
using UnityEngine;

namespace Clans.Gameplay;

// One clan event totem.
//
// The server decides every outcome - this script only asks.
internal sealed class ClanTotem : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Looked up afresh on each use, so it is null while the activity client knows no activity with
    /// this id, such as id 0 when the key was never set.
    /// </summary>
    internal ActivityInfo? Info => ActivityClient.Get(activityId);

    private ZNetView view = null!;
    private ClansPrefabs.TotemKind kind;
    private long activityId;

    /// <summary>
    /// Set only for world boss totems, which is why Tick can use it with ! after the same kind
    /// check.
    /// </summary>
    private WorldBossRunner? boss;

    private void Awake()
    {
        view = GetComponent<ZNetView>();
        if (view is null || view.GetZDO() is null)
        {
            return;
        }

        // A missing kind key reads as RaceStart. The enum is stored as its int value, so the
        // numbers in TotemKind must stay as they are.
        kind = (ClansPrefabs.TotemKind)view.GetZDO().GetInt(ClansPrefabs.KindKey, (int)ClansPrefabs.TotemKind.RaceStart);
        activityId = view.GetZDO().GetLong(ClansPrefabs.ActivityKey, 0);
        if (kind == ClansPrefabs.TotemKind.WorldBoss)
        {
            boss = new WorldBossRunner(this, view, activityId);
        }

        // The random first delay of 0.5 to 1.5 s spreads the ticks of totems loaded together over
        // different frames.
        InvokeRepeating(nameof(Tick), UnityEngine.Random.Range(0.5f, 1.5f), TickSeconds);
    }

    private void OnDestroy() => ClearMist();

    private void Tick()
    {
        if (view is null || !view.IsValid())
        {
            return;
        }

        ActivityInfo? info = Info;

        if (kind == ClansPrefabs.TotemKind.WorldBoss)
        {
            UpdateMist(info);
        }

        // Mist is handled above for every client. Ground snapping and the boss runner run only on
        // the owner, so one client writes the totem's state.
        if (!view.IsOwner())
        {
            return;
        }

        Totems.SnapToGround(view, transform);
        if (kind == ClansPrefabs.TotemKind.WorldBoss)
        {
            boss!.Tick(info);
        }
    }

    private void UpdateMist(ActivityInfo? info)
    {
        // Outside the Running and BossPhase states the points become empty, which clears all mist
        // below.
        string points = info is not null && (info.State == ActivityState.Running || info.State == ActivityState.BossPhase)
            ? view.GetZDO().GetString(ClansPrefabs.PortalsKey, "")
            : "";
        // Mist is rebuilt only when the stored point string changes, not on every tick.
        if (points == mistPoints)
        {
            return;
        }

        ClearMist();
        mistPoints = points;
        foreach (Vector3 destination in WorldBossRunner.ParsePoints(points))
        {
            // Create can give null, and such a point gets no mist.
            GameObject mist = PortalMist.Create(destination);
            if (mist is not null)
            {
                this.mist.Add(mist);
            }
        }
    }

    private void ClearMist()
    {
        foreach (GameObject mist in this.mist)
        {
            if (mist != null)
            {
                UnityEngine.Object.Destroy(mist);
            }
        }
        // Resetting mistPoints to empty makes the next UpdateMist rebuild mist for any non-empty
        // point list.
        mist.Clear();
        mistPoints = "";
    }

    // ---- race -----------------------------------------------------------

    private const float TickSeconds = 1f;

    // ---- race chests ------------------------------------------------------

    private bool OffersChests(ActivityInfo info)
        => kind == ClansPrefabs.TotemKind.RaceStart && info.Type == ActivityType.Race
            && info.State == ActivityState.Running && info.ClanId == ClanClient.Me.ClanId;

    /// <summary>
    /// Static, so it is shared by all totems: while one chest request is waiting, every further
    /// request from this client returns at once.
    /// </summary>
    private static bool takingChest;

    /// <summary>
    /// Returns true on each path, so the use counts as handled even when it only shows a message or
    /// does nothing. Weight and room are checked before the server is asked, and the item is made
    /// only after the server answers with a serial.
    /// </summary>
    private static bool TakeChest(ActivityInfo info, Player player)
    {
        // a request is already on its way
        if (takingChest)
        {
            return true;
        }

        if (player.IsEncumbered())
        {
            player.Message(MessageHud.MessageType.Center, "$clans_race_too_heavy");
            return true;
        }

        GameObject? prefab = ChestPrefab(info);
        if (prefab == null)
        {
            return true;
        }

        if (!player.GetInventory().CanAddItem(prefab, 1))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noroom");
            return true;
        }

        takingChest = true;
        long raceId = info.Id;
        // The flag is cleared in the reply whether the request succeeded or not.
        ActivityActions.TakeRaceChest(raceId, result =>
        {
            takingChest = false;
            if (!result.Ok)
            {
                ClanNotices.ShowError(result.Message());
                return;
            }

            GiveChest(prefab, raceId, result.Extra.ReadInt());
        });
        return true;
    }

    private static GameObject? ChestPrefab(ActivityInfo info)
    {
        // Difficulty is clamped into the chest tiers. With RaceTiers 3, difficulty 5 gives tier 2
        // ("Clans_RaceChest_2") and -1 gives tier 0.
        string prefab = ClansPrefabs.RaceChest(UnityEngine.Mathf.Clamp(info.Difficulty, 0, ClansPrefabs.RaceTiers - 1));
        GameObject? item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        if (item is null || item.GetComponent<ItemDrop>() is null)
        {
            Logger.LogError("Race chest prefab " + prefab + " is missing.");
            return null;
        }

        return item;
    }

    private static void GiveChest(GameObject prefab, long raceId, int serial)
    {
        Player? player = Player.m_localPlayer;
        // A serial of zero or less gives no chest.
        if (player is null || serial <= 0)
        {
            return;
        }

        // The prefab's data is cloned so that the custom data written below stays on this one
        // item. The race id and serial mark the chest as belonging to this race.
        ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        data.m_dropPrefab = prefab;
        data.m_stack = 1;
        data.m_customData[ClansPrefabs.RaceIdData] = raceId.ToString();
        data.m_customData[ClansPrefabs.RaceSerialData] = serial.ToString();
        if (player.GetInventory().AddItem(data))
        {
            player.ShowPickupMessage(data, 1);
        }
        else
        {
            // no room: on the ground at his feet
            ItemDrop.DropItem(data, 1, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
        }
    }

    public string GetHoverName()
    {
        ActivityInfo? info = Info;
        return info is not null ? Localization.instance.Localize(ActivityService.Name(info.Type)) : "";
    }

    public string GetHoverText()
    {
        ActivityInfo? info = Info;
        if (info is null)
        {
            return Localization.instance.Localize("$clans_totem_inactive");
        }

        string clanName = ClanClient.Clan(info.ClanId)?.Name ?? "";
        string text = GetHoverName() + "\n" + clanName;

        if (info.State == ActivityState.Placed)
        {
            if (CanBegin(info))
            {
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] $clans_totem_begin";
            }
            else
            {
                text += "\n$clans_totem_waiting";
            }
        }
        else if (info.Type == ActivityType.WorldBoss)
        {
            // Phase is shown as at least 1, so phase 0 reads as "1 / N", where N is the configured
            // wave count.
            text += "\n" + Localization.instance.Localize("$clans_totem_wave") + string.Format(" {0} / {1}", Mathf.Max(1, info.Phase), ClansSettings.Activities.WorldBoss.Waves);
        }
        else if (info.Type == ActivityType.Race)
        {
            text += "\n" + string.Format(Localization.instance.Localize("$clans_totem_race_progress"),
                info.Delivered, info.ChestsTotal);
            if (OffersChests(info))
            {
                text += "\n[<color=yellow><b>$KEY_Use</b></color>] $clans_totem_take_chest";
            }
        }

        // localizing the whole text also localizes the $-lines above
        return Localization.instance.Localize(text);
    }

    public float GetHoverOffset() => 0f;

    // ---- use --------------------------------------------------------------

    private static bool CanBegin(ActivityInfo info)
        => info.ClanId == ClanClient.Me.ClanId && ClanClient.HasPermission(ClanPermission.StartActivities);

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        // Holding the key does nothing, and neither does use by anyone other than the local
        // player.
        if (hold || user != Player.m_localPlayer)
        {
            return false;
        }

        ActivityInfo? info = Info;
        if (info is null)
        {
            return false;
        }

        // Chest taking is checked first, so while a race runs for the player's own clan the start
        // totem hands out chests instead of beginning anything.
        if (OffersChests(info))
        {
            return TakeChest(info, Player.m_localPlayer);
        }

        if (info.State != ActivityState.Placed || !CanBegin(info))
        {
            return false;
        }

        // Returns true once the request is sent; a failed reply only shows an error.
        ActivityActions.Begin(info.Id, result =>
        {
            if (!result.Ok)
            {
                ClanNotices.ShowError(result.Message());
            }
        });
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>
    /// The mist objects are owned by this totem and destroyed in ClearMist, which also runs on
    /// destroy.
    /// </summary>
    private readonly List<GameObject> mist = new();
    private string mistPoints = "";
}
