// Stand-in for Unity's particle systems: the modules, curves, gradients and bursts the code sets,
// kept on the system, and whether and how often it was played. Nothing is simulated.
namespace UnityEngine
{
    public class ParticleSystem : Component
    {
        // The settings, with Unity's defaults for a new system. The modules read and write them.
        internal float duration = 5f;
        internal bool loop = true;
        /// <summary>
        /// Only stored here: nothing in this stub starts a system when its object wakes, unlike
        /// Unity, where a system with playOnAwake set begins playing by itself, so a system here
        /// plays only after Play is called.
        /// </summary>
        internal bool playOnAwake = true;
        internal MinMaxCurve startLifetime = 5f;
        internal MinMaxCurve startSpeed = 5f;
        internal MinMaxCurve startSize = 1f;
        internal MinMaxGradient startColor = new MinMaxGradient(Color.white, Color.white);
        internal MinMaxCurve gravityModifier = 0f;
        internal ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
        internal MinMaxCurve rateOverTime = 10f;
        internal Burst[] bursts = new Burst[0];
        internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        internal float shapeAngle = 25f;
        internal float shapeRadius = 1f;
        internal bool colorOverLifetimeEnabled;
        internal MinMaxGradient lifetimeColor = new MinMaxGradient(Color.white, Color.white);
        internal bool sizeOverLifetimeEnabled;
        internal MinMaxCurve lifetimeSize = 1f;
        bool playing;
        float playStartTime;

        /// <summary>
        /// How many times Play reached this system, for a host to read.
        /// </summary>
        public int playCount { get; private set; }

        public MainModule main { get { return new MainModule { system = this }; } }
        public EmissionModule emission { get { return new EmissionModule { system = this }; } }
        public ShapeModule shape { get { return new ShapeModule { system = this }; } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule { system = this }; } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule { system = this }; } }

        /// <summary>
        /// A system that does not loop stops by itself once its duration and the longest particle
        /// lifetime have passed.
        /// </summary>
        public bool isPlaying
        {
            get
            {
                if (!playing || !gameObject.activeInHierarchy)
                {
                    return false;
                }
                // Unity keeps a system that does not loop playing until its last live particle
                // dies. This stub uses a fixed window of duration plus startLifetime.constantMax
                // instead. A lifetime made with the curve constructor has constantMax 0, so it
                // adds nothing: with duration 5 and a curve lifetime, a system played at time 10
                // counts as stopped from time 15.
                return loop || Time.time < playStartTime + duration + startLifetime.constantMax;
            }
        }

        public void Play()
        {
            Play(true);
        }

        /// <summary>
        /// Systems on inactive objects do not play, as in Unity. Playing a system that already
        /// plays goes on without a restart but is still counted.
        /// </summary>
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem system in Affected(withChildren))
            {
                if (!system.gameObject.activeInHierarchy)
                {
                    continue;
                }
                if (!system.isPlaying)
                {
                    system.playing = true;
                    system.playStartTime = Time.time;
                }
                system.playCount++;
            }
        }

        /// <summary>
        /// stopBehavior is ignored, and every Stop ends the system at once with nothing left over.
        /// That matches Unity only for StopEmittingAndClear, the one value this enum defines. In
        /// Unity a plain stop lets live particles finish.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem system in Affected(withChildren))
            {
                system.playing = false;
            }
        }

        ParticleSystem[] Affected(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new ParticleSystem[] { this };
        }

        public struct MainModule
        {
            internal ParticleSystem system;

            public float duration { get { return system.duration; } set { system.duration = value; } }
            public bool loop { get { return system.loop; } set { system.loop = value; } }
            public bool playOnAwake { get { return system.playOnAwake; } set { system.playOnAwake = value; } }
            public MinMaxCurve startLifetime { get { return system.startLifetime; } set { system.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return system.startSpeed; } set { system.startSpeed = value; } }
            public MinMaxCurve startSize { get { return system.startSize; } set { system.startSize = value; } }
            public MinMaxGradient startColor { get { return system.startColor; } set { system.startColor = value; } }
            public MinMaxCurve gravityModifier { get { return system.gravityModifier; } set { system.gravityModifier = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return system.simulationSpace; } set { system.simulationSpace = value; } }
        }

        public struct EmissionModule
        {
            internal ParticleSystem system;

            public MinMaxCurve rateOverTime { get { return system.rateOverTime; } set { system.rateOverTime = value; } }

            public void SetBursts(Burst[] bursts)
            {
                system.bursts = (Burst[])bursts.Clone();
            }
        }

        public struct ShapeModule
        {
            internal ParticleSystem system;

            public ParticleSystemShapeType shapeType { get { return system.shapeType; } set { system.shapeType = value; } }
            public float angle { get { return system.shapeAngle; } set { system.shapeAngle = value; } }
            public float radius { get { return system.shapeRadius; } set { system.shapeRadius = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem system;

            public bool enabled { get { return system.colorOverLifetimeEnabled; } set { system.colorOverLifetimeEnabled = value; } }
            public MinMaxGradient color { get { return system.lifetimeColor; } set { system.lifetimeColor = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem system;

            public bool enabled { get { return system.sizeOverLifetimeEnabled; } set { system.sizeOverLifetimeEnabled = value; } }
            public MinMaxCurve size { get { return system.lifetimeSize; } set { system.lifetimeSize = value; } }
        }

        /// <summary>
        /// A constant, a random value between two constants, or a curve scaled by a multiplier.
        /// </summary>
        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;
            public float curveMultiplier;
            public AnimationCurve curve;

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
                curveMultiplier = 0f;
                curve = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                constantMin = 0f;
                constantMax = 0f;
                curveMultiplier = multiplier;
                this.curve = curve;
            }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant, constant);
            }
        }

        /// <summary>
        /// A colour, a random colour between two, or a gradient.
        /// </summary>
        public struct MinMaxGradient
        {
            public Color colorMin;
            public Color colorMax;
            public Gradient gradient;

            public MinMaxGradient(Color min, Color max)
            {
                colorMin = min;
                colorMax = max;
                gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                colorMin = Color.white;
                colorMax = Color.white;
                this.gradient = gradient;
            }
        }

        public struct Burst
        {
            public float time;
            public short count;

            public Burst(float time, short count)
            {
                this.time = time;
                this.count = count;
            }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public float velocityScale;
        public float lengthScale = 2f;
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1
    }

    public enum ParticleSystemShapeType
    {
        Cone = 4
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = (GradientColorKey[])colorKeys.Clone();
            this.alphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    /// <summary>
    /// Only straight lines are made: from (time, value) start to end.
    /// </summary>
    public class AnimationCurve
    {
        public Vector2 start;
        public Vector2 end;

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve { start = new Vector2(timeStart, valueStart), end = new Vector2(timeEnd, valueEnd) };
        }
    }
}
