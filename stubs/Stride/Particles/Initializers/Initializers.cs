// Stands in for Stride (Stride.Particles.Initializers): the initializer base and Stride's seed initializers, as settings.
using Stride.Core.Mathematics;
using Stride.Particles.Modules;

namespace Stride.Particles.Initializers;

/// <summary>Sets the fields of newly spawned particles. Subclasses override Initialize.</summary>
public abstract class ParticleInitializer : ParticleModule
{
    /// <summary>Initializes the particles from startIdx up to, not including, endIdx, wrapping at maxCapacity.</summary>
    public virtual void Initialize(ParticlePool pool, int startIdx, int endIdx, int maxCapacity)
    {
    }
}

public sealed class InitialSpawnOrderGroup : ParticleInitializer
{
}

public sealed class InitialPositionSeed : ParticleInitializer
{
    public Vector3 PositionMin { get; set; } = new(-1f);
    public Vector3 PositionMax { get; set; } = new(1f);
    public uint SeedOffset { get; set; }
}

public sealed class InitialVelocitySeed : ParticleInitializer
{
    public Vector3 VelocityMin { get; set; } = new(-1f);
    public Vector3 VelocityMax { get; set; } = new(1f);
    public uint SeedOffset { get; set; }
}

public sealed class InitialSizeSeed : ParticleInitializer
{
    /// <summary>Minimum and maximum uniform size.</summary>
    public Vector2 RandomSize { get; set; } = new(0.5f, 1f);

    public uint SeedOffset { get; set; }
}

public sealed class InitialRotationSeed : ParticleInitializer
{
    /// <summary>Minimum and maximum angle in degrees.</summary>
    public Vector2 AngularRotation { get; set; } = new(-180f, 180f);

    public uint SeedOffset { get; set; }
}

public sealed class InitialDirectionSeed : ParticleInitializer
{
    public Vector3 DirectionMin { get; set; } = new(-1f, 1f, -1f);
    public Vector3 DirectionMax { get; set; } = new(1f, 1f, 1f);
    public uint SeedOffset { get; set; }
}

public sealed class InitialColorSeed : ParticleInitializer
{
    public Color4 ColorMin { get; set; } = new(1f);
    public Color4 ColorMax { get; set; } = new(1f);
    public uint SeedOffset { get; set; }
}
