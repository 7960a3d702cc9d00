using System;
using UnityEngine;
using Jotunn.Managers;

namespace Clans.Gameplay;

/// A dark smoke column marking the World Boss spawn points, drawn with a smoke material borrowed from the game's own
/// effects and emitted upward from a ring.
internal static class PortalMist
{
    /// Prefabs to borrow the smoke material from, in order of preference.
    private static readonly string[] SmokeSources =
    {
        "vfx_odin_despawn", "vfx_spawn", "vfx_corpse_destruction_small",
    };

    private static Material smoke;
    /// <summary>
    /// Separate from smoke being null, so a failed search is not repeated on every Create.
    /// </summary>
    private static bool looked;

    /// The mist object for a spawn marker, or null where no smoke material was found.
    internal static GameObject Create(Vector3 at)
    {
        Material material = Smoke();
        if (material == null) return null;

        GameObject container = new("Clans_PortalMist");
        container.transform.position = at;

        ParticleSystem ps = container.AddComponent<ParticleSystem>();
        // Stopped and cleared before configuring, because Unity starts a newly added system
        // playing and some settings can't change while it plays.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        ParticleSystem.MainModule main = ps.main;
        main.loop = true;
        main.duration = 5f;
        // Slow, long-lived puffs that rise gently.
        main.startLifetime = new ParticleSystem.MinMaxCurve(3.5f, 5.5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 0.9f);
        main.startSize = new ParticleSystem.MinMaxCurve(2.5f, 4.5f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.05f, 0.03f, 0.07f, 0.7f),
            new Color(0.13f, 0.07f, 0.17f, 0.55f));
        // Slight negative gravity makes the puffs drift upward after their start speed.
        main.gravityModifier = -0.015f;
        // World space keeps emitted puffs in place if the container moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.maxParticles = 120;

        ParticleSystem.EmissionModule emission = ps.emission;
        emission.rateOverTime = 16f;

        ParticleSystem.ShapeModule shape = ps.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 14f;
        shape.radius = 1.3f;
        // Turned -90° about X so the cone opens upward rather than along its default axis.
        shape.rotation = new Vector3(-90f, 0f, 0f);

        ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
        col.enabled = true;
        Gradient gradient = new();
        gradient.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
        col.color = new ParticleSystem.MinMaxGradient(gradient);

        ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
        size.enabled = true;
        // Each puff grows from 0.7 to 1.5 times its start size over its life.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.7f, 1f, 1.5f));

        // `startRotation` is the initial spin only; this turns each puff slowly over its life.
        ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
        rot.enabled = true;
        rot.z = new ParticleSystem.MinMaxCurve(-0.4f, 0.4f);

        ParticleSystemRenderer renderer = container.GetComponent<ParticleSystemRenderer>();
        renderer.sharedMaterial = material;
        renderer.renderMode = ParticleSystemRenderMode.Billboard;

        ps.Play();
        return container;
    }

    /// Looked up once: from the first source prefab that has a particle material, a smoke-named renderer's material,
    /// else its first particle material.
    private static Material Smoke()
    {
        if (looked) return smoke;
        looked = true;
        foreach (string name in SmokeSources)
        {
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
            if (prefab == null) continue;
            Material fallback = null;
            foreach (ParticleSystemRenderer r in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                if (r.sharedMaterial == null) continue;
                // A renderer named for smoke is taken at once; otherwise the first material found
                // in that prefab is used before any later source.
                if (r.name.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0) return smoke = r.sharedMaterial;
                fallback = fallback ?? r.sharedMaterial;
            }
            if (fallback != null) return smoke = fallback;
        }
        Logger.LogWarning("No smoke material found for the World Boss spawn mist; the spawn points are not marked.");
        return null;
    }
}
