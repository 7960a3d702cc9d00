/*
 * Runs the clans' weekly activities on the host: a Trophy Hunt, a Race and a World Boss fight. A
 * start request builds an ActivityInstance. A hunt goes straight to Running. A race or boss fight
 * gets a placer ZDO and waits in Placed until OnBegin finds the real totem and moves it to
 * Running. Kill, chest and boss reports advance a running activity, and Complete or Fail end it
 * through Finish. Housekeeping, called with the current time and frame delta, enforces deadlines,
 * polls placers and the race container, clears world objects and adds arriving boss fighters.
 * Per-activity dictionaries keyed by activity id hold state kept only in memory, and the dirty
 * flag makes the next Flush broadcast the active list.
 */
namespace Clans.Server;

using System.Collections.Generic;
using System.Linq;
using global::Clans.Compat;
using global::Clans.Core;
using global::Clans.Gameplay;
using global::Clans.Net;
using global::Clans.Server.Model;
using global::Clans.Settings;
using UnityEngine;
using Random = UnityEngine.Random;

/// <summary>
///   Weekly activities, running entirely on the host.
///
///   Trophy Hunt counts reported kills, but only for a creature whose ZDO the
///   reporter owns, and only for killers standing close to it.  Race hands out
///   chest serials at the start totem and reads the destination container for
///   them.  World Boss places a shrine and listens for the Fortress mod's
///   reports of waves and outcome.
/// </summary>
internal static class ActivityService
{
    /// <summary>Activity records kept per clan; the oldest finished ones go first.</summary>
    private const int HistoryKept = 10;

    /// <summary>How close a counted kill must be to the killer's own position.</summary>
    private const float KillRange = 120f;

    /// <summary>How close to the destination/totem a member must stand for a report to be believed.</summary>
    private const float ReportRange = 150f;

    /// <summary>
    /// Interval of the participantTimer sweep in Housekeeping that adds clan members standing at a
    /// running World Boss shrine.
    /// </summary>
    private const float ParticipantCheckSeconds = 5f;
    /// <summary>
    /// Finish stores now plus this in cleanupAt; an activity ending at 1000 has its objects removed
    /// on the first Housekeeping tick whose time is 1020 or later.
    /// </summary>
    private const long CleanupDelaySeconds = 20; // world objects stay this long after an activity ends
    /// <summary>
    /// Compared with now minus BeganUtc when a boss report claims a win.
    /// </summary>
    private const long MinWorldBossSeconds = 120; // a Fortress win arriving sooner than this is not a fight

    /// <summary>
    /// Per hunt id, the creature ZDOIDs already credited, so one creature adds to one target once;
    /// dropped in Finish and by Reset.
    /// </summary>
    private static readonly Dictionary<long, HashSet<ZDOID>> huntSeen = new();
    /// <summary>
    /// Per hunt id, the position of the last credited kill; LootPoint places the hunt reward there
    /// and Complete removes the entry.
    /// </summary>
    private static readonly Dictionary<long, Vector3> huntLastKill = new();
    /// <summary>
    /// Per race id, the destination ZDO's DataRevision at the last container read, letting unforced
    /// checks skip an unchanged container.
    /// </summary>
    private static readonly Dictionary<long, uint> destRevision = new();
    /// <summary>
    /// Activity id to the time its world objects are due for removal; filled by Finish, drained by
    /// Housekeeping.
    /// </summary>
    private static readonly Dictionary<long, long> cleanupAt = new();
    /// <summary>
    /// Counts down by dt; at zero or below the boss participant sweep runs and it restarts at
    /// ParticipantCheckSeconds.
    /// </summary>
    private static float participantTimer;
    /// <summary>
    /// Set by every state change; Flush broadcasts only when it is set and then clears it.
    /// </summary>
    private static bool dirty;
    /// <summary>
    /// Period start seen by the previous Housekeeping tick; 0 means no tick has run since start or
    /// Reset.
    /// </summary>
    private static long lastPeriod;
    /// <summary>
    /// OnKill drops a report whose killer count is outside 1 to 32 before reading any names.
    /// </summary>
    private const int MaxKillersPerReport = 32; // killers listed in one kill report

    /// <summary>Chest serials handed out in one race.</summary>
    private const int MaxChestsPerRace = 200;

    /// <summary>How often, while a placer waits, we ask the world about it.</summary>
    private const float PlacementCheckSeconds = 2f;

    /// <summary>
    /// Counts down by dt; at zero or below every active activity with a pending placer is searched
    /// again.
    /// </summary>
    private static float placementTimer;

    /// <summary>
    /// Hashed in OnStateLoaded to collect runner ZDOs, which StopFortressRun then flags to stop.
    /// </summary>
    private const string FortressRunnerPrefab = "VF_api_challenge_runner";

    /// <summary>
    /// Binds each request op to its handler. Start, Cancel, Begin and TakeRaceChest answer with Ok
    /// or Fail. Kill, race chest and boss state reports send no reply and simply return when
    /// rejected.
    /// </summary>
    internal static void Register()
    {
        ClanNet.RegisterServer(Op.StartActivity, OnStart);
        ClanNet.RegisterServer(Op.CancelActivity, OnCancel);
        ClanNet.RegisterServer(Op.BeginActivity, OnBegin);
        ClanNet.RegisterServer(Op.ReportKill, OnKill);
        ClanNet.RegisterServer(Op.ReportRaceChests, OnRaceChests);
        ClanNet.RegisterServer(Op.TakeRaceChest, OnTakeRaceChest);
        ClanNet.RegisterServer(Op.ReportWorldBossState, OnWorldBossState);
    }

    /// <summary>Cancel any activity whose clan is gone.</summary>
    internal static void OnClanDisbanded(ClanRecord clan)
    {
        // Only active activities are ended. They go straight to Cancelled without Finish, so
        // objects are removed at once, no cleanup entry is made and lockouts are left as they are.
        foreach (ActivityInstance activity in clan.Activities.Where(IsActive).ToList())
        {
            activity.State = ActivityState.Cancelled;
            activity.EndedUtc = ClanStore.Now;
            RemoveWorldObjects(activity);
        }

        // The next Flush resends the list without this clan's activities.
        dirty = true;
    }

    /// <summary>Clears the host's transient activity state.</summary>
    internal static void Reset()
    {
        // Drops all per-activity memory and week tracking; the placement and participant timers
        // keep their current values.
        huntSeen.Clear();
        huntLastKill.Clear();
        destRevision.Clear();
        cleanupAt.Clear();
        dirty = false;
        lastPeriod = 0;
    }

    /// <summary>Marks the activity state for a resend.</summary>
    internal static void MarkChanged() => dirty = true;

    /// <summary>
    /// Lazily walks every clan's activity list; callers that end activities or destroy objects
    /// while walking take a list copy first.
    /// </summary>
    private static IEnumerable<(ClanRecord Clan, ActivityInstance Activity)> All()
    {
        foreach (ClanRecord clan in ClanStore.State.Clans.Values)
        {
            foreach (ActivityInstance activity in clan.Activities)
            {
                yield return (clan, activity);
            }
        }
    }

    /// <summary>
    /// Placed, Running and BossPhase count as active; an activity in any other state has ended.
    /// </summary>
    private static bool IsActive(ActivityInstance activity) => activity.State is ActivityState.Placed
        or ActivityState.Running or ActivityState.BossPhase;

    /// <summary>
    /// Linear search over all clans; returns two nulls when no activity has the id, so callers test
    /// the Activity part.
    /// </summary>
    private static (ClanRecord Clan, ActivityInstance Activity) Find(long id)
    {
        foreach ((ClanRecord clan, ActivityInstance activity) in All())
        {
            if (activity.Id == id)
            {
                return (clan, activity);
            }
        }

        return (null, null);
    }

    private static Vector3 TotemPos(ActivityInstance a) => new(a.TotemX, a.TotemY, a.TotemZ);
    private static Vector3 DestPos(ActivityInstance a) => new(a.DestX, a.DestY, a.DestZ);

    // Requests.

    private static void OnStart(ServerRequest request)
    {
        // The body is read in order: type byte, difficulty int, boss id string. All three are read
        // before any check.
        ActivityType type = (ActivityType)request.Body.ReadByte();
        // Clamped because difficulty indexes per-difficulty settings arrays such as TargetCounts
        // and Rewards.
        int difficulty = ActivitiesSettings.Clamp(request.Body.ReadInt());
        string bossId = request.Body.ReadString();

        if (!ClansConfig.EnableActivities.Value)
        {
            request.Fail("$clans_err_activities_off");
            return;
        }

        ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
        if (clan == null) { request.Fail("$clans_err_not_in_clan"); return; }
        if (!ClanRules.Can(clan, request.Sender.Account, ClanPermission.StartActivities)) { request.Fail("$clans_err_no_permission"); return; }

        if (!TypeEnabled(type)) { request.Fail("$clans_err_activity_off"); return; }

        // Lockouts maps a type name to the period start of the week it was used. A stored value
        // from an earlier week differs from this week's start and does not block.
        long now = ClanStore.Now;
        long start = WeeklyClock.PeriodStart(now);
        if (clan.Lockouts.TryGetValue(type.ToString(), out long used) && used == start)
        {
            request.Fail("$clans_err_activity_done_this_week");
            return;
        }

        // A clan can have at most one active activity of each type.
        if (clan.Activities.Any(a => a.Type == type && IsActive(a)))
        {
            request.Fail("$clans_err_activity_running");
            return;
        }

        // The counter advances while the object is built, so a start that fails in its type helper
        // still uses up an id.
        ActivityInstance activity = new()
        {
            Id = ClanStore.State.NextActivityId++,
            Type = type,
            Difficulty = difficulty,
            StartedBy = request.Sender.Account,
            StartedUtc = now,
            DeadlineUtc = WeeklyClock.PeriodEnd(now)
        };

        // Each helper returns null on success or an error token; the race and boss helpers create
        // their placer ZDO only once a place is found.
        string error = type switch
        {
            ActivityType.TrophyHunt => StartHunt(clan, activity),
            ActivityType.Race => StartRace(clan, activity),
            ActivityType.WorldBoss => StartWorldBoss(clan, activity, bossId),
            _ => "$clans_err_bad_request"
        };

        // On failure the activity is not added and the week's lockout is not taken.
        if (error != null) { request.Fail(error); return; }

        clan.Activities.Add(activity);
        // Trims the history to HistoryKept by removing the first ended entry each pass. With 11
        // entries the earliest ended one goes; if every entry is active the loop stops and the
        // list stays longer.
        while (clan.Activities.Count > HistoryKept)
        {
            ActivityInstance stale = clan.Activities.FirstOrDefault(a => !IsActive(a));
            if (stale == null) { break; }
            clan.Activities.Remove(stale);
        }

        // The week is spent as soon as the activity is created; a Cancel while still Placed or a
        // loss to a restart gives it back.
        clan.Lockouts[type.ToString()] = start;
        ClanRules.Log(clan, "$clans_log_activity_started", request.Sender.CharacterName, Name(type), Difficulty(difficulty));
        ClanService.NotifyClan(clan, request.Sender.Account, "$clans_notice_activity_started", request.Sender.CharacterName, Name(type));
        Changed(clan);
        request.Ok();
    }

    /// <summary>
    /// Setting check per type; an unknown type is never enabled. World Boss also depends on the
    /// ModPresence capability check.
    /// </summary>
    private static bool TypeEnabled(ActivityType type)
    {
        ActivitiesSettings settings = ClansSettings.Activities;
        return type switch
        {
            ActivityType.TrophyHunt => settings.TrophyHunt.Enabled,
            ActivityType.Race => settings.Race.Enabled,
            ActivityType.WorldBoss => settings.WorldBoss.Enabled && ModPresence.Is(ModPresence.Capability.StarLevelSystem
                | ModPresence.Capability.EpicLoot | ModPresence.Capability.ValheimFortress),
            _ => false
        };
    }

    private static void OnCancel(ServerRequest request)
    {
        // Cancelling needs the same StartActivities permission as starting, and only an active
        // activity of the sender's own clan matches the id.
        long id = request.Body.ReadLong();

        ClanRecord clan = ClanRules.ClanOf(request.Sender.Account);
        if (clan == null) { request.Fail("$clans_err_not_in_clan"); return; }
        if (!ClanRules.Can(clan, request.Sender.Account, ClanPermission.StartActivities)) { request.Fail("$clans_err_no_permission"); return; }

        ActivityInstance activity = clan.Activities.FirstOrDefault(a => a.Id == id && IsActive(a));
        if (activity == null) { request.Fail("$clans_err_no_such_activity"); return; }

        // Once an activity has begun, a cancel leaves this week's lockout in place.
        if (activity.State == ActivityState.Placed)
        {
            // Nobody got as far as spending it.
            clan.Lockouts.Remove(activity.Type.ToString());
        }

        // Finish sets Cancelled and schedules removal of the totem and placers CleanupDelaySeconds
        // later.
        Finish(clan, activity, ActivityState.Cancelled);
        ClanRules.Log(clan, "$clans_log_activity_cancelled", request.Sender.CharacterName, Name(activity.Type));
        request.Ok();
    }

    // Trophy Hunt.

    private static string StartHunt(ClanRecord clan, ActivityInstance activity)
    {
        // Biome pools are assumed ordered by progression, so a later pool with a satisfied key is
        // a later reached biome.
        TrophyHuntSettings hunt = ClansSettings.Activities.TrophyHunt;

        // Only the biomes whose required key the world already has.
        List<HuntBiomePool> pools = hunt.Biomes
            .Where(b => string.IsNullOrEmpty(b.RequiredKey) || GlobalKey(b.RequiredKey)).ToList();
        // No reachable pool means no targets, so the start fails.
        if (pools.Count == 0) { return "$clans_err_no_biomes"; }

        // Number of distinct targets comes from the difficulty table, at least 1.
        int total = Mathf.Max(1, hunt.TargetCounts[activity.Difficulty]);
        // Members above five add kills per target. With 8 members and 0.5 per extra member,
        // floor(3 × 0.5) = 1 extra.
        int extra = Mathf.FloorToInt(Mathf.Max(0, clan.Members.Count - 5) * hunt.KillsPerExtraMember);
        // Kills per ordinary target, at least 1. With a table value of 5 and the extra 1 from
        // above, each target needs 6 kills.
        int kills = Mathf.Max(1, hunt.KillsPerTarget[activity.Difficulty] + extra);

        // The last reached biome is picked by HighestBiomeShare; bosses come
        // from the biomes before it.
        HuntBiomePool high = pools[pools.Count - 1];
        // Bosses come from every reachable pool except the last; with only one pool the list is
        // empty and no boss is ever drawn.
        List<string> bosses = pools.Take(pools.Count - 1).SelectMany(b => b.Bosses).ToList();

        HashSet<string> chosen = new();
        for (int i = 0; i < total; i++)
        {
            // Up to 30 draws fill each target slot. A duplicate prefab or an empty creature list
            // uses up a draw, so after 30 misses the slot stays empty and Targets can hold fewer
            // than total.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                bool boss = bosses.Count > 0 && Random.value < hunt.BossChance;
                string prefab;
                if (boss)
                {
                    prefab = bosses[Random.Range(0, bosses.Count)];
                }
                else
                {
                    // Chooses the highest pool with probability HighestBiomeShare, otherwise one
                    // of the earlier pools, because the integer Range excludes its upper bound.
                    // With a single pool the highest pool is always used.
                    HuntBiomePool pool = Random.value < hunt.HighestBiomeShare || pools.Count == 1
                        ? high : pools[Random.Range(0, pools.Count - 1)];
                    if (pool.Creatures.Count == 0) { continue; }
                    prefab = pool.Creatures[Random.Range(0, pool.Creatures.Count)];
                }

                if (!chosen.Add(prefab)) { continue; }
                // A boss target needs BossKills (at least 1) kills; other targets need the
                // per-target count worked out above.
                activity.Targets.Add(new HuntTarget { Prefab = prefab, Required = boss ? Mathf.Max(1, hunt.BossKills) : kills, IsBoss = boss });
                break;
            }
        }

        // All draws failed, for example when every reachable pool has no creatures and no bosses.
        if (activity.Targets.Count == 0) { return "$clans_err_no_biomes"; }

        // A hunt skips Placed and Begin, so it counts as begun at its start time and its deadline
        // stays the end of the week.
        activity.State = ActivityState.Running; // nothing to place, so no totem to find
        activity.BeganUtc = activity.StartedUtc;
        return null;
    }

    /// <summary>
    /// False while the zone system does not exist.
    /// </summary>
    private static bool GlobalKey(string key) => ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);

    /// <summary>
    ///   A player reports a kill and the accounts that took part.  Unless the
    ///   reporter is the local host, the kill counts only when the creature's ZDO
    ///   exists, has the reported prefab and is owned by the reporter.
    /// </summary>
    private static void OnKill(ServerRequest request)
    {
        string prefab = request.Body.ReadString();
        ZDOID zdoid = request.Body.ReadZDOID();
        Vector3 position = request.Body.ReadVector3();
        int count = request.Body.ReadInt();
        // A rejected report gets no reply; the killer names are not read.
        if (count is <= 0 or > MaxKillersPerReport) { return; }

        List<string> killers = new(count);
        for (int i = 0; i < count; i++) { killers.Add(request.Body.ReadString()); }

        if (!request.Sender.IsLocalHost)
        {
            // The creature must exist as a ZDO, carry the reported prefab's stable hash and be
            // owned by the reporting peer. A ZDOID of None fails this, so only the local host can
            // report a kill without one.
            ZDO zdo = zdoid.IsNone() || ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(zdoid);
            if (zdo == null || zdo.GetPrefab() != prefab.GetStableHashCode() || zdo.GetOwner() != request.Sender.PeerUid)
            {
                return;
            }

            // The ZDO's position, not the reported one.
            position = zdo.GetPosition();
        }

        // An account can appear in the list more than once, so each is credited once.
        foreach (string account in killers.Distinct())
        {
            // Each listed account is checked on its own, so one report can credit members of
            // different clans, each toward their own running hunt.
            CreditKill(account, prefab, zdoid, position);
        }
    }

    /// <summary>
    /// Credits one killer's running Trophy Hunt with one kill of the prefab at the position. The
    /// killer must be online, and their XZ distance to the kill must be at most KillRange.
    /// </summary>
    private static void CreditKill(string account, string prefab, ZDOID zdoid, Vector3 position)
    {
        ClanSender killer = Sessions.Get(account);
        if (killer == null || Utils.DistanceXZ(killer.Position, position) > KillRange) { return; }

        ClanRecord clan = ClanRules.ClanOf(account);
        // A clan can have only one active hunt, so the first Running one is the clan's hunt.
        ActivityInstance activity = clan?.Activities.FirstOrDefault(a => a.Type == ActivityType.TrophyHunt && a.State == ActivityState.Running);
        if (activity == null) { return; }

        // The first unfinished target for this prefab. Kills of a finished or missing target
        // return here and are not recorded in huntSeen.
        HuntTarget target = activity.Targets.FirstOrDefault(t => t.Prefab == prefab && t.Count < t.Required);
        if (target == null) { return; }

        // Each creature counts once per hunt, whoever reports it.
        if (!huntSeen.TryGetValue(activity.Id, out HashSet<ZDOID> seen))
        {
            seen = new HashSet<ZDOID>();
            huntSeen[activity.Id] = seen;
        }

        // A creature already counted gives no second credit, but a report with a ZDOID of None is
        // never deduplicated, so each one counts.
        if (!zdoid.IsNone() && !seen.Add(zdoid))
        {
            // A kill already counted still makes this account a participant.
            if (!activity.Participants.Contains(account)) { activity.Participants.Add(account); }
            return;
        }

        // A target is picked only while Count is below Required, so Count never goes past
        // Required.
        target.Count++;
        huntLastKill[activity.Id] = position;
        if (!activity.Participants.Contains(account)) { activity.Participants.Add(account); }

        // Because Count stops at Required, this log line is written once, on the kill that
        // finishes the target.
        if (target.Count >= target.Required)
        {
            ClanRules.Log(clan, "$clans_log_hunt_target_done", killer.CharacterName, CreatureToken(prefab));
        }

        // The last kill that finishes every target completes the hunt; any other credited kill
        // only marks state for sending and saving.
        if (activity.Targets.All(t => t.Count >= t.Required))
        {
            Complete(clan, activity);
        }
        else
        {
            Progressed();
        }
    }

    // Race.

    private static string StartRace(ClanRecord clan, ActivityInstance activity)
    {
        // The start totem is placed now; the destination at Begin, measured
        // from where the start stands.
        if (!WorldPlacement.TryFind(ClansSettings.Activities.Race.AllowedBiomes, out Vector3 at, out Heightmap.Biome biome))
        {
            // No allowed place in the race biomes: the race is not created.
            return "$clans_err_no_place";
        }

        // Only a placer ZDO is created here; the real start totem is picked up later by
        // FindPlacedTotems.
        PlaceTotem(clan, activity, ClansPrefabs.TotemKind.RaceStart, at, biome);
        activity.State = ActivityState.Placed;
        return null;
    }

    private static bool BeginRace(ClanRecord clan, ActivityInstance activity, List<string> participants)
    {
        RaceSettings race = ClansSettings.Activities.Race;
        // Aim distance is a fraction of the world's diameter, at least MinDistance. MinDistance
        // 1000, fraction 0.25 and radius 10000 give 0.25 × 20000 = 5000.
        float distance = Mathf.Max(race.MinDistance, race.DistanceFraction * WorldExtent.PlayableRadius * 2f);
        // Measured from the found start totem, since OnBegin refuses to run until the totem is no
        // longer pending.
        Vector3 from = TotemPos(activity);

        // Near the wanted distance first, then anywhere past the minimum, then
        // anywhere in the allowed biomes.
        if (!WorldPlacement.TryFind(race.AllowedBiomes, out Vector3 there, out Heightmap.Biome biome,
                from, distance * 0.85f, distance * 1.15f)
            && !WorldPlacement.TryFind(race.AllowedBiomes, out there, out biome, from, race.MinDistance, distance * 1.5f)
            && !WorldPlacement.TryFind(race.AllowedBiomes, out there, out biome))
        {
            // With the 5000 example, the search tries 4250–5750 from the start, then 1000–7500,
            // then any allowed spot. If all three fail, Begin fails and the race stays Placed.
            return false;
        }

        // Destination placer; DestPending stays true until the real destination totem is found,
        // and CheckDestination reads nothing before then.
        ZDO totem = MakePlacer(clan, activity, ClansPrefabs.TotemKind.RaceEnd, there, biome);
        activity.DestUser = totem.m_uid.UserID;
        activity.DestZdoId = totem.m_uid.ID;
        activity.DestX = there.x;
        activity.DestY = there.y;
        activity.DestZ = there.z;
        activity.DestPending = true;

        // Chests to deliver grow with the people at the start. Three participants at 1.5 per
        // member give ceil(4.5) = 5, clamped to 1–40.
        activity.ChestsTotal = Mathf.Clamp(Mathf.CeilToInt(participants.Count * race.ChestsPerMember[activity.Difficulty]), 1, 40);
        activity.ChestSerials = new List<int>();
        // Begin replaces the end-of-week deadline with the race time limit.
        activity.DeadlineUtc = ClanStore.Now + race.TimeLimitMinutes * 60L;
        return true;
    }

    /// <summary>A member at the start totem asks for a new race chest serial.</summary>
    private static void OnTakeRaceChest(ServerRequest request)
    {
        (ClanRecord clan, ActivityInstance race) = Find(request.Body.ReadLong());

        // Chests can only be taken while the race is Running.
        if (race == null || race.Type != ActivityType.Race || race.State != ActivityState.Running)
        {
            request.Fail("$clans_err_no_such_activity");
            return;
        }

        // Only the activity's own clan may take chests.
        if (ClanRules.ClanOf(request.Sender.Account)?.Id != clan.Id) { request.Fail("$clans_err_not_your_activity"); return; }
        // The sender must stand within ReportRange of the start totem on the XZ plane.
        if (Utils.DistanceXZ(request.Sender.Position, TotemPos(race)) > ReportRange) { request.Fail("$clans_err_too_far"); return; }

        // The cap is enforced here.
        if (race.ChestSerials.Count >= MaxChestsPerRace) { request.Fail("$clans_err_race_no_more_chests"); return; }

        // Serials run from 1 and each new one is one above the highest given, so 1, 2, 3 leads to
        // 4.
        int serial = race.ChestSerials.Count == 0 ? 1 : race.ChestSerials.Max() + 1;
        race.ChestSerials.Add(serial);
        // Taking a chest makes the sender a participant even if they were not at the totem at
        // Begin.
        race.ChestsSpawned = true;

        if (!race.Participants.Contains(request.Sender.Account))
        {
            race.Participants.Add(request.Sender.Account);
            Progressed();
        }

        // The new serial is saved; the caller learns it from the Ok reply.
        ClanStore.MarkDirty();
        request.Ok(pkg => pkg.Write(serial));
    }

    /// <summary>
    ///   A member at the destination reports race chests.  The report only
    ///   prompts the host to read the destination container itself.
    /// </summary>
    private static void OnRaceChests(ServerRequest request)
    {
        long id = request.Body.ReadLong();
        int count = request.Body.ReadInt();
        // A count outside 0–500 drops the report before the serials are read.
        if (count is < 0 or > 500) { return; }

        // The listed serials are read past, never trusted.
        for (int i = 0; i < count; i++) { request.Body.ReadInt(); }

        (ClanRecord clan, ActivityInstance race) = Find(id);
        // Reports for an unknown, non-race or not-running activity are dropped silently.
        if (race == null || race.Type != ActivityType.Race || race.State != ActivityState.Running) { return; }

        // Only a reporter at the destination prompts a check, which opens its container.
        if (Utils.DistanceXZ(request.Sender.Position, DestPos(race)) > ReportRange) { return; }

        // Forced, so the container is read even when its revision matches the last read.
        CheckDestination(clan, race, true);
    }

    /// <summary>
    ///   Read what the destination is actually holding - arrivals are read, never
    ///   believed - and count only this run's serials found there.
    /// </summary>
    private static void CheckDestination(ClanRecord clan, ActivityInstance race, bool force)
    {
        // Nothing to read while the destination is still a placer or the game's object tables do
        // not exist.
        if (race.DestPending || ZDOMan.instance == null || ObjectDB.instance == null) { return; }

        // Reopening the container costs a deserialization, so it is read only
        // when the ZDO changed, unless a report forces it.
        ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(race.DestUser, race.DestZdoId));
        if (zdo == null) { return; }
        // An unforced check returns when the ZDO revision equals the one already read; otherwise
        // the new revision is remembered before reading.
        if (!force && destRevision.TryGetValue(race.Id, out uint seen) && seen == zdo.DataRevision) { return; }
        destRevision[race.Id] = zdo.DataRevision;

        // Each serial counts once, however the chests are stacked.
        List<int> here = new();
        byte[] raw = zdo.GetByteArray(ZDOVars.s_items);
        if (raw != null && raw.Length > 0)
        {
            // A temporary inventory of the destination's size decodes the saved item bytes.
            Inventory contents = new("clans_race_check", null, Prefabs.DestinationWidth, Prefabs.DestinationHeight);
            contents.Load(new ZPackage(raw));
            foreach (ItemDrop.ItemData item in contents.GetAllItems())
            {
                // Only race chests stamped with this race's id are counted.
                if (RaceChests.IsRaceChest(item) && RaceChests.RaceOf(item) == race.Id)
                {
                    here.Add(RaceChests.SerialOf(item));
                }
            }
        }

        int before = race.Delivered.Count;
        // Delivered is rebuilt from each read, keeping only serials handed out for this run, with
        // each counted once. If serials 2, 2 and 9 sit in the box and only 1–5 were given,
        // Delivered is [2]. A chest taken back out lowers the count.
        race.Delivered = here.Where(race.ChestSerials.Contains).Distinct().ToList();
        // A change in the delivered count is sent to clients.
        if (race.Delivered.Count != before) { Progressed(); }

        // Reaching ChestsTotal adds everyone standing at the destination as participants, then
        // completes the race.
        if (race.Delivered.Count >= race.ChestsTotal)
        {
            AddPresent(clan, race, DestPos(race));
            Complete(clan, race);
        }
    }

    // World Boss.

    private static string StartWorldBoss(ClanRecord clan, ActivityInstance activity, string bossId)
    {
        WorldBossDef boss = ClansSettings.Activities.WorldBoss.Find(bossId);
        // Unknown or disabled boss ids are refused.
        if (boss == null || !boss.Enabled) { return "$clans_err_no_such_boss"; }
        // A boss whose required key the world lacks cannot be started.
        if (!string.IsNullOrEmpty(boss.RequiredKey) && !GlobalKey(boss.RequiredKey)) { return "$clans_err_boss_not_beaten"; }

        // A place for the shrine in the boss's own biome.
        if (!WorldPlacement.TryFind(new[] { boss.Biome }, out Vector3 at, out Heightmap.Biome foundBiome))
        {
            // The shrine must stand in the boss's own biome.
            return "$clans_err_no_place";
        }

        // Stored so Complete can look the boss up again for its reward biome.
        activity.BossId = boss.Id;
        PlaceTotem(clan, activity, ClansPrefabs.TotemKind.WorldBoss, at, foundBiome);
        activity.State = ActivityState.Placed;
        return null;
    }

    /// <summary>
    ///   A report of how the fight has developed: wave, outcome and the Fortress
    ///   handle.  It is believed only from a member near the shrine or owning it.
    /// </summary>
    private static void OnWorldBossState(ServerRequest request)
    {
        // Body order: activity id, phase, outcome byte, handle string.
        long id = request.Body.ReadLong();
        int phase = request.Body.ReadInt();
        byte outcome = request.Body.ReadByte();
        string handle = request.Body.ReadString();

        (ClanRecord clan, ActivityInstance activity) = Find(id);
        // Placed fights and ended ones ignore reports.
        if (activity == null || activity.Type != ActivityType.WorldBoss
            || activity.State is not (ActivityState.Running or ActivityState.BossPhase))
        {
            return;
        }

        // A member of the clan, near the shrine or the owner of its ZDO.
        if (ClanRules.ClanOf(request.Sender.Account)?.Id != clan.Id) { return; }
        // The sender must be in the activity's clan and either stand within ReportRange of the
        // shrine on the XZ plane or own the shrine's ZDO.
        if (Utils.DistanceXZ(request.Sender.Position, TotemPos(activity)) > ReportRange && !OwnsTotem(request.Sender, activity))
        {
            return;
        }

        // An empty handle keeps the stored one.
        if (!string.IsNullOrEmpty(handle)) { activity.FortressHandle = handle; }

        // A changed phase is stored. Once it reaches Waves the fight enters BossPhase a single
        // time. With Waves 3, phase 3 switches a Running fight, and later phases only update the
        // number.
        if (phase != activity.Phase)
        {
            activity.Phase = phase;

            // Past the last wave, the boss is up.
            int waves = ClansSettings.Activities.WorldBoss.Waves;
            if (phase >= waves && activity.State == ActivityState.Running)
            {
                activity.State = ActivityState.BossPhase;
                ClanService.NotifyClan(clan, null, "$clans_notice_boss_wave");
            }

            Progressed();
        }

        // A win that arrives too early is logged and ignored, so the fight keeps running. A fight
        // begun at 1000 and reported won at 1100 is 100 s old, below 120, and is not believed.
        if (outcome == 1 && ClanStore.Now - activity.BeganUtc < MinWorldBossSeconds)
        {
            // A real win cannot come back this fast.
            Logger.LogWarning($"A World Boss win for {clan.Name} came {ClanStore.Now - activity.BeganUtc} s after the fight began; not believed.");
            return;
        }

        // Outcome 1 is a win and 2 a loss; any other value only updates the handle and phase.
        if (outcome == 1)
        {
            // Members at the shrine share the win.
            AddPresent(clan, activity, TotemPos(activity));
            Complete(clan, activity);
        }
        else if (outcome == 2)
        {
            Fail(clan, activity, "$clans_log_boss_failed");
        }
    }

    /// <summary>Whether the sender owns the World Boss shrine's ZDO.</summary>
    private static bool OwnsTotem(ClanSender sender, ActivityInstance activity)
    {
        // There is no owner to compare while the stored ids still name a placer, or while both ids
        // are zero.
        if (activity.TotemPending || ZDOMan.instance == null || (activity.TotemUser == 0 && activity.TotemZdoId == 0))
        {
            return false;
        }

        ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(activity.TotemUser, activity.TotemZdoId));
        return zdo != null && zdo.GetOwner() == sender.PeerUid;
    }

    /// <summary>Begins a placed activity with the members standing at its totem.</summary>
    private static void OnBegin(ServerRequest request)
    {
        (ClanRecord clan, ActivityInstance activity) = Find(request.Body.ReadLong());
        // Only a Placed activity can be begun; a running or ended one is refused.
        if (activity == null || activity.State != ActivityState.Placed) { request.Fail("$clans_err_no_such_activity"); return; }

        // Only the activity's own clan may begin it.
        if (ClanRules.ClanOf(request.Sender.Account)?.Id != clan.Id) { request.Fail("$clans_err_not_your_activity"); return; }
        if (!ClanRules.Can(clan, request.Sender.Account, ClanPermission.StartActivities)) { request.Fail("$clans_err_no_permission"); return; }

        // The totem may still be settling.
        FindPlacedTotems(activity);
        // Begin is refused while the real totem has not been found near its placer; the request
        // can be retried.
        if (activity.TotemPending) { request.Fail("$clans_err_totem_settling"); return; }

        Vector3 at = TotemPos(activity);

        // The sender must stand at the totem.
        if (Utils.DistanceXZ(request.Sender.Position, at) > ClansConfig.ActivityParticipantRadius.Value)
        {
            // The needed distance is the configured participant radius, measured on the XZ plane.
            request.Fail("$clans_err_too_far");
            return;
        }

        // Participants are the online clan members inside the radius at this moment; the sender is
        // added in case the lookup missed them.
        List<string> participants = MembersNear(clan, at);
        if (!participants.Contains(request.Sender.Account)) { participants.Add(request.Sender.Account); }

        // A race that finds no destination stays Placed, with no participants recorded.
        if (activity.Type == ActivityType.Race && !BeginRace(clan, activity, participants))
        {
            request.Fail("$clans_err_no_place");
            return;
        }

        activity.Participants = participants;
        // The count at Begin is kept apart from Participants, which can grow later.
        activity.ParticipantCountAtBegin = participants.Count;
        activity.BeganUtc = ClanStore.Now;
        if (activity.Type == ActivityType.WorldBoss)
        {
            // The boss fight's time limit starts now; a race set its own in BeginRace.
            activity.DeadlineUtc = ClanStore.Now + ClansSettings.Activities.WorldBoss.TimeLimitMinutes * 60L;
        }

        activity.State = ActivityState.Running;

        ClanRules.Log(clan, "$clans_log_activity_began", request.Sender.CharacterName, Name(activity.Type), participants.Count.ToString());
        ClanService.NotifyClan(clan, request.Sender.Account, "$clans_notice_activity_began", Name(activity.Type));
        Changed(clan);
        request.Ok();
    }

    /// <summary>
    /// Online clan members whose session position is within ActivityParticipantRadius of the point
    /// on the XZ plane; members without a session are left out.
    /// </summary>
    private static List<string> MembersNear(ClanRecord clan, Vector3 point)
    {
        float radius = ClansConfig.ActivityParticipantRadius.Value;
        return clan.Members.Keys.Where(account =>
        {
            ClanSender sender = Sessions.Get(account);
            return sender != null && Utils.DistanceXZ(sender.Position, point) <= radius;
        }).ToList();
    }

    /// <summary>
    /// Only adds people; nobody already listed is removed.
    /// </summary>
    private static void AddPresent(ClanRecord clan, ActivityInstance activity, Vector3 point)
    {
        foreach (string account in MembersNear(clan, point))
        {
            if (!activity.Participants.Contains(account)) { activity.Participants.Add(account); }
        }
    }

    /// <summary>
    /// Ends an activity as won and grants its reward. Finish runs before RewardService.Grant, and
    /// the hunt's last-kill position is only dropped after LootPoint has read it.
    /// </summary>
    private static void Complete(ClanRecord clan, ActivityInstance activity)
    {
        ActivitiesSettings config = ClansSettings.Activities;

        // Only participants who are still members are rewarded.
        activity.Participants = activity.Participants.Where(clan.Members.ContainsKey).ToList();

        ActivityReward reward;
        // A race has no biome of its own, so its reward uses Meadows.
        Heightmap.Biome biome = Heightmap.Biome.Meadows;
        switch (activity.Type)
        {
            case ActivityType.TrophyHunt:
                reward = config.TrophyHunt.Rewards[activity.Difficulty];
                // A hunt rewards at the highest biome reachable when it completes, not the one
                // when it started.
                biome = HighestReachedBiome();
                break;
            case ActivityType.Race:
                reward = config.Race.Rewards[activity.Difficulty];
                break;
            default:
                reward = config.WorldBoss.Rewards[activity.Difficulty];
                // A World Boss uses its boss's biome, or Meadows if the id no longer resolves.
                biome = config.WorldBoss.Find(activity.BossId)?.Biome ?? Heightmap.Biome.Meadows;
                break;
        }

        Finish(clan, activity, ActivityState.Completed);
        clan.ActivitiesCompleted++;
        ClanRules.Log(clan, "$clans_log_activity_done", Name(activity.Type), activity.Participants.Count.ToString());
        ClanService.NotifyClan(clan, null, "$clans_notice_activity_done", Name(activity.Type));

        RewardService.Grant(clan, activity, reward, biome, LootPoint(activity));
        huntLastKill.Remove(activity.Id);
    }

    /// <summary>Where the reward is placed: the destination, the shrine, or the hunt's last kill.</summary>
    private static Vector3 LootPoint(ActivityInstance activity)
    {
        // Race loot goes to the destination and World Boss loot to the shrine; a hunt uses its
        // last kill.
        switch (activity.Type)
        {
            case ActivityType.Race:
                return DestPos(activity);
            case ActivityType.WorldBoss:
                return TotemPos(activity);
            default:
                if (huntLastKill.TryGetValue(activity.Id, out Vector3 at)) { return at; }

                // Otherwise a participant who is still online.
                ClanSender someone = activity.Participants.Select(Sessions.Get).FirstOrDefault(s => s != null);
                // With no recorded kill and no participant online, the world origin is used.
                return someone == null ? Vector3.zero : someone.Position;
        }
    }

    /// <summary>
    /// Ends an activity as lost with the given log token and tells the clan.
    /// </summary>
    private static void Fail(ClanRecord clan, ActivityInstance activity, string logToken)
    {
        Finish(clan, activity, ActivityState.Failed);
        ClanRules.Log(clan, logToken, Name(activity.Type));
        ClanService.NotifyClan(clan, null, "$clans_notice_activity_failed", Name(activity.Type));
    }

    /// <summary>
    /// Shared ending for Complete, Fail and Cancel. It records the end time, forgets the hunt's
    /// seen creatures and schedules removal of the world objects instead of removing them at once.
    /// </summary>
    private static void Finish(ClanRecord clan, ActivityInstance activity, ActivityState state)
    {
        activity.State = state;
        activity.EndedUtc = ClanStore.Now;
        huntSeen.Remove(activity.Id);
        cleanupAt[activity.Id] = ClanStore.Now + CleanupDelaySeconds;
        Changed(clan);
        ClanStore.MarkDirtySoon();
    }

    /// <summary>
    /// Last configured pool that needs no key or whose key is set, as in StartHunt, or Meadows when
    /// none is reachable.
    /// </summary>
    private static Heightmap.Biome HighestReachedBiome()
    {
        HuntBiomePool pool = ClansSettings.Activities.TrophyHunt.Biomes
            .LastOrDefault(b => string.IsNullOrEmpty(b.RequiredKey) || GlobalKey(b.RequiredKey));
        return pool?.Biome ?? Heightmap.Biome.Meadows;
    }

    // Time-driven part: deadlines, pending placements, cleanup, participants.

    internal static void Housekeeping(long now, float dt)
    {
        // Detects the start of a new week by comparing period starts.
        long period = WeeklyClock.PeriodStart(now);
        if (period != lastPeriod)
        {
            // A new week resends the state; the first tick only records it.
            if (lastPeriod != 0) { MarkChanged(); }
            lastPeriod = period;
        }

        // Works on a copy, since Fail and Complete called in the loop change activity state.
        foreach ((ClanRecord clan, ActivityInstance activity) in All().ToList())
        {
            if (!IsActive(activity)) { continue; }

            // A DeadlineUtc of 0 means none. A Placed activity that reaches its deadline is logged
            // as unused and a begun one as timed out; either way the lockout stays.
            if (activity.DeadlineUtc > 0 && now >= activity.DeadlineUtc)
            {
                Fail(clan, activity, activity.State == ActivityState.Placed ? "$clans_log_activity_unused" : "$clans_log_activity_timeout");
                continue;
            }

            if (activity.Type == ActivityType.Race && activity.State == ActivityState.Running)
            {
                // Unforced, so the container is only decoded when its ZDO revision changed.
                CheckDestination(clan, activity, false);
            }
        }

        // Pending placers are searched every PlacementCheckSeconds, not every tick.
        placementTimer -= dt;
        if (placementTimer <= 0f)
        {
            placementTimer = PlacementCheckSeconds;
            foreach ((ClanRecord _, ActivityInstance activity) in All())
            {
                if (IsActive(activity) && (activity.TotemPending || activity.DestPending))
                {
                    FindPlacedTotems(activity);
                }
            }
        }

        // Copied before the loop because entries are removed from cleanupAt while iterating; the
        // activity may already be trimmed from history, in which case nothing is destroyed.
        foreach (KeyValuePair<long, long> entry in cleanupAt.Where(e => now >= e.Value).ToList())
        {
            cleanupAt.Remove(entry.Key);
            ActivityInstance activity = Find(entry.Key).Activity;
            if (activity != null) { RemoveWorldObjects(activity); }
        }

        // Boss participant sweep, run every ParticipantCheckSeconds.
        participantTimer -= dt;
        if (participantTimer <= 0f)
        {
            participantTimer = ParticipantCheckSeconds;

            // Members who come to a running boss fight join it.
            foreach ((ClanRecord clan, ActivityInstance activity) in All())
            {
                // Members arriving at a fight already running are credited as participants.
                if (activity.Type == ActivityType.WorldBoss && activity.State is ActivityState.Running or ActivityState.BossPhase)
                {
                    int before = activity.Participants.Count;
                    AddPresent(clan, activity, TotemPos(activity));
                    if (activity.Participants.Count != before) { Progressed(); }
                }
            }
        }
    }

    /// <summary>
    /// Destroys the stored start and destination objects, whether placer or totem, then any ZDO
    /// stamped with this activity id within PlacerReach + 10 of each point. A point at the origin,
    /// such as a hunt's or a race's missing destination, is skipped.
    /// </summary>
    private static void RemoveWorldObjects(ActivityInstance activity)
    {
        WorldPlacement.DestroyObject(activity.TotemUser, activity.TotemZdoId);
        WorldPlacement.DestroyObject(activity.DestUser, activity.DestZdoId);
        foreach (Vector3 at in new[] { TotemPos(activity), DestPos(activity) })
        {
            if (at == Vector3.zero) { continue; }
            Totems.FindStamped(activity.Id, at, ClansPrefabs.PlacerReach + 10f, stampedNear);
            foreach (ZDO zdo in stampedNear) { Destroy(zdo); }
        }
    }

    // Finding placed totems again.

    private static readonly List<ZDO> stampedNear = new();

    /// <summary>
    /// Every non-race activity with a start totem is a World Boss.
    /// </summary>
    private static ClansPrefabs.TotemKind StartKind(ActivityInstance activity) => activity.Type == ActivityType.Race
        ? ClansPrefabs.TotemKind.RaceStart
        : ClansPrefabs.TotemKind.WorldBoss;

    /// <summary>
    /// Replaces a pending placer with the real totem found near it. The placer is destroyed and the
    /// totem's id and position are stored. Start and destination are handled independently.
    /// </summary>
    private static void FindPlacedTotems(ActivityInstance activity)
    {
        if (activity.TotemPending && TryFindTotem(activity, StartKind(activity), TotemPos(activity), out ZDO totem))
        {
            // The placer has done its work.
            WorldPlacement.DestroyObject(activity.TotemUser, activity.TotemZdoId);
            // The real totem's position replaces the planned point.
            Vector3 at = totem.GetPosition();
            activity.TotemUser = totem.m_uid.UserID;
            activity.TotemZdoId = totem.m_uid.ID;
            activity.TotemX = at.x;
            activity.TotemY = at.y;
            activity.TotemZ = at.z;
            activity.TotemPending = false;
            Progressed();
        }

        // Same swap for the race destination.
        if (activity.DestPending && TryFindTotem(activity, ClansPrefabs.TotemKind.RaceEnd, DestPos(activity), out ZDO destination))
        {
            WorldPlacement.DestroyObject(activity.DestUser, activity.DestZdoId);
            Vector3 at = destination.GetPosition();
            activity.DestUser = destination.m_uid.UserID;
            activity.DestZdoId = destination.m_uid.ID;
            activity.DestX = at.x;
            activity.DestY = at.y;
            activity.DestZ = at.z;
            activity.DestPending = false;
            Progressed();
        }
    }

    /// <summary>
    /// Looks for a ZDO stamped with the activity id near the point whose prefab hash and stamped
    /// kind both match. It fills the shared stampedNear buffer, so the result is only valid until
    /// the next search.
    /// </summary>
    private static bool TryFindTotem(ActivityInstance activity, ClansPrefabs.TotemKind kind, Vector3 near, out ZDO totem)
    {
        int prefab = ClansPrefabs.TotemPrefab(kind).GetStableHashCode();
        Totems.FindStamped(activity.Id, near, ClansPrefabs.PlacerReach + 10f, stampedNear);
        totem = stampedNear.FirstOrDefault(zdo => zdo.GetPrefab() == prefab && Totems.KindOf(zdo) == kind);
        return totem != null;
    }

    /// <summary>
    ///   Reattach the totems left behind by a previous server process and remove
    ///   those of no active activity.  An activity whose totems are gone ends;
    ///   a running World Boss has its Fortress runners asked to stop and ends too.
    /// </summary>
    internal static void OnStateLoaded()
    {
        // Nothing can be reattached while no ZDO manager exists.
        if (ZDOMan.instance == null) { return; }

        Dictionary<long, (ClanRecord Clan, ActivityInstance Activity)> active =
            All().Where(e => IsActive(e.Activity)).ToDictionary(e => e.Activity.Id, e => e);

        // Start, destination and boss totems plus placers; any of these not stamped with an active
        // activity's id is destroyed below.
        HashSet<int> prefabs = new()
        {
            ClansPrefabs.RaceStart.GetStableHashCode(),
            ClansPrefabs.RaceEnd.GetStableHashCode(),
            ClansPrefabs.WorldBoss.GetStableHashCode(),
            ClansPrefabs.Placer.GetStableHashCode()
        };
        int runnerPrefab = FortressRunnerPrefab.GetStableHashCode();

        List<ZDO> runners = new();
        Dictionary<(long Id, ClansPrefabs.TotemKind Kind), List<ZDO>> totems = new();
        Dictionary<(long Id, ClansPrefabs.TotemKind Kind), List<ZDO>> placers = new();

        // A copy of the object table is walked because Destroy removes entries from it.
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.ToList())
        {
            int prefab = zdo.GetPrefab();
            if (prefab == runnerPrefab)
            {
                runners.Add(zdo);
                continue;
            }

            if (!prefabs.Contains(prefab)) { continue; }

            long id = zdo.GetLong(ClansPrefabs.ActivityKey, 0);
            if (!active.ContainsKey(id))
            {
                // Belongs to no active activity.
                Destroy(zdo);
                continue;
            }

            // Placers and real totems are grouped separately by activity id and kind, so Reattach
            // can prefer a real totem.
            Dictionary<(long, ClansPrefabs.TotemKind), List<ZDO>> bucket = Totems.IsPlacer(zdo) ? placers : totems;
            (long Id, ClansPrefabs.TotemKind Kind) key = (id, Totems.KindOf(zdo));
            if (!bucket.TryGetValue(key, out List<ZDO> list))
            {
                list = new List<ZDO>();
                bucket[key] = list;
            }

            list.Add(zdo);
        }

        foreach ((ClanRecord clan, ActivityInstance activity) in active.Values)
        {
            // A hunt has no totems to reattach.
            if (activity.Type == ActivityType.TrophyHunt) { continue; }

            bool live = activity.State is ActivityState.Running or ActivityState.BossPhase;

            // The stored ids and position are overwritten by whatever was found; a placer comes
            // back marked pending.
            bool startFound = Reattach(activity, StartKind(activity), totems, placers, out ZDO totem, out bool totemPending);
            if (startFound)
            {
                Vector3 at = totem.GetPosition();
                activity.TotemUser = totem.m_uid.UserID;
                activity.TotemZdoId = totem.m_uid.ID;
                activity.TotemX = at.x;
                activity.TotemY = at.y;
                activity.TotemZ = at.z;
                activity.TotemPending = totemPending;
            }

            bool destFound = Reattach(activity, ClansPrefabs.TotemKind.RaceEnd, totems, placers, out ZDO end, out bool endPending);
            if (destFound)
            {
                Vector3 at = end.GetPosition();
                activity.DestUser = end.m_uid.UserID;
                activity.DestZdoId = end.m_uid.ID;
                activity.DestX = at.x;
                activity.DestY = at.y;
                activity.DestZ = at.z;
                activity.DestPending = endPending;
            }

            // An activity ends when its start object is gone, or when a running race has lost its
            // destination; a Placed race has no destination yet.
            if (!startFound || (activity.Type == ActivityType.Race && live && !destFound))
            {
                EndAfterRestart(clan, activity, "$clans_log_activity_lost");
            }
            else if (activity.Type == ActivityType.WorldBoss && live)
            {
                // A fight cut off by the restart cannot be followed any further.
                StopFortressRun(runners, TotemPos(activity));
                // A boss fight that survived the restart cannot be followed: its runners near the
                // shrine are stopped and the activity ends.
                EndAfterRestart(clan, activity, "$clans_log_activity_interrupted");
            }
        }

        // Forces a broadcast and a save of the reattached ids and positions.
        dirty = true;
        ClanStore.MarkDirty();
    }

    /// <summary>
    /// Ends as failed without Finish, so objects are removed immediately and no cleanup entry is
    /// made.
    /// </summary>
    private static void EndAfterRestart(ClanRecord clan, ActivityInstance activity, string logToken)
    {
        activity.State = ActivityState.Failed;
        activity.EndedUtc = ClanStore.Now;

        // The week is given back.
        clan.Lockouts.Remove(activity.Type.ToString());

        ClanRules.Log(clan, logToken, Name(activity.Type));
        RemoveWorldObjects(activity);
        Broadcaster.MarkDetail(clan.Id);
    }

    /// <summary>Asks the Fortress runners at the shrine to stop.</summary>
    private static void StopFortressRun(List<ZDO> runners, Vector3 totem)
    {
        // Only runners within 15 units of the shrine on the XZ plane are affected.
        foreach (ZDO runner in runners)
        {
            if (Utils.DistanceXZ(runner.GetPosition(), totem) > 15f) { continue; }

            // The host takes ownership so its write of the stop flag is kept.
            runner.SetOwner(ZDOMan.GetSessionID());
            runner.Set("api_stop_requested", true);
        }
    }

    // Helpers.

    private static void Destroy(ZDO zdo)
    {
        // Take ownership before destroying.
        zdo.SetOwner(ZDOMan.GetSessionID());
        // Destroys the ZDO after the host has taken ownership of it.
        ZDOMan.instance.DestroyZDO(zdo);
    }

    /// <summary>
    /// Creates the start placer and records its id and the planned point; TotemPending stays true
    /// until FindPlacedTotems finds the real totem.
    /// </summary>
    private static void PlaceTotem(ClanRecord clan, ActivityInstance activity, ClansPrefabs.TotemKind kind,
        Vector3 point, Heightmap.Biome biome)
    {
        ZDO zdo = MakePlacer(clan, activity, kind, point, biome);
        activity.TotemUser = zdo.m_uid.UserID;
        activity.TotemZdoId = zdo.m_uid.ID;
        activity.TotemX = point.x;
        activity.TotemY = point.y;
        activity.TotemZ = point.z;
        activity.TotemPending = true;
    }

    /// <summary>
    /// Creates a placer ZDO stamped with activity id, totem kind and clan id, and stores the biome
    /// number on it.
    /// </summary>
    private static ZDO MakePlacer(ClanRecord clan, ActivityInstance activity, ClansPrefabs.TotemKind kind,
        Vector3 point, Heightmap.Biome biome)
    {
        ZDO zdo = Totems.CreateObject(ClansPrefabs.Placer, point, Quaternion.identity);
        Totems.Stamp(zdo, activity.Id, kind, clan.Id);
        zdo.Set(ClansPrefabs.BiomeKey, (int)biome);
        return zdo;
    }

    /// <summary>
    /// Chooses the object that stands for one totem kind after a restart. A real totem wins; extra
    /// totems and every placer of that kind are destroyed. Otherwise the first placer is kept and
    /// marked pending while the rest are destroyed. Returns false when neither exists.
    /// </summary>
    private static bool Reattach(ActivityInstance activity, ClansPrefabs.TotemKind kind,
        Dictionary<(long Id, ClansPrefabs.TotemKind Kind), List<ZDO>> totems,
        Dictionary<(long Id, ClansPrefabs.TotemKind Kind), List<ZDO>> placers,
        out ZDO zdo, out bool pending)
    {
        zdo = null;
        pending = false;
        (long Id, ClansPrefabs.TotemKind Kind) key = (activity.Id, kind);
        List<ZDO> actives = totems.TryGetValue(key, out List<ZDO> foundActive) ? foundActive : null;
        List<ZDO> waiting = placers.TryGetValue(key, out List<ZDO> foundPlacer) ? foundPlacer : null;
        if (actives is { Count: > 0 })
        {
            zdo = actives[0];
            foreach (ZDO extra in actives.Skip(1)) { Destroy(extra); }

            // A totem is already there, so its placers are spare.
            if (waiting != null)
            {
                foreach (ZDO placer in waiting) { Destroy(placer); }
            }

            return true;
        }

        if (waiting == null || waiting.Count == 0) { return false; }

        zdo = waiting[0];
        pending = true;
        foreach (ZDO extra in waiting.Skip(1)) { Destroy(extra); }

        return true;
    }

    /// <summary>
    /// Used for changes clients show in clan detail: sets the resend flag, marks the clan's detail
    /// for the broadcaster and asks for a save.
    /// </summary>
    private static void Changed(ClanRecord clan)
    {
        dirty = true;
        Broadcaster.MarkDetail(clan.Id);
        ClanStore.MarkDirty(); // trophy counts, lockouts
    }

    /// <summary>
    /// Lighter than Changed: resend and save only, with no clan detail mark.
    /// </summary>
    private static void Progressed()
    {
        dirty = true;
        ClanStore.MarkDirty();
    }

    /// <summary>
    /// Broadcasts at most once per dirty period, and only once clan state exists.
    /// </summary>
    internal static void Flush()
    {
        if (!dirty || ClanStore.State == null) { return; }
        dirty = false;
        ClanNet.Broadcast(Op.ActivityState, Write);
    }

    /// <summary>
    /// Sends the same snapshot to one client, independent of the dirty flag.
    /// </summary>
    internal static void SendTo(ClanSender sender) => ClanNet.Send(sender, Op.ActivityState, 0, Write);

    /// <summary>
    /// Snapshot layout: week start, week end, clock offset, active count, then one entry per active
    /// activity with the starter's last character name or an empty string.
    /// </summary>
    private static void Write(ZPackage pkg)
    {
        long now = ClanStore.Now;
        pkg.Write(WeeklyClock.PeriodStart(now));
        pkg.Write(WeeklyClock.PeriodEnd(now));
        pkg.Write(WeeklyClock.DebugOffsetSeconds);
        List<(ClanRecord Clan, ActivityInstance Activity)> running = All().Where(e => IsActive(e.Activity)).ToList();
        pkg.Write(running.Count);
        foreach ((ClanRecord clan, ActivityInstance activity) in running)
        {
            ActivityInfo.Write(pkg, clan.Id, activity, ClanRules.Account(activity.StartedBy, false)?.LastCharacterName ?? "");
        }
    }

    /// <summary>Descriptions for <c>clans activity list</c>.</summary>
    internal static List<string> AdminDescribe()
    {
        // One line per active activity, with delivered and total chests shown for every type.
        return All().Where(e => IsActive(e.Activity)).Select(e =>
            $"{e.Activity.Id}: {e.Clan.Name} - {e.Activity.Type} {e.Activity.State}, " +
            $"difficulty {e.Activity.Difficulty}, {e.Activity.Participants.Count} participants, " +
            $"phase {e.Activity.Phase}, {e.Activity.Delivered.Count}/{e.Activity.ChestsTotal} chests").ToList();
    }

    /// <summary><c>clans activity win|fail &lt;id&gt;</c>: an admin ends an activity.</summary>
    internal static bool AdminEnd(long id, bool won)
    {
        (ClanRecord clan, ActivityInstance activity) = Find(id);
        // Ended or unknown ids are refused.
        if (activity == null || !IsActive(activity)) { return false; }

        // A won end goes through the normal Complete and reward; a lost end is logged with the
        // timeout token.
        if (won) { Complete(clan, activity); } else { Fail(clan, activity, "$clans_log_activity_timeout"); }
        return true;
    }

    /// <summary><c>clans activity reset &lt;clan&gt; [type]</c>: clears lockouts, returning the types used this week.</summary>
    internal static List<ActivityType> AdminResetLockouts(ClanRecord clan, ActivityType? only)
    {
        // Removes the lockout of each matching type whatever week it holds, but returns only types
        // used in the current week.
        long start = WeeklyClock.PeriodStart(ClanStore.Now);
        List<ActivityType> reset = new();
        foreach (ActivityType type in System.Enum.GetValues(typeof(ActivityType)))
        {
            if (only != null && type != only) { continue; }
            if (clan.Lockouts.TryGetValue(type.ToString(), out long used) && used == start)
            {
                reset.Add(type);
            }

            clan.Lockouts.Remove(type.ToString());
        }

        // One reset type names it in the clan log; several give a general line; none logs nothing.
        if (reset.Count == 1) { ClanRules.Log(clan, "$clans_log_activity_reset", Name(reset[0])); }
        else if (reset.Count > 1) { ClanRules.Log(clan, "$clans_log_activities_reset"); }

        Changed(clan);
        return reset;
    }

    /// <summary>A clan's active activities, optionally of one type.</summary>
    internal static List<ActivityInstance> AdminRunning(ClanRecord clan, ActivityType? only) =>
        clan.Activities.Where(a => IsActive(a) && (only == null || a.Type == only)).ToList();

    /// <summary>
    /// Prefers the creature's display name token from its prefab, falling back to the raw prefab
    /// name.
    /// </summary>
    private static string CreatureToken(string prefab)
    {
        Character character = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab)?.GetComponent<Character>() : null;
        return character != null && !string.IsNullOrEmpty(character.m_name) ? character.m_name : prefab;
    }

    /// <summary>
    /// Builds the localization token from the lower-cased type name.
    /// </summary>
    internal static string Name(ActivityType type) => "$clans_activity_" + type.ToString().ToLowerInvariant();
    /// <summary>
    /// Clamped so an out-of-range number still maps to an existing difficulty token.
    /// </summary>
    internal static string Difficulty(int difficulty) => "$clans_difficulty_" + ActivitiesSettings.Clamp(difficulty);
}
