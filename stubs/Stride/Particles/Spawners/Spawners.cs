// Stands in for Stride (Stride.Particles.Spawners): particle spawners, as settings.
using Stride.Core.Mathematics;

namespace Stride.Particles.Spawners;

public abstract class ParticleSpawner
{
    /// <summary>Minimum and maximum start delay in seconds.</summary>
    public Vector2 Delay { get; set; }
}

public sealed class SpawnerPerSecond : ParticleSpawner
{
    public float SpawnCount { get; set; } = 100f;
}

public sealed class SpawnerBurst : ParticleSpawner
{
    public SpawnerLoopCondition LoopCondition { get; set; }
    public int SpawnCount { get; set; } = 100;
}

public enum SpawnerLoopCondition
{
    Looping,
    OneShot = 2,
}
