// Stands in for Stride (Stride.Particles.Modules): the base of particle initializers and updaters.
namespace Stride.Particles.Modules;

public abstract class ParticleModule
{
    /// <summary>Fields the module reads or writes; the emitter's pool must hold them.</summary>
    public List<ParticleFieldDescription> RequiredFields { get; } = new();

    public bool DisplayParticleRotation { get; set; }
    public bool DisplayParticleScaleUniform { get; set; }

    public virtual void ResetSimulation()
    {
    }
}

/// <summary>Changes living particles each step. Subclasses override Update.</summary>
public abstract class ParticleUpdater : ParticleModule
{
    public virtual void Update(float dt, ParticlePool pool)
    {
    }
}
