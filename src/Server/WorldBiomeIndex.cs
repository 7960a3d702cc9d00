using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace Clans.Server
{
    /// <summary>
    ///     The world's biomes sampled onto a grid, for seeking a place someone can actually reach.
    ///
    ///     Knowing where the land is, and what kind it is, lets a clan activity pick a destination
    ///     of the biome it needs rather than drawing a bearing and a distance blindly.
    ///
    ///     The grid is built over the whole world, at a cell size that grows with the world's stretch
    ///     and is coarsened further when the cell count would exceed a cap. Sampling is spread over
    ///     several server frames, and the index is rebuilt when the world's seed, radius or stretch
    ///     changes.
    /// </summary>
    static class WorldBiomeIndex
    {
        /// <summary>
        ///     The grid's cell size on a world with the vanilla stretch.
        /// </summary>
        const float DefaultCellSize = 128f;

        /// <summary>
        ///     The most cells the world may need before the grid grows coarser to stay under it.
        /// </summary>
        const int MaxCells = 400_000;

        /// <summary>
        ///     How long sampling may run in one frame before yielding back to the game's own loop.
        /// </summary>
        const double FrameBudgetMs = 2d;

        /// <summary>
        ///     How often, in seconds, the index checks whether the world has changed under it.
        /// </summary>
        const float StaleCheckSeconds = 10f;

        /// <summary>
        /// the finished grid that Collect reads; a build fills the second table and is only copied
        /// across once complete, so a reader never sees a half built grid
        /// </summary>
        static readonly Dictionary<Heightmap.Biome, Vector2[]> cells = new Dictionary<Heightmap.Biome, Vector2[]>();
        static readonly Dictionary<Heightmap.Biome, List<Vector2>> building = new Dictionary<Heightmap.Biome, List<Vector2>>();

        static State state = State.NotBuilt;
        static float cellSize = DefaultCellSize;
        static float staleTimer;

        /// <summary>
        ///     The seed of the world this index was sampled from, so that a world change is noticed.
        /// </summary>
        static int seed;

        /// <summary>
        /// the world's radius and stretch when the build began, compared by Stale
        /// </summary>
        static float stampTotal;
        static float stampStretch;

        //---- building ----
        static float buildRadius;
        /// <summary>
        /// steps is the number of cells along each side of the square grid, and row is the next row
        /// to sample, carried between frames
        /// </summary>
        static int steps;
        static int row;
        /// <summary>
        /// counts every cell inside the disc that was sampled, including those with no biome
        /// </summary>
        static int sampled;

        static double buildMs;
        static int buildFrames;
        
        /// <summary>
        ///     The grid's spacing, in metres.
        /// </summary>
        internal static float CellSize => cellSize;

        enum State
        {
            NotBuilt,
            Building,
            Ready,
            Failed,
        }

        /// <summary>
        ///     Called once per server frame: it samples the world across as many frames as the frame
        ///     budget requires and notices when the world has changed underneath it.
        /// </summary>
        internal static void Tick(float dt)
        {
            // while building the stale check does not run; Step itself abandons the build if the
            // seed changes
            if (state == State.Building)
            {
                Step(FrameBudgetMs);
                return;
            }

            // the world is checked only every few seconds; after Reset the timer is 0, so the
            // first tick checks at once
            staleTimer -= dt;

            if (staleTimer > 0)
            {
                return;
            }

            staleTimer = StaleCheckSeconds;

            if (Stale())
            {
                Begin();
            }
        }

        /// <summary>
        ///     Runs the build to completion, because an activity that arrives while the world is still
        ///     being sampled has to be answered once that is over.
        /// </summary>
        internal static bool EnsureReady()
        {
            if (state != State.Building && Stale())
            {
                Begin();
            }

            if (state == State.Building)
            {
                // an unlimited budget never yields, so the build ends here as Ready, Failed or
                // NotBuilt
                Step(double.MaxValue);
            }

            return state == State.Ready;
        }

        internal static void Reset()
        {
            // a seed of 0 and NotBuilt make the next stale check begin a fresh build
            WorldExtent.Reset();

            cells.Clear();
            building.Clear();

            state = State.NotBuilt;
            staleTimer = 0;
            seed = 0;
        }

        /// <summary>
        ///     Collects every cell of the given biomes that falls inside the playable disc and, when a
        ///     centre and distance band are given, also within that band of the centre.
        /// </summary>
        internal static void Collect(ICollection<Heightmap.Biome> biomes, Vector3? center, float minDistance, float maxDistance, List<Cell> into)
        {
            into.Clear();

            if (state != State.Ready)
            {
                return;
            }

            //the outermost ring of cells is left out, so a chosen cell keeps a whole cell between
            //itself and the border line
            float inner = WorldExtent.PlayableRadius - cellSize;
            float innerSqr = inner * inner;

            float minSqr = minDistance * minDistance;
            float maxSqr = maxDistance * maxDistance;

            foreach (var entry in cells)
            {
                // a null or empty set means every biome
                if (biomes != null && biomes.Count > 0 && !biomes.Contains(entry.Key))
                {
                    continue;
                }

                foreach (var at in entry.Value)
                {
                    if (at.sqrMagnitude > innerSqr)
                    {
                        continue;
                    }

                    if (center != null)
                    {
                        float dx = at.x - center.Value.x;
                        // the Vector2's y holds the world's z
                        float dz = at.y - center.Value.z;
                        float distSqr = dx * dx + dz * dz;

                        // both ends of the band are inclusive
                        if (distSqr < minSqr || distSqr > maxSqr)
                        {
                            continue;
                        }
                    }

                    into.Add(new Cell { Biome = entry.Key, At = at });
                }
            }
        }

        internal static int CountCells(Heightmap.Biome biome)
        {
            // 0 until a build finishes, or when the biome was never sampled
            return cells.TryGetValue(biome, out var list) ? list.Length : 0;
        }

        internal static string Describe()
        {
            if (state != State.Ready)
            {
                return $"index {state}";
            }

            return $"{sampled} cells on a {cellSize:0} m grid ({string.Join(", ", cells.Select(c => $"{c.Key} {c.Value.Length}"))})";
        }

        #region Building

        /// <summary>
        ///     The world changed since the index was sampled: a new seed, a changed radius or a changed
        ///     stretch.
        /// </summary>
        static bool Stale()
        {
            var generator = WorldGenerator.instance;

            if (generator == null || ZoneSystem.instance == null)
            {
                // with no generator or zone system nothing counts as stale, so no build starts
                return false;
            }

            WorldExtent.Refresh();

            if (state == State.NotBuilt)
            {
                // a failed build is retried only when the seed, radius or stretch changes
                return true;
            }

            return seed != generator.GetSeed() ||
                   !Mathf.Approximately(stampTotal, WorldExtent.TotalRadius) ||
                   !Mathf.Approximately(stampStretch, WorldExtent.Stretch);
        }

        static void Begin()
        {
            var generator = WorldGenerator.instance;

            if (generator == null)
            {
                state = State.NotBuilt;
                return;
            }

            seed = generator.GetSeed();
            stampTotal = WorldExtent.TotalRadius;
            stampStretch = WorldExtent.Stretch;

            //over the whole world, not only its playable disc
            buildRadius = WorldExtent.TotalRadius;

            //the cell size grows with the world's stretch, and is coarsened further whenever the
            //world would otherwise need more than MaxCells cells
            float bySpacing = DefaultCellSize * Mathf.Clamp(WorldExtent.Stretch, 0.5f, 8f);
            // the cell size at which the disc's area holds MaxCells cells; at a radius of 10000
            // this is about 28 m, so the 128 m spacing wins
            float byCells = Mathf.Sqrt(Mathf.PI * buildRadius * buildRadius / MaxCells);

            cellSize = Mathf.Max(bySpacing, byCells);
            // at a radius of 10000 and 128 m cells this is 157 cells per side
            steps = Mathf.CeilToInt(buildRadius * 2f / cellSize);

            row = 0;
            sampled = 0;

            buildMs = 0;
            buildFrames = 0;

            building.Clear();
            state = State.Building;
        }

        /// <summary>
        ///     Samples until the build finishes or the next yield is due, whichever comes first.
        /// </summary>
        static void Step(double budgetMs)
        {
            var generator = WorldGenerator.instance;

            // a seed change mid build discards the partial samples, so the next stale check starts
            // over
            if (generator == null || generator.GetSeed() != seed)
            {
                building.Clear();
                state = State.NotBuilt;
                return;
            }

            var stopWatch = Stopwatch.StartNew();

            float radiusSqr = buildRadius * buildRadius;

            try
            {
                while (row < steps)
                {
                    // samples sit at cell centres, half a cell in from the grid's edge
                    float z = -buildRadius + (row + 0.5f) * cellSize;
                    
                    for (int col = 0; col < steps; col++)
                    {
                        float x = -buildRadius + (col + 0.5f) * cellSize;

                        // the square's corners outside the disc are skipped and not counted
                        if (x * x + z * z > radiusSqr)
                        {
                            continue;
                        }

                        var biome = generator.GetBiome(x, z, 0.02f, false);

                        sampled++;

                        // cells with no biome count as sampled but are not stored
                        if (biome == Heightmap.Biome.None)
                        {
                            continue;
                        }

                        if (!building.TryGetValue(biome, out var into))
                        {
                            into = new List<Vector2>();
                            building[biome] = into;
                        }

                        into.Add(new Vector2(x, z));
                    }

                    row++;

                    //the clock is checked only between rows, so a row is never left half sampled
                    if (row < steps && stopWatch.Elapsed.TotalMilliseconds >= budgetMs)
                    {
                        // the row reached is kept, so the next tick carries on from it
                        buildMs += stopWatch.Elapsed.TotalMilliseconds;
                        buildFrames++;
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError($"Could not sample the world's biomes for clan activities: {ex}");
                
                // the partial samples are discarded and the grid already built is left as it was
                building.Clear();
                state = State.Failed;
                return;
            }

            buildMs += stopWatch.Elapsed.TotalMilliseconds;
            buildFrames++;

            // the finished grid replaces the old one only after every row is sampled
            cells.Clear();

            foreach (var entry in building)
            {
                cells[entry.Key] = entry.Value.ToArray();
            }

            building.Clear();
            state = State.Ready;

            Logger.LogInfo($"World biome index for clan activities built in {buildMs:0} ms over {buildFrames} frames: {Describe()}.");
        }

        #endregion
        
        /// <summary>
        ///     A sampled cell of the world: a biome somewhere inside the world.
        /// </summary>
        internal struct Cell
        {
            internal Heightmap.Biome Biome;

            /// <summary>
            ///     The cell's centre on the XZ plane.
            /// </summary>
            internal Vector2 At;
        }
    }
}
