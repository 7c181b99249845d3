// Stands in for Stride (Stride.Particles.Components): the entity component that holds a particle system.
using Stride.Engine;

namespace Stride.Particles.Components;

public sealed class ParticleSystemComponent : ActivableEntityComponent
{
    public ParticleSystem ParticleSystem { get; } = new();
}
