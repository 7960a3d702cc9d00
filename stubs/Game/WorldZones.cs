// Stand-in for the game's zones, terrain and world generator (the game is not on these machines): only what
// Clans calls. The world is a plain function of its seed: ring-shaped biomes around the centre, smooth hills,
// ocean below the water level and past the edge. Every zone counts as loaded (there is no terrain to stream).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Zones are 64-unit squares centred on multiples of 64, and each point's height, biome and lava
/// are worked out on demand by a WorldGenerator made from the seed.
/// </summary>
public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(int x, int y)
    {
        this.x = (short)x;
        this.y = (short)y;
    }

    public bool Equals(Vector2s other) => x == other.x && y == other.y;
    public override bool Equals(object obj) => obj is Vector2s other && Equals(other);
    public override int GetHashCode() => x * 73856093 ^ y;
}

// How many zones around a player are simulated (near) and kept for distant objects (far).
public struct SimulationDistance
{
    public static readonly SimulationDistance OriginalDistance = new SimulationDistance(2, 2);

    public int NearSimulationDistance;
    public int FarSimulationDistance;

    public SimulationDistance(int near, int far)
    {
        NearSimulationDistance = near;
        FarSimulationDistance = far;
    }

    public bool IsClassic => NearSimulationDistance == OriginalDistance.NearSimulationDistance
        && FarSimulationDistance == OriginalDistance.FarSimulationDistance;
}

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512,
    }

    public enum BiomeArea
    {
        Median = 2,
    }

    public bool IsLava(Vector3 point, float lavaValue = 0.6f) => WorldGenerator.instance != null
        && WorldGenerator.instance.GetBiome(point.x, point.z) == Biome.AshLands && WorldGenerator.instance.LavaAt(point.x, point.z) > lavaValue;
}

public class ZoneSystem : MonoBehaviour
{
    public struct LocationInstance
    {
    }

    public const float c_ZoneSize = 64f;

    public static ZoneSystem instance;

    public float m_waterLevel = 30f;
    public int m_blockRayMask;
    public readonly Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();
    private readonly Heightmap m_terrain = new Heightmap();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));

    public static Vector3 GetZonePos(Vector2s zone) => new Vector3(zone.x * c_ZoneSize, 0f, zone.y * c_ZoneSize);

    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));

    public bool IsZoneLoaded(Vector2s zone) => WorldGenerator.instance != null;

    public bool ZonesWithinRadius(Vector2s a, Vector2s b, int radius, bool includeEdge)
    {
        float dx = a.x - b.x;
        float dy = a.y - b.y;
        float r = includeEdge ? radius + 0.5f : radius;
        return dx * dx + dy * dy <= r * r;
    }

    public bool GetGroundHeight(Vector3 point, out float height)
    {
        height = 0f;
        if (WorldGenerator.instance == null)
        {
            return false;
        }
        height = WorldGenerator.instance.GetHeight(point.x, point.z);
        return true;
    }

    // There are no buildings here, so the floor is the ground.
    public bool FindFloor(Vector3 point, out float height) => GetGroundHeight(point, out height) && height <= point.y;

    public void GetGroundData(ref Vector3 p, out Vector3 normal, out Heightmap.Biome biome, out Heightmap.BiomeArea biomeArea, out Heightmap hmap)
    {
        WorldGenerator w = WorldGenerator.instance;
        // The area is always Median here, whereas the game also tells the edge of a biome apart.
        biomeArea = Heightmap.BiomeArea.Median;
        if (w == null)
        {
            normal = Vector3.up;
            biome = Heightmap.Biome.None;
            hmap = null;
            return;
        }
        p.y = w.GetHeight(p.x, p.z);
        normal = new Vector3(w.GetHeight(p.x - 1f, p.z) - w.GetHeight(p.x + 1f, p.z), 2f,
            w.GetHeight(p.x, p.z - 1f) - w.GetHeight(p.x, p.z + 1f)).normalized;
        biome = w.GetBiome(p.x, p.z);
        hmap = m_terrain;
    }

    /// <summary>
    /// Nothing ever adds a key here, so every global key reads as unset, unlike the game, where
    /// keys such as boss kills get set as the world progresses.
    /// </summary>
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name.ToLowerInvariant());
}

public class WorldGenerator
{
    public const float WorldRadius = 10000f;

    public static WorldGenerator instance;

    private readonly int m_seed;
    private readonly float m_ox;
    private readonly float m_oz;
    private readonly float m_turn;

    internal WorldGenerator(int seed)
    {
        m_seed = seed;
        var random = new System.Random(seed);
        m_ox = (float)random.NextDouble() * 1000f;
        m_oz = (float)random.NextDouble() * 1000f;
        m_turn = (float)random.NextDouble() * Mathf.PI * 2f;
        instance = this;
    }

    internal void StandInShutdown()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public int GetSeed() => m_seed;

    public float GetHeight(float x, float z)
    {
        float d = Mathf.Sqrt(x * x + z * z);
        float hills = 44f + 22f * Mathf.Sin((x + m_ox) * 0.0031f) * Mathf.Cos((z + m_oz) * 0.0027f)
            + 7f * Mathf.Sin((x - m_oz) * 0.013f) * Mathf.Sin((z + m_ox) * 0.011f);
        // The land sinks into the sea past the world's edge.
        return d > WorldRadius - 400f ? hills - (d - WorldRadius + 400f) * 0.2f : hills;
    }

    public Heightmap.Biome GetBiome(float x, float z) => GetBiome(x, z, 0.02f, false);

    // Rings out from the centre, each ring split by angle into two biomes; ocean where the land is under water.
    public Heightmap.Biome GetBiome(float x, float z, float oceanLevel, bool waterAlwaysOcean)
    {
        float d = Mathf.Sqrt(x * x + z * z);
        if (d > WorldRadius || GetHeight(x, z) < 30f)
        {
            return Heightmap.Biome.Ocean;
        }
        bool even = Mathf.FloorToInt((Mathf.Atan2(z, x) + Mathf.PI + m_turn) / (Mathf.PI / 4f)) % 2 == 0;
        if (d < 1800f) return Heightmap.Biome.Meadows;
        if (d < 4000f) return even ? Heightmap.Biome.BlackForest : Heightmap.Biome.Swamp;
        if (d < 6000f) return even ? Heightmap.Biome.Plains : Heightmap.Biome.Mountain;
        if (d < 8000f) return even ? Heightmap.Biome.Mistlands : Heightmap.Biome.BlackForest;
        return z > 0f ? Heightmap.Biome.DeepNorth : Heightmap.Biome.AshLands;
    }

    // The mask's alpha marks lava in the Ashlands.
    public float GetBiomeHeight(Heightmap.Biome biome, float x, float z, out Color mask)
    {
        mask = new Color(0f, 0f, 0f, biome == Heightmap.Biome.AshLands ? LavaAt(x, z) : 0f);
        return GetHeight(x, z);
    }

    internal float LavaAt(float x, float z) => Mathf.Clamp01(Mathf.Sin(x * 0.02f) * Mathf.Sin(z * 0.02f));
}
