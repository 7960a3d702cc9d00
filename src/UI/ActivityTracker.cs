using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Clans.Client;
using Clans.Net;
using Clans.Server;
using Clans.Server.Model;
using Clans.Settings;
using Clans.UI.Pages;
using UnityEngine;
using UnityEngine.UI;

namespace Clans.UI;

/// <summary>The activity progress overlay — a HUD panel beside the minimap, one template
/// block per activity under way. Hidden while no activity is, and while the full-screen map is
/// open. It owns only the frame and its block list; each block is the moving parts a progress
/// line needs — the icon, the title, the time left and one row per thing to achieve.
/// A refresh follows each change the activities fan out, and the countdown ticks once a second.
/// "Mine" is the player's own clan's activities, filtered by the local track list.</summary>
internal sealed class ActivityTracker : MonoBehaviour
{
    /// <summary>
    /// The countdown shows whole seconds, so one pass a second keeps it current without rebuilding
    /// the blocks every frame.
    /// </summary>
    private const float RefreshSeconds = 1f;

    // How far the panel sits left of and below the minimap's top-left corner.
    private const float LeftOfMinimap = 31f;
    private const float BelowMinimapTop = 114f;

    // The minimap's top-left corner relative to the HUD's top-right corner — the small
    // minimap's stand-in when it carries no rect of its own to measure.
    private static readonly Vector2 MinimapTopLeft = new Vector2(-240f, -40f);
    private static readonly Color DoneCount = new Color(0.56f, 0.86f, 0.42f, 1f);
    private static readonly Color DoneText = new Color(0.66f, 0.66f, 0.66f, 1f);

    // What the frame reserves while placing it — the block's own size, since the panel has to clamp
    // next to the minimap before the first refresh has built a block in it.
    private static readonly Vector2 EmptySize = new Vector2(220f, 120f);

    /// <summary>
    /// The single overlay; Ensure builds it only while this is null, and OnDestroy clears it only
    /// if it is still this one.
    /// </summary>
    private static ActivityTracker instance;

    /// <summary>
    /// Each block's own line list, kept by block so a reused block keeps its line templates from
    /// one refresh to the next.
    /// </summary>
    private readonly Dictionary<GameObject, TemplateList> lineLists = new Dictionary<GameObject, TemplateList>();
    /// <summary>
    /// Reused on every refresh to hold what is drawn; the row lambdas index it by the block's
    /// position.
    /// </summary>
    private readonly List<ActivityInfo> shown = new List<ActivityInfo>();
    private readonly List<Row> rows = new List<Row>();
    private readonly Vector3[] corners = new Vector3[4];

    private RectTransform frame;
    private HudLayout.Movable movable;
    private TemplateList blocks;
    private float refreshTimer;
    private bool wasMapOpen;
    /// <summary>
    /// Starts true so the first frame builds the overlay without waiting for a change or the timer.
    /// </summary>
    private bool dirty = true;

    private static readonly ActivityType[] Types =
    {
        ActivityType.TrophyHunt, ActivityType.Race, ActivityType.WorldBoss,
    };

    /// <summary>Asks the overlay for a refresh on its next frame.</summary>
    internal static void MarkDirty()
    {
        // Before Ensure has built the overlay there is nothing to mark, and the first frame
        // refreshes anyway.
        if (instance != null)
        {
            instance.dirty = true;
        }
    }

    /// <summary>Builds the overlay once, under the HUD's root object, hidden until there is
    /// an activity to show. If the HUD or the prefab is not ready yet, a later call tries again.</summary>
    internal static void Ensure()
    {
        // Hud may not exist yet, for example before the player is in a world; returning leaves
        // instance null so a later call builds it.
        if (instance != null || Hud.instance == null || Hud.instance.m_rootObject == null)
        {
            return;
        }

        GameObject prefab = ClansAssets.Prefab("Clans_HUD_Tracker");
        if (prefab == null)
        {
            return;
        }

        // A full-stretch host over the HUD root, so the panel's local position is measured against
        // the whole HUD rect.
        GameObject host = new GameObject("Clans_ActivityTracker", typeof(RectTransform));
        host.transform.SetParent(Hud.instance.m_rootObject.transform, false);
        RectTransform hostRect = (RectTransform)host.transform;
        hostRect.anchorMin = Vector2.zero;
        hostRect.anchorMax = Vector2.one;
        hostRect.offsetMin = hostRect.offsetMax = Vector2.zero;
        instance = host.AddComponent<ActivityTracker>();
        instance.Build(prefab);
    }

    /// <summary>The active activities of the player's own clan; none while the player has no clan.</summary>
    internal static void MineUnderWay(List<ActivityInfo> into)
    {
        // Cleared first, so a player with no clan gets an empty list rather than the last caller's
        // leftovers.
        into.Clear();
        long clanId = ClanClient.Me.ClanId;
        // A clan id of 0 means no clan here; without this check, activities with ClanId 0 would
        // count as the player's.
        if (clanId == 0L)
        {
            return;
        }

        foreach (ActivityInfo info in ActivityClient.Active)
        {
            if (info.ClanId == clanId && info.Active)
            {
                into.Add(info);
            }
        }
    }

    private void Build(GameObject prefab)
    {
        GameObject panel = Instantiate(prefab, transform, false);
        ClansStyle.Apply(panel);
        frame = (RectTransform)panel.transform;
        blocks = new TemplateList(frame, "Activity");
        // Hidden from the start; the first refresh shows it only if there is something to draw.
        panel.SetActive(false);

        // Every subscription here is undone in OnDestroy, so a rebuilt HUD does not leave handlers
        // pointing at a destroyed overlay.
        ActivityClient.Changed += MarkDirty;
        ClanClient.AccountChanged += MarkDirty;
        foreach (ActivityType type in Types)
        {
            ClansConfig.Tracked(type).SettingChanged += OnSettingChanged;
        }

        ClansConfig.TrackerPosition.SettingChanged += OnSettingChanged;

        // The layout editor's handle: beside the minimap until the player sets the panel
        // somewhere of its own.
        movable = new HudLayout.Movable
        {
            Label = "$clans_layout_tracker",
            Rect = frame,
            EmptySize = EmptySize,
            HasContent = () => frame.gameObject.activeSelf,
            Place = () => Place(),
            Save = () => { ClansConfig.TrackerPosition.Value = HudLayout.Format(HudLayout.FractionOf(frame)); },
            Reset = () => { ClansConfig.TrackerPosition.Value = ""; Place(); },
        };
        // Registered only after frame exists, because the handle's callbacks read it.
        HudLayout.Register(movable);
    }

    private void OnDestroy()
    {
        ActivityClient.Changed -= MarkDirty;
        ClanClient.AccountChanged -= MarkDirty;
        foreach (ActivityType type in Types)
        {
            ClansConfig.Tracked(type).SettingChanged -= OnSettingChanged;
        }

        ClansConfig.TrackerPosition.SettingChanged -= OnSettingChanged;
        HudLayout.Unregister(movable);
        // Only the live overlay clears the static reference, so a stray copy being destroyed
        // cannot orphan the real one.
        if (instance == this)
        {
            instance = null;
        }
    }

    private void OnSettingChanged(object sender, EventArgs e) => dirty = true;

    private void Update()
    {
        // Unscaled time, so the countdown still ticks while the game's time scale is slowed or
        // paused.
        refreshTimer -= Time.unscaledDeltaTime;

        // A change marks a refresh and the countdown refreshes once a second as it ticks; opening
        // or leaving the map gets one pass of its own, since the block hides while the map is open.
        bool mapOpen = Minimap.IsOpen();
        if (!dirty && refreshTimer > 0f && mapOpen == wasMapOpen)
        {
            return;
        }

        wasMapOpen = mapOpen;
        dirty = false;
        // Any refresh, not only the timed one, restarts the one-second wait.
        refreshTimer = RefreshSeconds;
        // An exception in Refresh would otherwise throw every frame; it is logged, and the next
        // change or tick tries again.
        try
        {
            Refresh(mapOpen);
        }
        catch (Exception exception)
        {
            Logger.LogError($"The Clans activity tracker failed to refresh: {exception}");
        }
    }

    private void Refresh(bool mapOpen)
    {
        MineUnderWay(shown);

        // Each tracker entry is its own switch — what is not wanted is not drawn, and the
        // activities page still shows everything.
        shown.RemoveAll(info => !ClansConfig.Tracked(info.Type).Value);

        bool wantShown = shown.Count > 0 && !mapOpen && ClansConfig.EnableActivities.Value;
        if (frame.gameObject.activeSelf != wantShown)
        {
            frame.gameObject.SetActive(wantShown);
        }

        if (!wantShown)
        {
            return;
        }

        // Re-placed on every refresh; while it is being placed, the editor's drag owns the place.
        if (!HudLayout.Editing)
        {
            // Placing before Sync means the clamp uses the size from the last refresh, which for a
            // first show is EmptySize through movable.Size.
            Place();
        }

        // Sync builds or hides blocks to match the count, and Fill is run for each one in use.
        blocks.Sync(shown.Count, (block, i) => Fill(block, shown[i]));
    }

    /// <summary>The panel's place — the player's own if one is saved, otherwise beside the
    /// minimap; kept on screen either way.</summary>
    private void Place()
    {
        if (HudLayout.TryParse(ClansConfig.TrackerPosition.Value, out Vector2 placed))
        {
            HudLayout.ApplyFraction(frame, placed);
        }
        else
        {
            PlaceByMinimap();
        }

        // Clamped after either placement, so a saved position from a larger screen still lands on
        // screen.
        HudLayout.Clamp(frame, movable.Size);
    }

    /// <summary>Left of and below the minimap's top-left corner — its small copy's corner for as
    /// long as that is shown, the measured stand-in otherwise.</summary>
    private void PlaceByMinimap()
    {
        RectTransform hostRect = (RectTransform)frame.parent;
        Minimap minimap = Minimap.instance;
        RectTransform small = minimap != null && minimap.m_smallRoot != null && minimap.m_smallRoot.activeInHierarchy
            ? minimap.m_smallRoot.transform as RectTransform
            : null;

        Vector3 place;
        if (small != null)
        {
            small.GetWorldCorners(corners);
            // corners[1] is the top-left of the four world corners, brought into the host's space.
            place = hostRect.InverseTransformPoint(corners[1]);
        }
        else
        {
            // With no small minimap, the corner is taken from the host's top-right. For example,
            // on a 1920 by 1080 host centred on its pivot this gives (720, 500), and the panel
            // lands at (689, 386).
            place = new Vector3(hostRect.rect.xMax + MinimapTopLeft.x, hostRect.rect.yMax + MinimapTopLeft.y, 0f);
        }

        place.x -= LeftOfMinimap;
        place.y -= BelowMinimapTop;
        place.z = 0f;

        // Assigned only on a change, since this runs on every refresh.
        if (frame.localPosition != place)
        {
            frame.localPosition = place;
        }
    }

    private void Fill(GameObject block, ActivityInfo info)
    {
        Transform root = block.transform;
        Image icon = UiBind.Get<Image>(root, "Head/Icon");
        // The sprite is looked up only when the block has an icon to set, and a missing sprite
        // keeps the one already shown.
        Sprite sprite = icon != null ? ClansAssets.BundleSprite(ActivitiesPage.IconName(info.Type)) : null;
        if (sprite != null && icon.sprite != sprite)
        {
            icon.sprite = sprite;
        }

        UiBind.SetText(root, "Head/Title", UiBind.Loc(global::Clans.Server.ActivityService.Name(info.Type)));

        // What remains before the deadline — the activities page's countdown, with none for one
        // with no deadline.
        UiBind.SetText(root, "Head/Time",
            info.DeadlineUtc > 0 ? UiFormat.Span(info.DeadlineUtc - ClanClient.ServerNow) : "");

        // One line per thing the activity has you achieve.
        if (!lineLists.TryGetValue(block, out TemplateList lineList))
        {
            // Built once per block the first time it is filled.
            lineList = new TemplateList(UiBind.Find(root, "Lines"), "Line");
            lineLists[block] = lineList;
        }

        // rows is shared by every block; each Fill rebuilds it before syncing that block's lines.
        Rows(info, rows);
        lineList.Sync(rows.Count, (line, j) =>
        {
            Row row = rows[j];
            TMPro.TMP_Text text = UiBind.Get<TMPro.TMP_Text>(line.transform, "Text");
            if (text != null)
            {
                text.text = row.Text;
                text.color = row.Done ? DoneText : Color.white;
            }

            TMPro.TMP_Text count = UiBind.Get<TMPro.TMP_Text>(line.transform, "Count");
            if (count != null)
            {
                count.text = row.Count;
                count.color = row.Done ? DoneCount : Color.white;
            }
        });
    }

    /// <summary>The lines one activity's block lists — a waiting note, or each thing to achieve,
    /// counted toward what is asked.</summary>
    private static void Rows(ActivityInfo info, List<Row> into)
    {
        into.Clear();
        if (info.State == ActivityState.Placed)
        {
            // A waiting activity shows only this note, whatever its type.
            into.Add(new Row { Text = UiBind.Loc("$clans_tracker_waiting"), Count = "" });
            return;
        }

        switch (info.Type)
        {
            case ActivityType.TrophyHunt:
                foreach (HuntTarget target in info.Targets)
                {
                    // Capped at Required, so a hunt that is already over the target shows 5/5 and
                    // not 7/5.
                    int count = Mathf.Min(target.Count, target.Required);
                    into.Add(new Row
                    {
                        Text = ActivitiesPage.CreatureName(target.Prefab, target.Prefab),
                        Count = $"{count}/{target.Required}",
                        Done = count >= target.Required,
                    });
                }

                break;

            case ActivityType.Race:
                into.Add(new Row
                {
                    Text = UiBind.Loc("$clans_tracker_chests"),
                    Count = $"{info.Delivered}/{info.ChestsTotal}",
                });
                break;

            // Only TrophyHunt, Race and WorldBoss are handled, so anything else is treated as a
            // world boss.
            default:
                if (info.State == ActivityState.BossPhase)
                {
                    into.Add(new Row { Text = UiBind.Loc("$clans_wb_boss_phase"), Count = "" });
                }
                else
                {
                    into.Add(new Row
                    {
                        Text = UiBind.Loc("$clans_tracker_wave"),
                        Count = $"{Mathf.Max(1, info.Phase)}/{ClansSettings.Activities.WorldBoss.Waves}",
                    });
                }

                break;
        }
    }

    private struct Row
    {
        internal string Text;
        internal string Count;
        internal bool Done;
    }
}
