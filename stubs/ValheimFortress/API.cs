// Stand-in for the Valheim Fortress plug-in's API (its challenges of creature waves; the plug-in is not on these
// machines): only what Clans calls, and the plug-in, installed with the host's --mods ValheimFortress. It answers
// IsAvailable as the plug-in would, by whether it is loaded. A challenge runs plainly: each phase's creatures are
// put into the world at the spawn points, the next phase comes once they are all gone, and the challenge is
// completed when the last phase's creatures are dead. Only the final phase names its creatures; the stand-in has
// no creature tables for the biome's waves, so those phases spawn nothing and pass one per state read.
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace ValheimFortress
{
    public class VFModifierSet
    {
        public List<string> Boss;
    }

    public class VFHoardEntry
    {
        public string Creature;
        public int Amount = 1;
        public short Stars;
        public VFModifierSet Modifiers;
        public float HealthMultiplier = 1f;
    }

    public class VFCreatureRule
    {
        public List<int> Waves;
        public List<string> SpawnTypes;
        public short MinStars;
        public VFModifierSet Modifiers;
    }

    public class VFChallengeDefinition
    {
        public Heightmap.Biome Biome;
        public short Difficulty;
        public string WaveStyle;
        public short NumPhases;
        public short MaxCreaturesPerPhase;
        public bool BossMode;
        public bool EnableCreatureDrops;
        public bool SpawnPortalVisuals;
        public bool DrawMapOverlay;
        public string WaveStartMessage;
        public string WaveEndMessage;
        public List<VFCreatureRule> CreatureRules;
        public List<VFHoardEntry> FinalPhase;
    }

    public class VFChallengeState
    {
        public bool Exists;
        public bool Starting;
        public bool Active;
        public bool Completed;
        public bool Stopped;
        public int Phase;
        public int Phases;
        public int Alive;
    }

    [BepInPlugin(API.PluginGuid, "ValheimFortress", "1.0.0")]
    public class ValheimFortressPlugin : BaseUnityPlugin
    {
    }

    public static class API
    {
        internal const string PluginGuid = "MidnightsFX.ValheimFortress";

        private sealed class Run
        {
            public VFChallengeDefinition Definition;
            public Vector3[] Points;
            public int Phase;
            public int Phases;
            public bool Stopped;
            public readonly List<Character> Creatures = new List<Character>();
        }

        private static readonly Dictionary<string, Run> s_runs = new Dictionary<string, Run>();
        private static int s_nextHandle = 1;

        public static bool IsAvailable => Chainloader.PluginInfos.ContainsKey(PluginGuid);

        // This API gives handles (stop and follow a challenge by its handle).
        public static bool SupportsHandles => true;

        // Its own names for the bosses whose prefab names differ (as Clans' activities.yaml pairs them).
        private static readonly Dictionary<string, string> s_prefabs = new Dictionary<string, string>
        {
            ["TheElder"] = "gd_king", ["Moder"] = "Dragon", ["Yagluth"] = "GoblinKing", ["TheQueen"] = "SeekerQueen",
        };

        private static GameObject Prefab(string creature) => ZNetScene.instance == null ? null
            : ZNetScene.instance.GetPrefab(s_prefabs.TryGetValue(creature ?? "", out string prefab) ? prefab : creature ?? "");

        // Creature prefabs, under its own names: those in ZNetScene with a Character that is not a player.
        public static List<string> GetSpawnableCreatures()
        {
            var names = new List<string>();
            if (ZNetScene.instance == null)
            {
                return names;
            }
            foreach (GameObject prefab in ZNetScene.instance.StandInPrefabs)
            {
                Character character = prefab.GetComponent<Character>();
                if (character != null && !character.IsPlayer())
                {
                    names.Add(s_prefabs.FirstOrDefault(n => n.Value == prefab.name).Key ?? prefab.name);
                }
            }
            return names;
        }

        // Starts the challenge with its first phase; null when a creature it names is unknown.
        public static string StartChallenge(VFChallengeDefinition definition, Vector3[] spawnPoints, Vector3 backdrop)
        {
            if (definition == null || ZNetScene.instance == null)
            {
                return null;
            }
            foreach (VFHoardEntry entry in definition.FinalPhase ?? new List<VFHoardEntry>())
            {
                GameObject prefab = Prefab(entry.Creature);
                if (prefab == null || prefab.GetComponent<Character>() == null)
                {
                    Log(LogLevel.Warning, "Unknown creature " + entry.Creature + "; the challenge does not start.");
                    return null;
                }
            }
            var run = new Run
            {
                Definition = definition,
                // Without spawn points the creatures come at the backdrop.
                Points = spawnPoints != null && spawnPoints.Length > 0 ? spawnPoints : new[] { backdrop },
                Phases = Mathf.Max(0, (int)definition.NumPhases) + (definition.FinalPhase != null && definition.FinalPhase.Count > 0 ? 1 : 0),
            };
            string handle = "vf-" + s_nextHandle++;
            s_runs[handle] = run;
            Log(LogLevel.Info, "Challenge " + handle + " started: " + run.Phases + " phases at " + run.Points.Length + " spawn points.");
            NextPhase(run);
            return handle;
        }

        // The older call without a handle: the same challenge, true when it started.
        public static bool RunChallenge(VFChallengeDefinition definition, Vector3[] spawnPoints, Vector3 backdrop)
            => StartChallenge(definition, spawnPoints, backdrop) != null;

        public static VFChallengeState GetChallengeState(string handle)
        {
            if (handle == null || !s_runs.TryGetValue(handle, out Run run))
            {
                return new VFChallengeState { Exists = false };
            }
            int alive = Alive(run);
            bool completed = !run.Stopped && alive == 0 && run.Phase >= run.Phases;
            if (!run.Stopped && alive == 0 && run.Phase < run.Phases)
            {
                NextPhase(run);
                alive = Alive(run);
            }
            return new VFChallengeState
            {
                Exists = true,
                Active = !run.Stopped && !completed,
                Completed = completed,
                Stopped = run.Stopped,
                Phase = run.Phase,
                Phases = run.Phases,
                Alive = alive,
            };
        }

        // Removes the challenge's creatures that are still there.
        public static void StopChallenge(string handle)
        {
            if (handle == null || !s_runs.TryGetValue(handle, out Run run) || run.Stopped)
            {
                return;
            }
            run.Stopped = true;
            foreach (Character creature in run.Creatures)
            {
                if (creature != null)
                {
                    StandInWorld.DestroyObject(creature.gameObject, creature.m_nview);
                }
            }
            run.Creatures.Clear();
            Log(LogLevel.Info, "Challenge " + handle + " stopped.");
        }

        // A creature counts until it is dead or removed from the world.
        private static int Alive(Run run)
        {
            run.Creatures.RemoveAll(c => c == null || c.IsDead());
            return run.Creatures.Count;
        }

        // Phases 1..NumPhases are the waves, the one after them the final phase.
        private static void NextPhase(Run run)
        {
            run.Phase++;
            if (run.Phase <= run.Definition.NumPhases || run.Definition.FinalPhase == null)
            {
                return;
            }
            int max = run.Definition.MaxCreaturesPerPhase > 0 ? run.Definition.MaxCreaturesPerPhase : int.MaxValue;
            int spawned = 0;
            foreach (VFHoardEntry entry in run.Definition.FinalPhase)
            {
                GameObject prefab = Prefab(entry.Creature);
                for (int i = 0; prefab != null && i < entry.Amount && spawned < max; i++)
                {
                    GameObject go = Object.Instantiate(prefab, run.Points[spawned % run.Points.Length], Quaternion.identity);
                    go.SetActive(true);
                    spawned++;
                    Character creature = go.GetComponent<Character>();
                    // Stars have nothing to act on here; modifiers do where Star Level System is installed, and the
                    // health multiplier does.
                    StarLevelSystem.API.StandInSetModifiers(creature, entry.Modifiers?.Boss);
                    if (entry.HealthMultiplier > 0f)
                    {
                        creature.SetMaxHealth(creature.GetMaxHealth() * entry.HealthMultiplier);
                        creature.SetHealth(creature.GetMaxHealth());
                    }
                    run.Creatures.Add(creature);
                }
            }
        }

        private static void Log(LogLevel level, string text) => ManualLogSource.StandInWrite(level, "Valheim Fortress", text);
    }
}
