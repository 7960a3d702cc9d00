using System.Collections.Generic;
using Clans.Client;
using UnityEngine;

namespace Clans.Gameplay
{
  /// <summary>
  /// Searches open ground around its marker for a clan activity's totem, creates the totem on
  /// the first open spot (or the best one found once every round has run) and removes itself.
  /// </summary>
    internal sealed class TotemPlacer : MonoBehaviour
    {
        /// <summary>
        /// How often the placer checks whether it may start while waiting.
        /// </summary>
        private const float PollSeconds = 0.5f;

        /// <summary>
        /// The pause after the area settles. Blocked is checked again when it ends.
        /// </summary>
        private const float SettleSeconds = 1f;

        /// <summary>
        /// Samples are spread over frames. 150 per round at 10 per frame takes 15 frames per round.
        /// </summary>
        private const int SamplesPerRound = 150;

        private const int SamplesPerFrame = 10;

        /// <summary>
        /// The rest after a search that found no loaded ground at all.
        /// </summary>
        private const float RetrySeconds = 30f;

        /// <summary>
        /// Upright and step limits handed to Placement.Check.
        /// </summary>
        private const float MinUpright = 0.9f;

        private const float MaxStep = 1f;

        private enum Phase
        {
            Waiting,
            Settling,
            Searching,
            Resting
        }

        private ZNetView view;
        private long activityId;
        private long clanId;
        private ClansPrefabs.TotemKind kind;
        private Phase phase = Phase.Waiting;
        private float pollTimer;
        private float phaseUntil;
        private int round, samples;
        private bool warned;
        private Heightmap.Biome biome;
        /// <summary>
        /// Caches zone readiness for one search. It is cleared at each start, so zones that load
        /// later are checked again.
        /// </summary>
        private readonly Dictionary<Vector2s, bool> readyZones = new Dictionary<Vector2s, bool>();
        private int bestCost;
        private Vector3 best;
        private Placement.Faults bestFaults;
        /// <summary>
        /// A static list shared as a buffer and refilled by every Blocked call.
        /// </summary>
        private static readonly List<ZDO> stamped = new List<ZDO>();

      private void Awake()
        {
            view = GetComponent<ZNetView>();
            if (view == null || view.GetZDO() == null)
            {
                return;
            }

            var zdo = view.GetZDO();
            activityId = zdo.GetLong(ClansPrefabs.ActivityKey, 0L);
            clanId = zdo.GetLong(ClansPrefabs.ClanKey, 0L);
            kind = Totems.KindOf(zdo);
        }

        private void Update()
        {
            // Only the owner places the totem. Losing ownership drops the placer back to Waiting,
            // so a search in progress restarts from the beginning.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                phase = Phase.Waiting;
                return;
            }

            switch (phase)
            {
                case Phase.Waiting:
                    pollTimer -= Time.deltaTime;
                    if (pollTimer > 0f)
                    {
                        return;
                    }

                    pollTimer = PollSeconds;
                    // Blocked may already have destroyed this object.
                    if (Blocked() || !Placement.AreaSettled(transform.position))
                    {
                        return;
                    }

                    phase = Phase.Settling;
                    phaseUntil = Time.time + SettleSeconds;
                    break;
                case Phase.Settling:
                    if (Time.time < phaseUntil)
                    {
                        return;
                    }

                    if (Blocked())
                    {
                        phase = Phase.Waiting;
                        return;
                    }

                    StartSearch();
                    break;
                case Phase.Searching:
                    Search();
                    break;
                default:
                    if (Time.time >= phaseUntil)
                    {
                        phase = Phase.Waiting;
                    }

                    break;
            }
        }

        /// <summary>
        /// True when there is nothing to place: the activity is unknown or over, or a totem of
        /// this kind already stands nearby. A blocked placer destroys itself.
        /// </summary>
        private bool Blocked()
        {
            if (ZNetScene.instance == null || !ActivityClient.Received)
            {
                return true;
            }

            var activity = ActivityClient.Get(activityId);
            bool blocked = activity == null || !activity.Active;
            if (!blocked)
            {
                Totems.FindStamped(activityId, transform.position, ClansPrefabs.PlacerReach + 10f, stamped);
                // Another placer does not count; a real totem of the same kind does.
                blocked = stamped.Exists(zdo => !Totems.IsPlacer(zdo) && Totems.KindOf(zdo) == kind);
            }

            if (blocked)
            {
                ZNetScene.instance.Destroy(gameObject);
            }
            return blocked;
        }

        /// <summary>
        /// Starts a search from the first round, with the biome stamped on the placer or the
        /// one under it.
        /// </summary>
        private void StartSearch()
        {
            phase = Phase.Searching;
            round = 0;
            samples = 0;
            bestCost = int.MaxValue;
            bestFaults = Placement.Faults.None;
            readyZones.Clear();
            // Zero means no biome was stamped on the placer.
            biome = (Heightmap.Biome)view.GetZDO().GetInt(ClansPrefabs.BiomeKey, 0);
            if (biome == Heightmap.Biome.None)
            {
                Vector3 position = transform.position;
                ZoneSystem.instance.GetGroundData(
                    ref position, out _, out biome, out Heightmap.BiomeArea _, out Heightmap _);
            }
        }

        /// <summary>
        /// Checks a few samples per frame within the current round's distance. An open spot is
        /// taken at once; otherwise the cheapest fault so far is kept. After the last round the
        /// search settles.
        /// </summary>
        private void Search()
        {
            float radius, height;
            ClansPrefabs.Footprint(kind, out radius, out height);
            for (int i = 0; i < SamplesPerFrame; i++)
            {
                if (samples >= SamplesPerRound)
                {
                    samples = 0;
                    round++;
                    if (round >= ClansPrefabs.PlacerRounds.Length)
                    {
                        Settle();
                        return;
                    }
                }

                samples++;
                float distance = ClansPrefabs.PlacerRadius * ClansPrefabs.PlacerRounds[round];
                // The first sample of the first round tries the marker's own spot.
                Vector2 offset = round == 0 && samples == 1
                    ? Vector2.zero
                    : UnityEngine.Random.insideUnitCircle * distance;
                Vector3 spot = transform.position + new Vector3(offset.x, 0f, offset.y);
                // Samples in unloaded zones are skipped without being counted as faults. If every
                // sample is skipped, bestCost stays at MaxValue.
                if (!ZoneReady(ZoneSystem.GetZone(spot)))
                {
                    continue;
                }

                // Check may move the spot through ref, and the adjusted spot is the one kept.
                var fault = Placement.Check(ref spot, radius, height, MinUpright, MaxStep, biome);
                if (fault == Placement.Faults.None)
                {
                    Place(spot);
                    return;
                }

                int cost = Placement.Cost(fault);
                // The comparison is strict, so the earlier spot wins a tie.
                if (cost < bestCost)
                {
                    bestCost = cost;
                    best = spot;
                    bestFaults = fault;
                }
            }
        }

        /// <summary>
        /// Ends a search without an open spot: with no loaded ground at all it rests and tries
        /// again, otherwise the totem stands on the best spot found.
        /// </summary>
        private void Settle()
        {
            // MaxValue here means no sample landed in a loaded zone.
            if (bestCost == int.MaxValue)
            {
                // The warning is logged once per placer, however many times the search rests.
                if (!warned)
                {
                    warned = true;
                    Logger.LogWarning(
                        $"No ground for the clan activity's {kind} totem near {transform.position} has loaded here; looking again shortly.");
                }

                phase = Phase.Resting;
                phaseUntil = Time.time + RetrySeconds;
                return;
            }

            Logger.LogWarning(
                $"No open ground for the clan activity's {kind} totem within {ClansPrefabs.PlacerReach:0} m of {transform.position}; "
                + $"it stands on the best spot found ({bestFaults}).");
            Place(best);
        }

        private bool ZoneReady(Vector2s zone)
        {
            if (readyZones.TryGetValue(zone, out bool ready))
            {
                return ready;
            }

            ready = Placement.ZoneSettled(zone);
            readyZones[zone] = ready;
            return ready;
        }

        private void Place(Vector3 spot)
        {
            var zdo = Totems.CreateObject(ClansPrefabs.TotemPrefab(kind),
                spot, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));

            Totems.Stamp(zdo, activityId, kind, clanId);
            zdo.Set(ClansPrefabs.SnappedKey, true);
            Logger.LogDebug(
                $"Placed the clan activity's {kind} totem at {spot}, {Utils.DistanceXZ(spot, transform.position):0} m from its marker.");
            // The marker is removed once the totem exists. Afterwards, Blocked on other placers
            // sees the new totem.
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}
