// Stand-in for UnityEngine.ParticleSystem: module values kept; Emit adds particles that age with Time.time
// (read back through GetParticles/particleCount); nothing is simulated or drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World, Custom }

    public partial class ParticleSystem : Component
    {
        static readonly System.Random rng = new System.Random();
        readonly List<Particle> live = new List<Particle>();
        [SerializeField] MinMaxGradient startColor = new MinMaxGradient(Color.white, Color.white);
        [SerializeField] MinMaxCurve startDelay, startLifetime = 5f;
        [SerializeField] int maxParticles = 1000;
        [SerializeField] ParticleSystemSimulationSpace simulationSpace;
        [SerializeField] bool emitting = true;
        bool playing = true;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public bool isPlaying => playing;
        public void Play() { playing = true; }
        public void Stop() { playing = false; }
        public void Clear() { live.Clear(); }
        public int particleCount { get { Age(); return live.Count; } }

        /// <summary>
        /// Each particle gets startLifetime.constant and a size of one, whereas Unity takes the
        /// main module's start size and evaluates any random or curve lifetime mode.
        /// </summary>
        public void Emit(int count)
        {
            for (int i = 0; i < count && live.Count < maxParticles; i++)
                live.Add(new Particle
                {
                    position = simulationSpace == ParticleSystemSimulationSpace.World ? transform.position : Vector3.zero,
                    startLifetime = startLifetime.constant, remainingLifetime = startLifetime.constant,
                    randomSeed = (uint)rng.Next(), startSize3D = Vector3.one, born = Time.time
                });
        }

        public int GetParticles(Particle[] particles)
        {
            Age();
            int n = System.Math.Min(particles.Length, live.Count);
            live.CopyTo(0, particles, 0, n);
            return n;
        }

        void Age()
        {
            for (int i = live.Count - 1; i >= 0; i--)
            {
                Particle p = live[i];
                // Here particles only lose lifetime and are dropped at zero, and this never moves
                // them; Unity moves each particle by its velocity.
                p.remainingLifetime = p.startLifetime - (Time.time - p.born);
                if (p.remainingLifetime <= 0) live.RemoveAt(i); else live[i] = p;
            }
        }

        public partial struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public partial struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }

        public partial struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
            public MinMaxCurve startDelay { get => ps.startDelay; set => ps.startDelay = value; }
            public MinMaxCurve startLifetime { get => ps.startLifetime; set => ps.startLifetime = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.simulationSpace; set => ps.simulationSpace = value; }
        }

        public partial struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.emitting; set => ps.emitting = value; }
        }

        public partial struct Particle
        {
            internal float born;
            public Vector3 position { get; set; }
            public Vector3 rotation3D { get; set; }
            public Vector3 startSize3D { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public uint randomSeed { get; set; }
            /// <summary>
            /// This returns the start size unchanged; Unity applies the size curves to it.
            /// </summary>
            public Vector3 GetCurrentSize3D(ParticleSystem system) { return startSize3D; }
        }
    }
}
