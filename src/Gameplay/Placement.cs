using System.Collections.Generic;
using UnityEngine;

namespace Clans.Gameplay;

/// Where Clans pieces will stand. These prefabs are plain, so none of the vanilla placement checks know about them.
///
/// Two questions get asked: can one go here (`Check`), and is the area loaded enough to place it now (`AreaSettled`).
internal static class Placement
{
    /// How far above the ground a floor overhead may sit before the spot counts as covered, and how far above the
    /// waterline the ground must be.
    private const float MaxAboveGround = 0.5f;
    /// <summary>
    /// Ground must be at least this far above the water level; lower counts as Water.
    /// </summary>
    private const float MinAboveWater = 0.5f;

    /// The box's bottom is lifted off the ground so the ground itself doesn't block.
    private const float BoxLift = 0.3f;

    /// How far below the minimum upright a slope still counts as rough rather than steep.
    private const float RoughUpright = 0.15f;
    /// How many times the allowed step a footprint may reach and still count as rough rather than steep.
    private const float RoughStepFactor = 2f;

    /// Everything wrong with a spot, combined.
    [System.Flags]
    internal enum Faults
    {
        None = 0,
        /// Terrain, heightmap, or ground data isn't there yet.
        NotLoaded = 1 << 0,
        WrongBiome = 1 << 1,
        Rough = 1 << 2,
        Steep = 1 << 3,
        Water = 1 << 4,
        Lava = 1 << 5,
        Blocked = 1 << 6,
        /// Something stands overhead.
        Covered = 1 << 7,
        /// Inside a player base area.
        PlayerBase = 1 << 8,
        /// Inside a ward.
        Ward = 1 << 9,
    }

    /// The four edge points of the footprint, as directions.
    private static readonly Vector2[] Edge =
    {
        new(1, 0), new(-1, 0), new(0, 1), new(0, -1),
    };

    /// Fixes the spot to the ground and checks it.
    ///   `minUpright` — lowest normal.y the footprint may stand on.
    ///   `maxStep`    — highest height difference across the footprint, in metres.
    ///   `biome`      — the biome required, or None for any.
    internal static bool Clear(ref Vector3 spot, float radius, float height, float minUpright, float maxStep, Heightmap.Biome biome = Heightmap.Biome.None)
        => Check(ref spot, radius, height, minUpright, maxStep, biome) == Faults.None;

    /// As `Clear`, with what is wrong rather than just whether anything is.
    internal static Faults Check(ref Vector3 spot, float radius, float height, float minUpright, float maxStep, Heightmap.Biome biome = Heightmap.Biome.None)
    {
        if (ZoneSystem.instance == null) return Faults.NotLoaded;
        // GetGroundData moves spot.y onto the ground, which callers receive through the ref.
        ZoneSystem.instance.GetGroundData(ref spot, out Vector3 normal, out Heightmap.Biome foundBiome, out _, out Heightmap heightmap);
        // No heightmap means the terrain isn't there yet; nothing else is checked.
        if (heightmap == null) return Faults.NotLoaded;

        Faults faults = Faults.None;
        if (biome != Heightmap.Biome.None && foundBiome != biome) faults |= Faults.WrongBiome;

        float ground = spot.y;
        if (ground < ZoneSystem.instance.m_waterLevel + MinAboveWater) faults |= Faults.Water;
        if (foundBiome == Heightmap.Biome.AshLands && heightmap.IsLava(spot, 0.6f)) faults |= Faults.Lava;
        // Slightly short of upright is rough, further off is steep.
        if (normal.y < minUpright) faults |= normal.y >= minUpright - RoughUpright ? Faults.Rough : Faults.Steep;

        float worst = 0;
        foreach (Vector2 dir in Edge)
        {
            Vector3 point = new(spot.x + dir.x * radius, ground, spot.z + dir.y * radius);
            // Any unreadable edge point makes the whole result NotLoaded, dropping faults already
            // found.
            if (!ZoneSystem.instance.GetGroundHeight(point, out float there)) return Faults.NotLoaded;
            worst = Mathf.Max(worst, Mathf.Abs(there - ground));
        }
        // Example: with maxStep 1, a worst step of 1.5 is Rough and 2.5 is Steep.
        if (worst > maxStep) faults |= worst <= maxStep * RoughStepFactor ? Faults.Rough : Faults.Steep;

        // A floor found from high above that sits over the ground means something covers the spot.
        if (ZoneSystem.instance.FindFloor(new(spot.x, ground + 100f, spot.z), out float floor) && floor - ground > MaxAboveGround) faults |= Faults.Covered;

        // The box starts BoxLift above the ground, so the terrain at the footprint doesn't count
        // as a block.
        Vector3 center = new(spot.x, ground + BoxLift + height * 0.5f, spot.z);
        if (Physics.CheckBox(center, new(radius, height * 0.5f, radius), Quaternion.identity, ZoneSystem.instance.m_blockRayMask)) faults |= Faults.Blocked;

        if (EffectArea.IsPointInsideArea(spot, EffectArea.Type.PlayerBase, radius) != null) faults |= Faults.PlayerBase;

        foreach (PrivateArea area in PrivateArea.m_allAreas)
        {
            // One ward is enough, so the search stops at the first.
            if (area != null && area.IsInside(spot, radius)) { faults |= Faults.Ward; break; }
        }
        return faults;
    }

    /// A score for the faults, higher for worse ones, or `int.MaxValue` where the ground can't be read.
    internal static int Cost(Faults faults)
    {
        // NotLoaded outranks every other fault, so unreadable spots always sort last.
        if ((faults & Faults.NotLoaded) != 0) return int.MaxValue;
        int cost = 0;
        // Costs add up. Example: Rough plus Blocked gives 5, and Water alone, at 8, still ranks
        // worse.
        if ((faults & Faults.Rough) != 0) cost++;
        if ((faults & Faults.WrongBiome) != 0) cost += 2;
        if ((faults & Faults.Steep) != 0) cost += 3;
        if ((faults & Faults.Blocked) != 0) cost += 4;
        if ((faults & Faults.Covered) != 0) cost += 4;
        if ((faults & Faults.PlayerBase) != 0) cost += 6;
        if ((faults & Faults.Water) != 0) cost += 8;
        if ((faults & Faults.Lava) != 0) cost += 9;
        if ((faults & Faults.Ward) != 0) cost += 10;
        return cost;
    }

    private static readonly List<ZDO> zoneObjects = new();

    /// Whether the area around `point` is loaded and instantiated: on a dedicated server the game's own area-ready
    /// test, otherwise every zone of the 3x3 around it that lies in the near simulation area.
    internal static bool AreaSettled(Vector3 point)
    {
        if (ZNet.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null || ZDOMan.instance is null) return false;
        if (ZNet.instance.IsDedicated())
        {
            return ZNetScene.instance.IsAreaReady(point);
        }
        Vector2s zone = ZoneSystem.GetZone(point);
        // The centre zone must itself lie in the near area; neighbours outside it are skipped
        // instead of failing.
        if (!InNearArea(zone)) return false;
        for (int dy = -1; dy <= 1; dy++)
        {
            for (int dx = -1; dx <= 1; dx++)
            {
                Vector2s other = new(zone.x + dx, zone.y + dy);
                if (InNearArea(other) && !Instantiated(other)) return false;
            }
        }
        return true;
    }

    /// Whether one zone is loaded and instantiated; off the server it must also lie in the near simulation area.
    internal static bool ZoneSettled(Vector2s zone)
    {
        if (ZNet.instance == null || ZNetScene.instance == null || ZoneSystem.instance == null || ZDOMan.instance is null) return false;
        return (ZNet.instance.IsDedicated() || InNearArea(zone)) && Instantiated(zone);
    }

    private static bool InNearArea(Vector2s zone)
    {
        Vector2s reference = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        SimulationDistance sim = ZNet.instance.GetSyncedSimulationDistance();
        int dist = sim.NearSimulationDistance;
        int step = Mathf.Max(Mathf.Abs(zone.x - reference.x), Mathf.Abs(zone.y - reference.y));
        // The reference zone always counts, whatever the simulation distance.
        if (step == 0) return true;
        // Chebyshev distance in zones; non-classic simulation adds the zone system's radius test.
        return step <= dist && (sim.IsClassic || ZoneSystem.instance.ZonesWithinRadius(reference, zone, dist, false));
    }

    private static bool Instantiated(Vector2s zone)
    {
        // Loaded, with every valid object in it instantiated.
        if (!ZoneSystem.instance.IsZoneLoaded(zone)) return false;
        zoneObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(0, 0), zoneObjects);
        bool ready = true;
        foreach (ZDO z in zoneObjects)
        {
            // Objects with invalid prefabs are ignored; one valid object without an instance is
            // enough to fail.
            if (!ZNetScene.instance.IsPrefabZDOValid(z) || ZNetScene.instance.HaveInstance(z))
                continue;
            ready = false;
            break;
        }
        // Cleared again so the shared list holds no ZDO references between calls.
        zoneObjects.Clear();
        return ready;
    }

}
