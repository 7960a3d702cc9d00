using System;
using System.Collections.Generic;
using System.Globalization;
using Clans.Client;
using Clans.Net;
using Clans.Server.Model;
using Clans.Settings;
using Jotunn.Managers;
using UnityEngine;

namespace Clans.Gameplay;

// Runs a World Boss fight through Valheim Fortress' API and reports its progress back to the server,
// which decides the outcome. Fights started on a Valheim Fortress older than 0.40.0 are followed through
// the challenge runner it leaves in the world.
internal sealed class WorldBossRunner
{
    /// <summary>
    /// Portals are placed on a ring 22 to 38 units from the totem; Widened stretches this to about
    /// 13 to 49 on the last attempts.
    /// </summary>
    private const float RingMin = 22f, RingMax = 38f;
    private const float MinPortalSpacing = 10f;
    private const float PortalClearRadius = 1.5f, PortalClearHeight = 3.5f, PortalMinUpright = 0.75f, PortalMaxStep = 1.5f;
    private const int AttemptsPerPortal = 24, FillAttempts = 80;
    private const int AreaWaitSeconds = 15;
    /// <summary>
    /// Tick runs once a second, so these counts are seconds: the fight may be missing for 20 ticks
    /// before it counts as lost.
    /// </summary>
    private const int MissingSecondsToFail = 20;
    private const int ReportEverySeconds = 10;
    private const int ResendEverySeconds = 5;
    /// <summary>
    /// Sent as the status byte of ReportWorldBossState; anything other than StatusRunning ends the
    /// run on this side.
    /// </summary>
    private const byte StatusRunning = 0, StatusWon = 1, StatusLost = 2;

    private readonly ClanTotem totem;
    private readonly ZNetView view;
    private readonly long activityId;
    private string handle;
    private int missing;
    private int sinceReport;
    private bool ended;
    private int finalPhase;
    private byte finalStatus;
    private int resendIn;
    private bool stopped;
    private int areaWait;
    private int lastPhase = -1;
    private LegacyRun legacy; // old-build fallback

    internal WorldBossRunner(ClanTotem totem, ZNetView view, long activityId)
    {
        this.totem = totem;
        this.view = view;
        this.activityId = activityId;
    }

    /// <summary>
    /// Called once a second. A null info means the server no longer lists the activity, and any
    /// waves still running are stopped.
    /// </summary>
    internal void Tick(ActivityInfo info)
    {
        var zdo = view.GetZDO();
        // A handle from the server takes priority over the one kept in the totem's ZDO, which only
        // fills in when the server sends none.
        if (info != null && !string.IsNullOrEmpty(info.FortressHandle))
            handle = info.FortressHandle; // the server remembers the shard's own handle
        if (string.IsNullOrEmpty(handle))
            handle = zdo.GetString(ClansPrefabs.FortressHandleKey, "");
        // The server no longer lists this activity: stop the waves that are still running.
        if (info == null)
        {
            // Stop only once the activity state has arrived, so an empty list before the first
            // message does not cancel a live fight.
            if (ActivityClient.Received && !string.IsNullOrEmpty(handle))
                Stop();
            return;
        }
        if (info.State != ActivityState.Running && info.State != ActivityState.BossPhase)
            return;
        if (ended)
        {
            // After the outcome is decided, the final result is sent again every five ticks for as
            // long as the server still lists the activity as running.
            if (--resendIn <= 0) { resendIn = ResendEverySeconds; Send(finalPhase, finalStatus); }
            return;
        }

        if (string.IsNullOrEmpty(handle))
        {
            if (zdo.GetBool(ClansPrefabs.FortressStartedKey, false))
            {
                Report(info.Phase, StatusLost); // we started it before and lost the handle (a world reload) - end the scene
                return;
            }
            // Wait for the area around the totem to settle before starting, but no longer than AreaWaitSeconds.
            if (!Placement.AreaSettled(totem.transform.position) && ++areaWait < AreaWaitSeconds)
                return;
            Start(info);
            return;
        }

        // A fight run by an older build of this mod continues until it ends naturally.
        if (handle.StartsWith(LegacyHandle))
        {
            legacy ??= new LegacyRun(totem.transform, Boss(info), info);
            Follow(info, legacy.Read(info));
            return;
        }

        // GetChallengeState may return null; Follow treats that as a lost fight.
        Follow(info, ValheimFortress.API.GetChallengeState(handle));
    }

    private void Start(ActivityInfo info)
    {
        WorldBossDef boss = Boss(info);
        // All three conditions are checked before the started flag is set, so a fight that cannot
        // start is reported lost without marking the totem.
        if (!ValheimFortress.API.IsAvailable || boss == null || !KnownCreature(boss.FortressCreature))
        {
            Logger.LogError(boss == null
                ? "World Boss " + info.BossId + " is not in activities.yaml; the fight cannot start."
                : "Valheim Fortress is missing or does not know the creature " + boss.FortressCreature + "; the World Boss fight cannot start.");
            Report(0, StatusLost);
            return;
        }
        // Mark the fight as started before asking, so a handle lost later ends the scene instead of starting a second fight.
        view.GetZDO().Set(ClansPrefabs.FortressStartedKey, true);
        var limits = ClansSettings.Activities.WorldBoss;
        // Difficulty is clamped to the three tiers 0 to 2, which index the per-tier lists in the
        // settings.
        int tier = Mathf.Clamp(info.Difficulty, 0, 2);
        var spawnPoints = SpawnPoints(At(limits.SpawnPoints, tier, 10));
        var backdrop = totem.transform.position;

        try
        {
            if (ValheimFortress.API.SupportsHandles)
            {
                var started = ValheimFortress.API.StartChallenge(Definition(info, boss, false), spawnPoints, backdrop);
                if (string.IsNullOrEmpty(started)) { Report(0, StatusLost); return; }
                handle = started;
            }
            else
            {
                // Pre-0.40 Valheim Fortress: behaves as before - unstoppable, and it draws no portals of its own.
                if (!ValheimFortress.API.RunChallenge(Definition(info, boss, true), spawnPoints, backdrop))
                { Report(0, StatusLost); return; }
                // Old builds return no handle, so a fixed marker tells Tick and Stop to follow the
                // runner ZDO instead.
                handle = LegacyHandle;
                Logger.LogWarning("This Valheim Fortress is older than 0.40.0: World Boss fights cannot be stopped early, and it draws no portals of its own.");
            }
        }
        catch (Exception e)
        {
            Logger.LogError($"Valheim Fortress could not start the World Boss fight: {e}");
            Report(0, StatusLost);
            return;
        }
        // Handle and portal points are stored on the totem's ZDO so a new Tick or another client
        // can pick them up.
        view.GetZDO().Set(ClansPrefabs.FortressHandleKey, handle);
        view.GetZDO().Set(ClansPrefabs.PortalsKey, FormatPoints(spawnPoints));
        lastPhase = 0;
        Report(0, StatusRunning);
    }

    private static ValheimFortress.VFChallengeDefinition Definition(ActivityInfo info, WorldBossDef boss, bool legacyMode)
    {
        var limits = ClansSettings.Activities.WorldBoss;
        int tier = Mathf.Clamp(info.Difficulty, 0, 2);
        // With PerParticipantScale 0.25 and 4 participants, scale = 1 + 0.25 * 3 = 1.75; negative
        // settings are clamped to 0.
        float scale = 1f + Mathf.Max(0f, limits.PerParticipantScale) * Mathf.Max(0, info.Participants - 1);
        // With MaxCreatures 20 at that scale, 20 * 1.75 = 35 creatures per phase, clamped to fit a
        // short.
        short maxAlive = (short)Mathf.Clamp(Mathf.RoundToInt(At(limits.MaxCreatures, tier, 20) * scale), 1, 32767);
        short stars = (short)Mathf.Max(0, At(limits.BossStars, tier, 2));
        ValheimFortress.VFModifierSet modifiers = BossModifiers(At(limits.BossModifiers, tier, 1));
        var definition = new ValheimFortress.VFChallengeDefinition
        {
            Biome = boss.Biome,
            Difficulty = (short)(BiomeTier(boss.Biome) * 5 + 3 + tier),
            WaveStyle = "Normal",
            MaxCreaturesPerPhase = maxAlive,
            EnableCreatureDrops = false,
            WaveStartMessage = "$clans_wb_start",
            WaveEndMessage = "$clans_wb_victory",
            DrawMapOverlay = true,
        };
        if (legacyMode)
        {
            // The last wave spawns a unique creature with the boss's stars and affixes.
            definition.NumPhases = (short)limits.Waves;
            definition.BossMode = true;
            definition.CreatureRules = new List<ValheimFortress.VFCreatureRule>
            {
                new ValheimFortress.VFCreatureRule
                {
                    // Wave -1 is given as the only wave for the unique creature, which this mode
                    // uses for the final wave.
                    Waves = new List<int> { -1 },
                    SpawnTypes = new List<string> { "unique" },
                    MinStars = stars,
                    Modifiers = modifiers,
                },
            };
        }
        else
        {
            // The final phase is the boss itself, spawned once with its stars, affixes and health multiplier.
            definition.NumPhases = (short)(limits.Waves - 1);
            definition.SpawnPortalVisuals = true;
            definition.FinalPhase = new List<ValheimFortress.VFHoardEntry>
            {
                new ValheimFortress.VFHoardEntry
                {
                    Creature = boss.FortressCreature,
                    Amount = 1,
                    Stars = stars,
                    Modifiers = modifiers,
                    HealthMultiplier = BossHealth(info),
                },
            };
        }
        return definition;
    }

    /// <summary>
    /// The boss's health multiplier: the configured multiplier times the party-size scale, never below 1.
    /// </summary>
    internal static float BossHealth(ActivityInfo info)
    {
        var limits = ClansSettings.Activities.WorldBoss;
        float scale = 1f + Mathf.Max(0f, limits.PerParticipantScale) * Mathf.Max(0, info.Participants - 1);
        // The multiplier never drops below 1, so a small configured value cannot weaken the boss.
        return Mathf.Max(1f, limits.BossHealthMultiplier * scale);
    }

    /// <summary>
    /// Picks up to <paramref name="count"/> distinct boss affixes from Star Level System's pool.
    /// Null when the mod is absent or offers none, to keep whatever the boss definition already declares.
    /// </summary>
    private static ValheimFortress.VFModifierSet BossModifiers(int count)
    {
        if (count <= 0 || !StarLevelSystem.API.IsAvailable) return null;
        List<string> pool;
        // Any exception from the API is logged and treated as no affixes, so the fight still
        // starts.
        try { pool = StarLevelSystem.API.GetPossibleModifiers(2); }
        catch (Exception e) { Logger.LogWarning("Could not read Star Level System boss abilities: " + e.Message); return null; }
        if (pool == null || pool.Count == 0) return null;
        // Picks are removed from a copy, so no affix is chosen twice and the API's list is left
        // untouched.
        var remaining = new List<string>(pool);
        var picked = new List<string>();
        while (picked.Count < count && remaining.Count > 0)
        {
            int i = UnityEngine.Random.Range(0, remaining.Count);
            picked.Add(remaining[i]);
            remaining.RemoveAt(i);
        }
        return new ValheimFortress.VFModifierSet { Boss = picked };
    }

    // Spawn portals must each be on clear, flat, walkable ground.
    private Vector3[] SpawnPoints(int count)
    {
        Vector3 center = totem.transform.position;
        var taken = new List<Vector3>();
        count = Mathf.Max(1, count);
        for (int index = 0; index < count; index++)
        {
            for (int attempt = 0; attempt < AttemptsPerPortal; attempt++)
            {
                // First tries stay near the evenly spaced slot for this portal; later ones drift
                // up to half a slot either way.
                float spread = Mathf.Lerp(0.3f, 0.5f, attempt / (float)AttemptsPerPortal);
                float angle = (index + UnityEngine.Random.Range(-spread, spread)) * Mathf.PI * 2f / count;
                // The first clear spot fills this slot; a slot with no clear spot is left for the
                // fill loop below.
                if (TryPortalSpot(center, angle, Widened(attempt, AttemptsPerPortal), taken, out Vector3 spot))
                { taken.Add(spot); break; }
            }
        }
        // Some directions land on bad ground; keep trying random angles until the requested count is met.
        for (int attempt = 0; attempt < FillAttempts && taken.Count < count; attempt++)
        {
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            if (TryPortalSpot(center, angle, Widened(attempt, FillAttempts), taken, out Vector3 spot))
                taken.Add(spot);
        }
        if (taken.Count < count)
            Logger.LogDebug($"Only {taken.Count} of {count} World Boss portal spots around {center} are clear.");
        if (taken.Count == 0)
            taken.Add(center + new Vector3(RingMin, 0f, 0f));
        return taken.ToArray();
    }

    // The radius range widens as the attempts run out.
    private static float Widened(int attempt, int attempts)
    {
        // t runs 0 to 1 over the attempts; at t = 1 the range is 22 * 0.6 = 13.2 to 38 * 1.3 =
        // 49.4.
        float t = attempt / (float)Mathf.Max(1, attempts - 1);
        return UnityEngine.Random.Range(RingMin * (1f - 0.4f * t), RingMax * (1f + 0.3f * t));
    }

    private static bool TryPortalSpot(Vector3 center, float angle, float radius, List<Vector3> taken, out Vector3 spot)
    {
        // A point on the flat ring at the totem's height; PortalSpotClear may move it to the
        // ground height.
        spot = center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
        foreach (var point in taken)
            if (Utils.DistanceXZ(point, spot) < MinPortalSpacing)
                return false;
        return PortalSpotClear(ref spot);
    }

    // A wide probe, a tall clearance box and a generous step limit.
    private static bool PortalSpotClear(ref Vector3 spot)
    {
        return Placement.Clear(ref spot, PortalClearRadius, PortalClearHeight, PortalMinUpright, PortalMaxStep, Heightmap.Biome.None);
    }

    internal static string FormatPoints(Vector3[] points)
    {
        var parts = new List<string>(points.Length);
        foreach (var point in points)
            parts.Add(string.Format(CultureInfo.InvariantCulture, "{0:0.##},{1:0.##},{2:0.##}", point.x, point.y, point.z));
        return string.Join(";", parts);
    }

    internal static List<Vector3> ParsePoints(string text)
    {
        var points = new List<Vector3>();
        if (string.IsNullOrEmpty(text))
            return points;
        // Malformed entries are skipped, so bad text gives fewer points rather than an exception.
        foreach (var part in text.Split(';'))
        {
            var xyz = part.Split(',');
            if (xyz.Length == 3
                && float.TryParse(xyz[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                && float.TryParse(xyz[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                && float.TryParse(xyz[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                points.Add(new Vector3(x, y, z));
        }
        return points;
    }

    // ---- following the fight, and stopping it ---------------------------------------------------

    private void Follow(ActivityInfo info, ValheimFortress.VFChallengeState state)
    {
        // A null state means there is no state to follow, so the fight ends as lost at the last
        // phase seen.
        if (state == null) { Report(Mathf.Max(0, lastPhase), StatusLost); return; }
        if (!state.Exists)
        {
            if (++missing >= MissingSecondsToFail)
                Report(Mathf.Max(0, lastPhase), StatusLost); // nothing claimed the fight within the budget
            return;
        }
        missing = 0;
        if (state.Completed)
        {
            // The reported phase never falls below the one already sent.
            Report(Mathf.Max(state.Phases, lastPhase), StatusWon);
            return;
        }
        if (state.Stopped)
        {
            Report(Mathf.Max(0, lastPhase), StatusLost); // cancelled elsewhere, or left over from an older run of ours
            return;
        }
        sinceReport++;
        // A report goes out on every phase change and otherwise every ten ticks as a heartbeat.
        if (state.Phase != lastPhase || sinceReport >= ReportEverySeconds)
        {
            lastPhase = state.Phase;
            sinceReport = 0;
            Report(state.Phase, StatusRunning);
        }
    }

    private void Stop()
    {
        // Stop runs once per runner, even while Tick keeps calling it with no activity listed.
        if (stopped)
            return;
        stopped = true;
        try
        {
            if (handle.StartsWith(LegacyHandle))
                legacy?.Stop();
            else
                ValheimFortress.API.StopChallenge(handle);
        }
        catch (Exception e) { Logger.LogWarning("Could not stop the World Boss waves: " + e.Message); }
    }

    internal const string LegacyHandle = "legacy";

    private void Report(int phase, byte status)
    {
        if (status != StatusRunning)
        {
            ended = true;
            finalPhase = phase;
            finalStatus = status;
            // The first resend comes five ticks after this report.
            resendIn = ResendEverySeconds; // the server may not have the scene registered yet when the fight is decided
        }
        Send(phase, status);
    }

    private void Send(int phase, byte status)
    {
        long id = activityId;
        // Captured into locals, because the package may be written after the fields change.
        string reported = handle ?? "";
        ClanRequests.Report(Op.ReportWorldBossState, pkg =>
        {
            pkg.Write(id);
            pkg.Write(phase);
            pkg.Write(status);
            pkg.Write(reported);
        });
    }

    private static int At(List<int> values, int index, int fallback)
    {
        if (values == null || values.Count == 0)
            return fallback;
        // Indexes past the end reuse the last value, so a one-entry list applies to every tier.
        return values[Mathf.Clamp(index, 0, values.Count - 1)];
    }

    // Valheim Fortress's spawnable creatures, read once and cached.
    private static List<string> fortressCreatures;
    private static bool KnownCreature(string name)
    {
        if (string.IsNullOrEmpty(name))
            return false;
        // An empty list is read again next time, in case Valheim Fortress had not registered its
        // creatures yet.
        if (fortressCreatures == null || fortressCreatures.Count == 0)
            fortressCreatures = ValheimFortress.API.GetSpawnableCreatures() ?? new List<string>();
        return fortressCreatures.Contains(name);
    }

    private static WorldBossDef Boss(ActivityInfo info) => ClansSettings.Activities.WorldBoss.Find(info.BossId);

    private static int BiomeTier(Heightmap.Biome biome) => biome switch
    {
        Heightmap.Biome.BlackForest => 1,
        Heightmap.Biome.Swamp => 2,
        Heightmap.Biome.Mountain => 3,
        Heightmap.Biome.Plains => 4,
        Heightmap.Biome.Mistlands => 5,
        Heightmap.Biome.AshLands => 6,
        _ => 0,
    };

    // ===== the old fallback (Valheim Fortress builds that predate 0.40.0) =====

    // Follows a fight started through the old API by reading its challenge runner's ZDO, and raises the final boss's health.
    private sealed class LegacyRun
    {
        private const string RunnerPrefab = "VF_api_challenge_runner";
        private const float FindRange = 10f;
        private const float BossRange = 120f;
        private const string BoostedKey = "clans_wb_boosted";

        private readonly Transform totem;
        private readonly WorldBossDef boss;
        private readonly float bossHealth;
        private bool seenActive;
        private int lastPhase;
        private ZDOID runner = ZDOID.None;

        internal LegacyRun(Transform totem, WorldBossDef boss, ActivityInfo info)
        {
            this.totem = totem;
            this.boss = boss;
            this.bossHealth = BossHealth(info);
        }

        internal ValheimFortress.VFChallengeState Read(ActivityInfo info)
        {
            // In this mode the configured Waves are all phases of the run, the last being the
            // boss.
            int waves = ClansSettings.Activities.WorldBoss.Waves;
            if (runner == ZDOID.None)
                runner = FindRunner();
            var zdo = runner == ZDOID.None ? null : ZDOMan.instance.GetZDO(runner);
            if (zdo == null)
            {
                // The runner is gone: a win if every wave was seen running, otherwise the fight is missing.
                if (seenActive && lastPhase >= waves)
                    return new ValheimFortress.VFChallengeState { Exists = true, Completed = true, Phase = waves, Phases = waves };
                return new ValheimFortress.VFChallengeState { Exists = false };
            }
            bool active = zdo.GetBool("shrine_challenge_active", false);
            // The phase only grows, so a runner ZDO reset to 0 cannot move progress back.
            lastPhase = Mathf.Max(lastPhase, zdo.GetInt("shrine_current_phase", 0));
            seenActive |= active;
            // The final wave is a single boss; only now is there a boss to dress up.
            if (active && lastPhase >= waves)
                BoostBoss();
            // Completed only once the fight was active and went inactive after the last wave.
            return new ValheimFortress.VFChallengeState
            {
                Exists = true,
                Starting = !seenActive,
                Active = active,
                Phase = lastPhase,
                Phases = waves,
                Alive = zdo.GetInt("spawned_creatures", 0),
                Completed = seenActive && !active && lastPhase >= waves,
            };
        }

        private ZDOID FindRunner()
        {
            if (ZNetScene.instance == null)
                return ZDOID.None;
            int prefabHash = RunnerHash;
            foreach (var kv in ZNetScene.instance.m_instances)
            {
                // Only the runner within FindRange of this totem is taken, so runners at other
                // totems are ignored.
                if (kv.Key == null || kv.Key.GetPrefab() != prefabHash)
                    continue;
                if (Utils.DistanceXZ(kv.Key.GetPosition(), totem.position) <= FindRange)
                    return kv.Key.m_uid; // the ZDO, not the view: the view can be null a frame, or on this client
            }
            return ZDOID.None;
        }

        // The final wave's boss comes in with its default health; multiply that health, once per creature.
        private void BoostBoss()
        {
            if (boss == null || string.IsNullOrEmpty(boss.Prefab))
                return;
            foreach (var c in Character.GetAllCharacters())
            {
                // Only the owner changes the creature, so no two clients boost the same boss.
                if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !c.m_nview.IsOwner())
                    continue;
                if (Utils.GetPrefabName(c.gameObject) != boss.Prefab)
                    continue;
                if (Utils.DistanceXZ(c.transform.position, totem.position) > BossRange)
                    continue;
                if (c.m_nview.GetZDO().GetBool(BoostedKey, false))
                    continue;
                // The flag is set before the change, so even a failed boost is never retried and
                // health is never multiplied twice.
                c.m_nview.GetZDO().Set(BoostedKey, true);
                // With Star Level System the base health is raised through its API; if that is not possible,
                // the game's own maximum health is multiplied instead.
                bool done = false;
                if (StarLevelSystem.API.IsAvailable)
                {
                    try
                    {
                        float baseHealth = StarLevelSystem.API.GetCreatureBaseAttribute(c, 0);
                        // A base health of zero or less is read as 1, so the result is never zero.
                        if (baseHealth <= 0f) baseHealth = 1f;
                        done = StarLevelSystem.API.SetCreatureBaseAttribute(c, 0, baseHealth * bossHealth)
                               && StarLevelSystem.API.ApplyCreatureUpdates(c);
                    }
                    catch (Exception e) { Logger.LogWarning("Star Level System could not raise the World Boss's health: " + e.Message); }
                }
                if (!done)
                {
                    float max = c.GetMaxHealth() * bossHealth;
                    c.SetMaxHealth(max);
                    c.SetHealth(max);
                }
            }
        }

        internal void Stop()
        {
            var zdo = runner == ZDOID.None ? null : ZDOMan.instance.GetZDO(runner);
            if (zdo == null)
                return;
            var instance = ZNetScene.instance.FindInstance(runner);
            var view = instance != null ? instance.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
                return;
            // Ownership is claimed before the ZDO writes, so the inactive state is kept while the
            // runner is destroyed.
            view.ClaimOwnership();
            zdo.Set("shrine_challenge_active", false);
            zdo.Set("wave_definition_ready", false);
            ZNetScene.instance.Destroy(instance);
        }

        private static readonly int RunnerHash = RunnerPrefab.GetStableHashCode();
    }
}
