using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Clans.Server
{
    /// <summary>
    /// Find land of a named biome.
    ///
    /// Candidates come from the world biome index, so a pick is a lookup rather than a
    /// search. A spot is best when it is flat, all one biome across its zone and clear of
    /// locations and player buildings; failing that, the closest candidate is used.
    ///
    /// Ground past <see cref="WorldExtent.PlayableRadius"/> is never offered.
    /// </summary>
    internal static class WorldPlacement
    {
        /// <summary>
        /// A neighbour four metres away more than three metres higher or lower makes the spot
        /// steep.
        /// </summary>
        private const float MaxSlope = 3f;
        private const float SlopeProbe = 4f;
        private const float MinAboveWater = 2f;
        /// <summary>
        /// Caps the probes per call even when the index returns thousands of cells; with fewer
        /// cells, each is probed once.
        /// </summary>
        private const int MaxCellsTried = 256;
        private const int VarietyAttempts = 4;

        /// <summary>
        /// Only pieces with a creator within this many metres count; the sector search around the
        /// zone is wider.
        /// </summary>
        private const float BuildingRange = 120f;

        /// <summary>Ashlands ground whose mask is above this is lava.</summary>
        private const float LavaMask = 0.6f;

        // What each shortcoming adds to a spot's cost.
        private const int MixedZoneCost = 1;
        private const int SteepCost = 1;
        private const int LocationCost = 1;
        /// <summary>Outweighs the other three together.</summary>
        private const int BuildingCost = 4;

        /// <summary>
        /// Land of any of these biomes, chosen at random.
        ///
        /// With a <paramref name="center"/>, only cells within <paramref name="minDistance"/> ..
        /// <paramref name="maxDistance"/> of it are considered.
        /// </summary>
        internal static bool TryFind(ICollection<Heightmap.Biome> biomes, out Vector3 point, out Heightmap.Biome biome,
            Vector3? center = null, float minDistance = 0, float maxDistance = 0)
        {
            point = Vector3.zero;
            biome = Heightmap.Biome.None;
            var world = WorldGenerator.instance;
            if (world == null || ZoneSystem.instance == null)
            {
                return false;
            }

            if (!WorldBiomeIndex.EnsureReady())
            {
                Logger.LogWarning("No spot for a clan activity: the world biome index is not available (" + WorldBiomeIndex.Describe() + ").");
                return false;
            }

            // Fills the shared scratch list, so calls must not overlap; the list is reused on
            // every call.
            WorldBiomeIndex.Collect(biomes, center, minDistance, maxDistance, cells);
            // The upper bound shown is never below the lower one, so a zero maxDistance prints as
            // the minimum.
            var ring = center.HasValue ? $" {minDistance:0}-{Mathf.Max(minDistance, maxDistance):0} m from {center.Value:F0}" : "";
            if (cells.Count == 0)
            {
                Logger.LogWarning($"No {Names(biomes)} in the world{ring} ({WorldBiomeIndex.Describe()}, {WorldExtent.Describe()}).");
                return false;
            }

            var best = int.MaxValue;
            var water = 0;
            var lava = 0;
            // With 40 cells all 40 are tried; with 1000, only the first 256 after the shuffle.
            var probed = Mathf.Min(cells.Count, MaxCellsTried);
            for (var i = 0; i < probed; i++)
            {
                // Partial shuffle, so the sample is random; a cheaper cell can still win
                // later, so the first dry hit is not taken outright.
                var j = Random.Range(i, cells.Count);
                var swap = cells[j];
                cells[j] = cells[i];
                cells[i] = swap;

                // Passing the current best lets Cost skip the building search for spots that could
                // not win anyway.
                var cost = Cost(world, cells[i].Biome, cells[i].At, best, out var spot, out var why);
                if (why == Unusable.Water)
                {
                    water++;
                }
                if (why == Unusable.Lava)
                {
                    lava++;
                }
                // Ties keep the earlier pick, so only a strictly cheaper spot replaces it.
                if (why != Unusable.None || cost >= best)
                {
                    continue;
                }

                best = cost;
                point = spot;
                biome = cells[i].Biome;

                // Nothing beats zero, so the search stops at the first perfect spot.
                if (cost == 0)
                {
                    break;
                }
            }

            // Still at the sentinel means every probed cell was ruled out, not merely costly.
            if (best == int.MaxValue)
            {
                Logger.LogWarning($"No dry land among {probed} of the {cells.Count} {Names(biomes)} cells{ring} ({water} under water, {lava} lava).");
                return false;
            }

            if (best == 0)
            {
                // Only a perfect pick is nudged, and the nudge must cost zero too.
                point = Varied(world, biome, point, center, minDistance, maxDistance);
            }
            else
            {
                Logger.LogDebug($"No {Names(biomes)} spot{ring} is flat, all one biome and clear of buildings and locations; using {point:F0}, which comes closest.");
            }

            return true;
        }

        /// <summary>
        /// Nudge a zero-cost pick to a random point within half a cell of it. A nudge is
        /// kept only if it stays inside the world and the ring and still costs nothing;
        /// if none of the attempts does, the original pick is used.
        /// </summary>
        private static Vector3 Varied(WorldGenerator world, Heightmap.Biome biome, Vector3 point, Vector3? center, float minDistance, float maxDistance)
        {
            var at = new Vector2(point.x, point.z);
            for (var attempt = 0; attempt < VarietyAttempts; attempt++)
            {
                // The nudge reaches at most half a cell, so the point stays near the chosen cell.
                var step = Random.insideUnitCircle * (WorldBiomeIndex.CellSize * 0.5f);
                var destination = at + step;
                // Same margin as Cost uses: one cell inside the playable radius.
                if (destination.magnitude > WorldExtent.PlayableRadius - WorldBiomeIndex.CellSize)
                {
                    continue;
                }

                if (center.HasValue)
                {
                    var distance = Vector2.Distance(destination, new Vector2(center.Value.x, center.Value.z));
                    // A cell in the ring can still send a nudge outside it, so the ring is checked
                    // again.
                    if (distance < minDistance || distance > maxDistance)
                    {
                        continue;
                    }
                }

                // A limit of one skips the building search once any other shortcoming is found;
                // then the cost is already non-zero.
                if (Cost(world, biome, destination, 1, out var alternative, out var _) == 0)
                {
                    return alternative;
                }
            }

            return point;
        }

        /// <summary>
        /// What a position costs: zero is flat, all one biome and clear of locations and
        /// player buildings. <see cref="int.MaxValue"/> means unusable, and <paramref name="why"/>
        /// says for the log what ruled it out.
        /// </summary>
        private static int Cost(WorldGenerator world, Heightmap.Biome biome, Vector2 at, int limit, out Vector3 point, out Unusable why)
        {
            point = Vector3.zero;
            why = Unusable.None;
            // Keeps a full cell of margin inside the playable radius.
            if (at.magnitude > WorldExtent.PlayableRadius - WorldBiomeIndex.CellSize)
            {
                why = Unusable.OutsideWorld;
                return int.MaxValue;
            }

            // The index cell's biome is checked again at the exact point, because a cell can
            // border other biomes.
            if (world.GetBiome(at.x, at.y) != biome)
            {
                why = Unusable.OtherBiome;
                return int.MaxValue;
            }

            var height = world.GetBiomeHeight(biome, at.x, at.y, out var mix);
            if (height < ZoneSystem.instance.m_waterLevel + MinAboveWater)
            {
                why = Unusable.Water;
                return int.MaxValue;
            }

            // Only Ashlands uses the mask's alpha channel as a lava test here.
            if (biome == Heightmap.Biome.AshLands && mix.a > LavaMask)
            {
                why = Unusable.Lava;
                return int.MaxValue;
            }

            point = new Vector3(at.x, height, at.y);
            var cost = 0;
            if (!ZoneAllOneBiome(world, point, biome))
            {
                cost += MixedZoneCost;
            }

            if (Steep(world, at, height))
            {
                cost += SteepCost;
            }

            if (NearLocation(point))
            {
                cost += LocationCost;
            }

            // The building search is skipped once the spot cannot beat the limit.
            if (cost < limit && NearPlayerBuilding(point))
            {
                cost += BuildingCost;
            }

            return cost;
        }

        private static bool ZoneAllOneBiome(WorldGenerator world, Vector3 point, Heightmap.Biome biome)
        {
            // Samples the four points 32 m from the zone centre diagonally; a biome between them
            // goes unseen.
            var zp = ZoneSystem.GetZonePos(ZoneSystem.GetZone(point));
            const float corner = 32f;
            return world.GetBiome(zp.x - corner, zp.z - corner) == biome
                && world.GetBiome(zp.x + corner, zp.z - corner) == biome
                && world.GetBiome(zp.x - corner, zp.z + corner) == biome
                && world.GetBiome(zp.x + corner, zp.z + corner) == biome;
        }

        private static bool Steep(WorldGenerator world, Vector2 at, float height)
        {
            var dx = new[] { SlopeProbe, -SlopeProbe, 0f, 0f };
            var dz = new[] { 0f, 0f, SlopeProbe, -SlopeProbe };
            for (var i = 0; i < 4; i++)
            {
                if (Mathf.Abs(world.GetHeight(at.x + dx[i], at.y + dz[i]) - height) > MaxSlope)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool NearLocation(Vector3 point)
        {
            // Any location instance in the same zone counts, however far from the point.
            return ZoneSystem.instance != null && ZoneSystem.instance.m_locationInstances.ContainsKey(ZoneSystem.GetZone(point));
        }

        /// <summary>
        /// Scratch list for the sector search; player-built pieces are the ones with a creator.
        /// </summary>
        private static readonly List<ZDO> nearby = new List<ZDO>();

        private static bool NearPlayerBuilding(Vector3 point)
        {
            if (ZDOMan.instance == null)
            {
                return false;
            }

            nearby.Clear();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), SimulationDistance.OriginalDistance, nearby);
            foreach (var zdo in nearby)
            {
                // Pieces without a creator are not player-built and are skipped.
                if (zdo.GetLong(ZDOVars.s_creator, 0L) == 0L)
                {
                    continue;
                }

                if (Vector3.Distance(zdo.GetPosition(), point) < BuildingRange)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Destroy an object by the two halves of its ZDOID.</summary>
        internal static void DestroyObject(long user, uint id)
        {
            // An all-zero id names no object.
            if (ZDOMan.instance == null || (user == 0 && id == 0))
            {
                return;
            }

            var zdo = ZDOMan.instance.GetZDO(new ZDOID(user, id));
            if (zdo == null)
            {
                return;
            }

            // Ownership is taken first so this session may destroy the ZDO.
            zdo.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(zdo);
        }

        private static readonly List<WorldBiomeIndex.Cell> cells = new List<WorldBiomeIndex.Cell>();

        private static string Names(ICollection<Heightmap.Biome> biomes)
        {
            // An empty or null set is logged as "land".
            return biomes == null || biomes.Count == 0 ? "land" : string.Join("/", biomes.Select(b => b.ToString()));
        }

        private enum Unusable
        {
            None,
            OutsideWorld,
            OtherBiome,
            Water,
            Lava
        }
    }
}
