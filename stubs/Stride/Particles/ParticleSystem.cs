// Stands in for Stride (Stride.Particles): particle systems and emitters. They keep their modules and settings; no particles are simulated.
using Stride.Core.Mathematics;
using Stride.Particles.Initializers;
using Stride.Particles.Materials;
using Stride.Particles.Modules;
using Stride.Particles.ShapeBuilders;
using Stride.Particles.Spawners;

namespace Stride.Particles;

public sealed class ParticleSystem : IDisposable
{
    public List<ParticleEmitter> Emitters { get; } = new();

    /// <summary>Disposes the emitters still in the system.</summary>
    public void Dispose()
    {
        foreach (var emitter in Emitters)
        {
            emitter.Dispose();
        }
    }
}

public sealed class ParticleEmitter : IDisposable
{
    public string? EmitterName { get; set; }

    /// <summary>Minimum and maximum lifetime in seconds.</summary>
    public Vector2 ParticleLifetime { get; set; } = new(1f, 1f);

    public int MaxParticlesOverride { get; set; }
    public EmitterSimulationSpace SimulationSpace { get; set; }
    public ShapeBuilder? ShapeBuilder { get; set; }
    public ParticleMaterial? Material { get; set; }
    public List<ParticleInitializer> Initializers { get; } = new();
    public List<ParticleUpdater> Updaters { get; } = new();
    public List<ParticleSpawner> Spawners { get; } = new();
    public EmitterSortingPolicy SortingPolicy { get; set; }
    public EmitterRandomSeedMethod RandomSeedMethod { get; set; }
    public bool Enabled { get; set; } = true;
    public bool CanEmitParticles { get; set; } = true;

    /// <summary>No particle is simulated here, so none is ever alive.</summary>
    public int LivingParticles => 0;

    public void ResetSimulation()
    {
    }

    public void Dispose()
    {
    }
}

public enum EmitterSimulationSpace
{
    World,
    Local,
}

public enum EmitterSortingPolicy
{
    None,
    ByOrder = 3,
}

public enum EmitterRandomSeedMethod
{
    Time,
    Fixed,
}
