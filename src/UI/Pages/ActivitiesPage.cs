/*
 * Shows the player's clan one tile for each activity type that the settings enable, and lets
 * permission holders start or cancel activities from those tiles. Refresh writes the period-reset
 * summary, filters Types through Enabled and has the TemplateList build the tiles, calling Fill
 * for each one. Fill works out the requirement, lockout, progress and visible controls from
 * ActivityClient and ClanClient state, and binds click handlers. The per-type difficulty and the
 * boss index are page state that survives refreshes. Handlers change that state and then call
 * Refresh again. Start and cancel go through ConfirmDialog and then ActivityActions, and
 * ClansWindow.ReportFailure reports any failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Clans.Client;
using Clans.Compat;
using Clans.Core;
using Clans.Net;
using Clans.Server;
using Clans.Server.Model;
using Clans.Settings;
using UnityEngine;
using UnityEngine.UI;

namespace Clans.UI.Pages
{
    // Three activity types the settings can switch off one by one. A tile can be started when
    // the clan runs none of its type, is not locked out for the period and - for the world boss -
    // the server has the required mods and a boss is available. Start and cancel open a confirm
    // pop-up and need the StartActivities permission.
    internal sealed class ActivitiesPage : ClanPage
    {
        internal override string Id { get { return "activities"; } }
        internal override string Prefab { get { return "Clans_Page_Activities"; } }

        /// <summary>
        /// Tile order follows this array, because tile i is filled with shown[i] after the disabled
        /// types are filtered out.
        /// </summary>
        private static readonly ActivityType[] Types =
            { ActivityType.TrophyHunt, ActivityType.Race, ActivityType.WorldBoss };

        /// <summary>
        /// Chosen difficulty for each type, from 0 to 2; a type without an entry counts as 0 (see
        /// Difficulty).
        /// </summary>
        private readonly Dictionary<ActivityType, int> difficulty = new Dictionary<ActivityType, int>();
        /// <summary>
        /// A single boss index kept across refreshes; Fill clamps it to the current boss list each
        /// time.
        /// </summary>
        private int bossChoice;
        /// <summary>
        /// Created in Bind, so Refresh needs Attach to have run first.
        /// </summary>
        private TemplateList tiles;

        internal override bool AvailableNow() { return ClanClient.InClan; }

        protected override void Bind()
        {
            // T resolves through Root, which Attach sets just before it calls Bind.
            tiles = new TemplateList(UiBind.Find(T, "List"), "Tile");
            ActivityClient.Changed += OnActivitiesChanged;
        }

        // The list is pushed; a closed window is not refreshed, and Tick keeps the countdowns live.
        internal override void Destroy()
        {
            ActivityClient.Changed -= OnActivitiesChanged;
        }

        private void OnActivitiesChanged()
        {
            if (Root != null && Root.activeSelf) Refresh();
        }

        /// <summary>
        /// Every tick rebuilds every tile and rebinds its handlers; UiBind.OnClick replaces
        /// listeners, so they do not pile up.
        /// </summary>
        internal override void Tick() { Refresh(); }

        internal override void Refresh()
        {
            // Outside a clan the page keeps whatever tiles it last showed.
            if (!ClanClient.InClan) return;

            // Seconds until the period ends; if this is negative, Span clamps it to 0 and shows
            // "1m".
            long reset = ActivityClient.PeriodEndUtc - ClanClient.ServerNow;
            // A PeriodEndUtc of 0 or less means no period is known, so the summary is left blank.
            UiBind.SetText(T, "Summary", ActivityClient.PeriodEndUtc > 0
                ? UiBind.Loc("$clans_activities_reset", UiFormat.Span(reset))
                : "");

            List<ActivityType> shown = Types.Where(Enabled).ToList();
            // Empty is computed before the clear below, so it shows both when every type is
            // disabled and when the whole system is off.
            UiBind.SetActive(T, "Empty", shown.Count == 0 || !ClansConfig.EnableActivities.Value);
            if (!ClansConfig.EnableActivities.Value) shown.Clear();   // no tiles at all while the system is off
            // A count of 0 switches every tile off.
            tiles.Sync(shown.Count, (tile, i) => Fill(tile.transform, shown[i]));
        }

        /// <summary>
        /// Any type that is neither TrophyHunt nor Race reads the WorldBoss settings.
        /// </summary>
        private static bool Enabled(ActivityType type)
        {
            ActivitiesSettings all = ClansSettings.Activities;
            switch (type)
            {
                case ActivityType.TrophyHunt: return all.TrophyHunt.Enabled;
                case ActivityType.Race: return all.Race.Enabled;
                default: return all.WorldBoss.Enabled;
            }
        }

        private void Fill(Transform tile, ActivityType type)
        {
            Image icon = UiBind.Get<Image>(tile, "Icon");
            if (icon != null)
            {
                Sprite sprite = ClansAssets.BundleSprite(IconName(type));
                if (sprite != null) icon.sprite = sprite;   // the prefab's own image otherwise
            }

            // The description key is the name key with "_desc" appended.
            UiBind.SetText(tile, "Texts/Title", UiBind.Loc(ActivityService.Name(type)));
            UiBind.SetText(tile, "Texts/Body", UiBind.Loc(ActivityService.Name(type) + "_desc"));

            // A null result means the clan currently runs no activity of this type.
            ActivityInfo mine = ActivityClient.MineOf(type);
            // The boss list is only built for the world boss; Requirement returns before looking
            // at it for other types.
            List<WorldBossDef> bosses = type == ActivityType.WorldBoss ? AvailableBosses() : null;

            string requirement = Requirement(type, bosses);
            UiBind.SetText(tile, "Texts/Requirement", requirement);
            UiBind.SetActive(tile, "Texts/Requirement", !string.IsNullOrEmpty(requirement));

            string progress = mine != null ? Progress(mine) : "";
            UiBind.SetText(tile, "Texts/Progress", progress);
            UiBind.SetActive(tile, "Texts/Progress", progress.Length > 0);

            // A free slot with no lockout and no requirement is available; the permission decides
            // between the button and its explanation.
            bool lockedOut = mine == null && ActivityClient.LockedOut(type);
            // The lockout is only checked when no activity of this type is running, so a running
            // one never shows the lockout countdown.
            bool canPlan = ClanClient.HasPermission(ClanPermission.StartActivities);
            bool available = mine == null && !lockedOut && string.IsNullOrEmpty(requirement);

            // The lockout text takes the first case that applies: lockout, then missing rank, then
            // available. A running activity or an unmet requirement leaves it empty and hidden.
            string lockout = "";
            if (lockedOut)
                lockout = UiBind.Loc("$clans_activity_locked", UiFormat.Span(ActivityClient.PeriodEndUtc - ClanClient.ServerNow));
            else if (available && !canPlan)
                lockout = UiBind.Loc("$clans_activity_rank_needed");
            else if (available)
                lockout = UiBind.Loc("$clans_activity_available");
            UiBind.SetText(tile, "Texts/Lockout", lockout);
            UiBind.SetActive(tile, "Texts/Lockout", lockout.Length > 0);

            // Start controls show for holders of the permission on an available tile; a running
            // activity shows cancel to the same holders.
            bool canStart = available && canPlan;
            // The Start handler captures the value read here; a difficulty click refreshes, which
            // rebinds Start with the new value.
            int chosen = Difficulty(type);

            UiBind.SetActive(tile, "Controls/Difficulty", canStart);
            UiBind.SetActive(tile, "Controls/Boss", canStart && type == ActivityType.WorldBoss);
            UiBind.SetActive(tile, "Controls/Start", canStart);
            UiBind.SetActive(tile, "Controls/Cancel", mine != null && canPlan);

            Button diff = UiBind.Get<Button>(tile, "Controls/Difficulty");
            if (diff != null) UiBind.SetButtonText(diff, UiBind.Loc("$clans_activity_difficulty", UiBind.Loc(ActivityService.Difficulty(chosen))));
            // Cycles 0→1→2→0, so (2 + 1) % 3 = 0, and then refreshes so the label and the Start
            // binding follow.
            UiBind.OnClick(tile, "Controls/Difficulty", () => { difficulty[type] = (Difficulty(type) + 1) % 3; Refresh(); });

            WorldBossDef boss = null;
            // With no bosses the requirement text is set, so the tile is unavailable and the Start
            // controls are hidden.
            if (bosses != null && bosses.Count > 0)
            {
                // The boss button cycles through the available bosses.
                bossChoice = Mathf.Clamp(bossChoice, 0, bosses.Count - 1);
                boss = bosses[bossChoice];
                Button pick = UiBind.Get<Button>(tile, "Controls/Boss");
                if (pick != null) UiBind.SetButtonText(pick, UiBind.Loc("$clans_activity_boss", CreatureName(boss.Prefab, boss.Id)));
                int count = bosses.Count;
                // count is captured for the wrap: with 3 bosses, index 2 goes to 0.
                UiBind.OnClick(tile, "Controls/Boss", () => { bossChoice = (bossChoice + 1) % count; Refresh(); });
            }
            // Non-boss types pass an empty id and name to Start.
            string bossId = boss?.Id ?? "";
            string bossName = boss != null ? CreatureName(boss.Prefab, boss.Id) : "";
            UiBind.OnClick(tile, "Controls/Start", () => Start(type, chosen, bossId, bossName));

            if (mine != null)
            {
                long id = mine.Id;
                // Captured at fill time: a placed activity selects the refund wording of the
                // cancel dialog.
                bool refund = mine.State == ActivityState.Placed;
                UiBind.OnClick(tile, "Controls/Cancel", () => ConfirmDialog.Ask(ClansWindow.Root, "$clans_activity_cancel",
                    UiBind.Loc(refund ? "$clans_activity_cancel_body_refund" : "$clans_activity_cancel_body", UiBind.Loc(ActivityService.Name(type))),
                    () => ActivityActions.Cancel(id, ClansWindow.ReportFailure)));
            }
        }

        /// <summary>
        /// Falls back to 0 when no choice has been made for this type.
        /// </summary>
        private int Difficulty(ActivityType type)
        {
            int value;
            return difficulty.TryGetValue(type, out value) ? value : 0;
        }

        private static void Start(ActivityType type, int chosen, string bossId, string bossName)
        {
            string name = UiBind.Loc(ActivityService.Name(type));
            string level = UiBind.Loc(ActivityService.Difficulty(chosen));
            string body = type == ActivityType.WorldBoss
                ? UiBind.Loc("$clans_activity_start_boss_body", name, level, bossName)
                : UiBind.Loc("$clans_activity_start_body", name, level);
            ConfirmDialog.Ask(ClansWindow.Root, "$clans_activity_start", body, () =>
                ActivityActions.Start(type, chosen, bossId, result =>
                {
                    // On success, trophy hunts use the hunt message and every other type uses the
                    // totem message.
                    if (result.Ok) ClansWindow.Status(UiBind.Loc(type == ActivityType.TrophyHunt ? "$clans_activity_started_hunt" : "$clans_activity_started_totem", name), false);
                    else ClansWindow.ReportFailure(result);
                }));
        }

        // Why a world boss cannot start: the server lacks a required mod, or no boss is available.
        private static string Requirement(ActivityType type, List<WorldBossDef> bosses)
        {
            if (type != ActivityType.WorldBoss) return "";
            // All three flags must be set: a server reporting only StarLevelSystem and EpicLoot
            // fails the masked comparison below.
            ModPresence.Capability need = ModPresence.Capability.StarLevelSystem
                | ModPresence.Capability.EpicLoot | ModPresence.Capability.ValheimFortress;
            if ((ClanClient.ServerCapabilities & need) != need) return UiBind.Loc("$clans_wb_requires");
            return bosses != null && bosses.Count > 0 ? "" : UiBind.Loc("$clans_wb_no_bosses");
        }

        // The bosses the picker offers: enabled, and with their required global key set, if any.
        private static List<WorldBossDef> AvailableBosses()
        {
            // Without a ZoneSystem instance, bosses that need a key are left out and bosses
            // without one are still offered.
            return ClansSettings.Activities.WorldBoss.Bosses.Where(b =>
                b.Enabled && (string.IsNullOrEmpty(b.RequiredKey) || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(b.RequiredKey)))).ToList();
        }

        // The progress of a running activity: the per-monster hunt count, the delivered chests, or
        // the wave of the fight; a deadline appends the countdown.
        private static string Progress(ActivityInfo info)
        {
            // left can be negative once the deadline has passed; Span then shows "1m".
            long left = info.DeadlineUtc - ClanClient.ServerNow;
            string deadline = info.DeadlineUtc > 0 ? " " + UiBind.Loc("$clans_activity_time_left", UiFormat.Span(left)) : "";
            // A placed activity shows the placed text whatever its type.
            if (info.State == ActivityState.Placed) return UiBind.Loc("$clans_activity_placed") + deadline;
            switch (info.Type)
            {
                case ActivityType.TrophyHunt:
                    // Each count is capped at its target, so 7 of 5 shows "5/5". A prefab with no
                    // creature name shows the raw prefab name.
                    return string.Join(", ", info.Targets.Select(t => string.Format("{0} {1}/{2}", CreatureName(t.Prefab, t.Prefab), Mathf.Min(t.Count, t.Required), t.Required))) + "." + deadline;
                case ActivityType.Race:
                    return UiBind.Loc("$clans_race_progress", info.Delivered, info.ChestsTotal) + deadline;
                default:
                    if (info.State == ActivityState.BossPhase) return UiBind.Loc("$clans_wb_boss_phase") + deadline;
                    // A phase below 1 shows as wave 1; the total comes from the WorldBoss Waves
                    // setting.
                    return UiBind.Loc("$clans_wb_progress", Mathf.Max(1, info.Phase), ClansSettings.Activities.WorldBoss.Waves) + deadline;
            }
        }

        internal static string CreatureName(string prefab, string fallback)
        {
            // Falls back whenever there is no scene, no such prefab or no Character on it.
            GameObject go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            Character character = go != null ? go.GetComponent<Character>() : null;
            return character != null ? Localization.instance.Localize(character.m_name) : fallback;
        }

        /// <summary>
        /// Sprite names in the asset bundle; every type that is not a hunt or a race uses the
        /// world-boss sprite.
        /// </summary>
        internal static string IconName(ActivityType type)
        {
            switch (type)
            {
                case ActivityType.TrophyHunt: return "tile_hunt";
                case ActivityType.Race: return "tile_race";
                default: return "tile_worldboss";
            }
        }
    }
}
