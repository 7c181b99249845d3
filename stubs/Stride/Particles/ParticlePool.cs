// Stands in for Stride (Stride.Particles): particle fields and the pool that stores one value per field per particle.
using System.Collections;
using Stride.Core.Mathematics;

namespace Stride.Particles;

public abstract class ParticleFieldDescription
{
    protected ParticleFieldDescription(string name)
    {
        Name = name;
    }

    public string Name { get; }

    internal abstract Array CreateStorage(int capacity);
}

public sealed class ParticleFieldDescription<T> : ParticleFieldDescription where T : struct
{
    public ParticleFieldDescription(string name)
        : base(name)
    {
    }

    internal override Array CreateStorage(int capacity) => new T[capacity];
}

public static class ParticleFields
{
    public static readonly ParticleFieldDescription<Vector3> Position = new("Position");
    public static readonly ParticleFieldDescription<Vector3> Velocity = new("Velocity");
    public static readonly ParticleFieldDescription<RandomSeed> RandomSeed = new("RandomSeed");

    /// <summary>Remaining life, normalized: 1 at birth, 0 at death.</summary>
    public static readonly ParticleFieldDescription<float> Life = new("Life");

    /// <summary>Rotation in radians.</summary>
    public static readonly ParticleFieldDescription<float> Angle = new("Angle");
}

/// <summary>Reads and writes one field of the particles of a pool. Invalid when the pool lacks the field.</summary>
public readonly struct ParticleFieldAccessor<T> where T : struct
{
    internal ParticleFieldAccessor(T[]? storage)
    {
        Storage = storage;
    }

    internal T[]? Storage { get; }

    public bool IsValid() => Storage is not null;
}

/// <summary>One particle of a pool, by index.</summary>
public readonly struct Particle
{
    internal Particle(int index)
    {
        Index = index;
    }

    public int Index { get; }

    public T Get<T>(ParticleFieldAccessor<T> accessor) where T : struct => Require(accessor)[Index];

    public void Set<T>(ParticleFieldAccessor<T> accessor, T value) where T : struct => Require(accessor)[Index] = value;

    private static T[] Require<T>(ParticleFieldAccessor<T> accessor) where T : struct
        => accessor.Storage ?? throw new InvalidOperationException("The pool has no such field.");
}

/// <summary>Fixed-capacity particle storage, one array per field. Living particles are the first <see cref="LivingParticles"/> indices.</summary>
public sealed class ParticlePool : IEnumerable<Particle>
{
    private readonly Dictionary<ParticleFieldDescription, Array> _fields = new();

    public ParticlePool(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(capacity);
        ParticleCapacity = capacity;
    }

    public int ParticleCapacity { get; }
    public int LivingParticles { get; private set; }

    /// <summary>Whether the pool holds the field; with forceCreate it is added when missing.</summary>
    public bool FieldExists(ParticleFieldDescription fieldDesc, bool forceCreate = false)
    {
        if (_fields.ContainsKey(fieldDesc))
        {
            return true;
        }

        if (!forceCreate)
        {
            return false;
        }

        _fields.Add(fieldDesc, fieldDesc.CreateStorage(ParticleCapacity));
        return true;
    }

    public ParticleFieldAccessor<T> GetField<T>(ParticleFieldDescription<T> fieldDesc) where T : struct
        => new(_fields.TryGetValue(fieldDesc, out var storage) ? (T[])storage : null);

    /// <summary>Adds a particle with every field at its default; returns its index, or -1 when full.</summary>
    public int AddParticle()
    {
        if (LivingParticles == ParticleCapacity)
        {
            return -1;
        }

        var index = LivingParticles++;
        foreach (var storage in _fields.Values)
        {
            Array.Clear(storage, index, 1);
        }

        return index;
    }

    public Particle FromIndex(int index) => new(index);

    public IEnumerator<Particle> GetEnumerator()
    {
        for (var index = 0; index < LivingParticles; index++)
        {
            yield return new Particle(index);
        }
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
