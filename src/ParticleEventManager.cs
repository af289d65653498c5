/*
 * Tells subscribers about each particle its ParticleSystem emits, once, in the frame it appears;
 * changes they make to the particle are written back to the system.
 */
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(ParticleSystem))]
public class ParticleEventManager : MonoBehaviour
{
    public delegate void ParticleEvent(ref ParticleSystem.Particle particle);
    public event ParticleEvent ParticleWasBorn;

    ParticleSystem ps;
    ParticleSystem.Particle[] particles = new ParticleSystem.Particle[0];
    HashSet<uint> known = new HashSet<uint>(), seen = new HashSet<uint>();

    void LateUpdate()
    {
        if (!ps) ps = GetComponent<ParticleSystem>();
        if (!ps) return;
        if (particles.Length < ps.main.maxParticles) particles = new ParticleSystem.Particle[ps.main.maxParticles];
        int count = ps.GetParticles(particles);
        bool changed = false;
        seen.Clear();
        for (int i = 0; i < count; i++)
        {
            seen.Add(particles[i].randomSeed);
            if (known.Contains(particles[i].randomSeed) || ParticleWasBorn == null) continue;
            ParticleWasBorn(ref particles[i]);
            changed = true;
        }
        var swap = known; known = seen; seen = swap;
        if (changed) ps.SetParticles(particles, count);
    }
}
