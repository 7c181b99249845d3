/*
 * Keeps a bounded list of idle particle emitters keyed by spec and seed. Rent hands back a
 * matching idle emitter, or falls back to the caller's factory when there is none. Return resets
 * an emitter and puts it back in the list, or disposes it once the list already holds Capacity
 * entries. Rent scans from the end, so the most recently returned match is reused first.
 */
using System;
using System.Collections.Generic;
using StrideVfxForge.Core;
using Stride.Particles;

namespace StrideVfxForge.Stride;

internal sealed class ForgeEmitterPool : IDisposable
{
    readonly List<(ParticleEmitterSpec Spec, int Seed, ParticleEmitter Emitter)> _available = new();
    public int Capacity { get; set; } = 64;
    public int Count => _available.Count;
    /// <summary>
    /// Counts only the Rent calls served from the list, not those that went to the factory.
    /// </summary>
    public long Hits { get; private set; }

    public ParticleEmitter Rent(ParticleEmitterSpec spec, int seed, Func<ParticleEmitterSpec, int, ParticleEmitter> create)
    {
        for (var i = _available.Count - 1; i >= 0; i--)
        {
            var candidate = _available[i];
            if (candidate.Spec != spec || candidate.Seed != seed)
                continue;
            _available.RemoveAt(i);
            Hits++;
            return candidate.Emitter;
        }

        return create(spec, seed);
    }

    public void Return(ParticleEmitterSpec spec, int seed, ParticleEmitter emitter)
    {
        if (_available.Count >= Capacity)
        {
            emitter.Dispose();
            return;
        }
        emitter.ResetSimulation();
        foreach (var module in emitter.Initializers)
            module.ResetSimulation();
        emitter.Enabled = true;
        emitter.CanEmitParticles = true;
        // The spawner list is rebuilt from the spec, sized by the emitter's MaxParticlesOverride,
        // before the emitter becomes available again.
        emitter.Spawners.Clear();
        emitter.Spawners.Add(ForgeParticleEmitterBuilder.CreateSpawner(spec, emitter.MaxParticlesOverride));
        _available.Add((spec, seed, emitter));
    }

    public void Dispose()
    {
        foreach (var item in _available)
            item.Emitter.Dispose();
        _available.Clear();
    }
}
