// Stand-in for Unity's particle systems, renderers, lights and cameras: a plain stand-in that keeps
// the values the plug-in reads and writes, and draws nothing. Modules write through to their system;
// as in Unity, a size's X multiplier is its multiplier, and a constant curve's multiplier its constant.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere, Hemisphere, Cone, Box }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float curveMultiplier { get; set; }

            public MinMaxCurve(float constant) : this() { this.constant = constant; curveMultiplier = 1f; }

            public MinMaxCurve(float min, float max) : this()
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            // The multiplier of a constant curve is its constant.
            internal float Multiplier
            {
                get => mode == ParticleSystemCurveMode.Constant ? constant : curveMultiplier;
                set { if (mode == ParticleSystemCurveMode.Constant) constant = value; else curveMultiplier = value; }
            }
        }

        internal sealed class Data
        {
            public bool enabled, startSize3D, loop = true;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x = 0f, y = 0f, z = 0f, size = 1f, strength = 1f;
            public float frequency = 0.5f, radius = 1f;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        }

        internal readonly Data m_main = new Data(), m_emission = new Data { enabled = true, x = 10f };
        internal readonly Data m_force = new Data(), m_velocity = new Data(), m_sizeOverLifetime = new Data();
        internal readonly Data m_noise = new Data(), m_limit = new Data(), m_shape = new Data { enabled = true };
        internal readonly Data m_color = new Data(), m_rotation = new Data();
        internal MinMaxCurve m_startSize = 1f, m_startSpeed = 5f, m_startLifetime = 5f;
        internal float m_sizeY = 1f, m_sizeZ = 1f, m_simulationSpeed = 1f, m_duration = 5f;
        internal int m_maxParticles = 1000;

        public MainModule main => new MainModule { ps = this };
        public EmissionModule emission => new EmissionModule { d = m_emission };
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule { d = m_force };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { d = m_velocity };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { d = m_sizeOverLifetime };
        public NoiseModule noise => new NoiseModule { d = m_noise };
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule { d = m_limit };
        public ShapeModule shape => new ShapeModule { d = m_shape };
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { d = m_color };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { d = m_rotation };

        public struct MainModule
        {
            internal ParticleSystem ps;
            public bool startSize3D { get => ps.m_main.startSize3D; set => ps.m_main.startSize3D = value; }
            public MinMaxCurve startSize { get => ps.m_startSize; set => ps.m_startSize = value; }
            public float startSizeMultiplier { get => ps.m_startSize.Multiplier; set => ps.m_startSize.Multiplier = value; }
            public float startSizeXMultiplier { get => startSizeMultiplier; set => startSizeMultiplier = value; }
            public float startSizeYMultiplier { get => ps.m_sizeY; set => ps.m_sizeY = value; }
            public float startSizeZMultiplier { get => ps.m_sizeZ; set => ps.m_sizeZ = value; }
            public MinMaxCurve startSpeed { get => ps.m_startSpeed; set => ps.m_startSpeed = value; }
            public float startSpeedMultiplier { get => ps.m_startSpeed.Multiplier; set => ps.m_startSpeed.Multiplier = value; }
            public MinMaxCurve startLifetime { get => ps.m_startLifetime; set => ps.m_startLifetime = value; }
            public float startLifetimeMultiplier { get => ps.m_startLifetime.Multiplier; set => ps.m_startLifetime.Multiplier = value; }
            public float simulationSpeed { get => ps.m_simulationSpeed; set => ps.m_simulationSpeed = value; }
            public bool loop { get => ps.m_main.loop; set => ps.m_main.loop = value; }
            public float duration { get => ps.m_duration; set => ps.m_duration = value; }
            public int maxParticles { get => ps.m_maxParticles; set => ps.m_maxParticles = value; }
        }

        public struct EmissionModule
        {
            internal Data d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve rateOverTime { get => d.x; set => d.x = value; }
            public float rateOverTimeMultiplier { get => d.x.Multiplier; set => d.x.Multiplier = value; }
        }

        public struct ForceOverLifetimeModule
        {
            internal Data d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            internal Data d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemSimulationSpace space { get => d.space; set => d.space = value; }
            public MinMaxCurve x { get => d.x; set => d.x = value; }
            public MinMaxCurve y { get => d.y; set => d.y = value; }
            public MinMaxCurve z { get => d.z; set => d.z = value; }
        }

        public struct SizeOverLifetimeModule
        {
            internal Data d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve size { get => d.size; set => d.size = value; }
        }

        public struct NoiseModule
        {
            internal Data d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public MinMaxCurve strength { get => d.strength; set => d.strength = value; }
            public float frequency { get => d.frequency; set => d.frequency = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            internal Data d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
        }

        public struct ShapeModule
        {
            internal Data d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
            public ParticleSystemShapeType shapeType { get => d.shapeType; set => d.shapeType = value; }
            public float radius { get => d.radius; set => d.radius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            internal Data d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
        }

        public struct RotationOverLifetimeModule
        {
            internal Data d;
            public bool enabled { get => d.enabled; set => d.enabled = value; }
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class Light : Behaviour
    {
        public float intensity = 1f;
        public float range = 10f;
    }

    public sealed class Camera : Behaviour
    {
        public static Camera[] allCameras => FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).ToArray();
        public static int allCamerasCount => allCameras.Length;
        /// <summary>
        /// Any enabled camera can be returned here, whereas Unity's Camera.main returns only a
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => allCameras.FirstOrDefault();
    }
}
