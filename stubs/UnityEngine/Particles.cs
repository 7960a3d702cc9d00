// Stand-in for UnityEngine's particle system (the Unity engine is not on these machines): only what Clans calls.
// Nothing is simulated or drawn: the modules are plain settings.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear
    }

    public enum ParticleSystemSimulationSpace
    {
        World
    }

    public enum ParticleSystemShapeType
    {
        Cone = 4
    }

    public enum ParticleSystemRenderMode
    {
        Billboard
    }

    public struct GradientColorKey
    {
        public GradientColorKey(Color col, float time)
        {
        }
    }

    public struct GradientAlphaKey
    {
        public GradientAlphaKey(float alpha, float time)
        {
        }
    }

    public class Gradient
    {
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
        }
    }

    public class AnimationCurve
    {
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve();
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            /// <summary>
            /// These constructors store nothing, unlike Unity's MinMaxCurve, which keeps the
            /// constant, range or curve it is given.
            /// </summary>
            public MinMaxCurve(float min, float max)
            {
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant, constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color min, Color max)
            {
            }

            public MinMaxGradient(Gradient gradient)
            {
            }
        }

        public struct MainModule
        {
            public bool loop { get; set; }
            public float duration { get; set; }
            public MinMaxCurve startLifetime { get; set; }
            public MinMaxCurve startSpeed { get; set; }
            public MinMaxCurve startSize { get; set; }
            public MinMaxCurve startRotation { get; set; }
            public MinMaxGradient startColor { get; set; }
            public MinMaxCurve gravityModifier { get; set; }
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
            public int maxParticles { get; set; }
        }

        public struct EmissionModule
        {
            public MinMaxCurve rateOverTime { get; set; }
        }

        public struct ShapeModule
        {
            public ParticleSystemShapeType shapeType { get; set; }
            public float angle { get; set; }
            public float radius { get; set; }
            public Vector3 rotation { get; set; }
        }

        public struct ColorOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxGradient color { get; set; }
        }

        public struct SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve size { get; set; }
        }

        public struct RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve z { get; set; }
        }

        /// <summary>
        /// Each module getter returns a new default struct, so settings written to a copy are lost
        /// and later reads show defaults; in Unity the module structs write through to the particle
        /// system.
        /// </summary>
        public MainModule main => default;
        public EmissionModule emission => default;
        public ShapeModule shape => default;
        public ColorOverLifetimeModule colorOverLifetime => default;
        public SizeOverLifetimeModule sizeOverLifetime => default;
        public RotationOverLifetimeModule rotationOverLifetime => default;
        public void Play()
        {
        }

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }
}
