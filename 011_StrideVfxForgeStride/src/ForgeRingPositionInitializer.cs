using Stride.Core;
using Stride.Core.Mathematics;
using Stride.Particles;
using Stride.Particles.Initializers;

namespace StrideVfxForge.Stride;

/// <summary>
/// Places particles on a horizontal ring around <see cref="Center"/>; with a spiral rise their
/// height grows with the angle around the ring.
/// </summary>
[DataContract("ForgeRingPositionInitializer")]
public sealed class ForgeRingPositionInitializer : ParticleInitializer
{
    public ForgeRingPositionInitializer()
    {
        RequiredFields.Add(ParticleFields.Position);
        RequiredFields.Add(ParticleFields.RandomSeed);
        DisplayParticleRotation = DisplayParticleScaleUniform = true;
    }

    public Vector3 Center { get; set; }
    public float Radius { get; set; } = 0.5f;

    /// <summary>Radius varies by up to this much either way.</summary>
    public float RadiusJitter { get; set; }

    /// <summary>Height varies by up to this much either way.</summary>
    public float HeightJitter { get; set; }

    /// <summary>Height gained over one full turn (0 = flat ring).</summary>
    public float SpiralRise { get; set; }

    /// <summary>Extra variation folded into the random seed.</summary>
    public uint SeedOffset { get; set; }

    public override void Initialize(ParticlePool pool, int startIdx, int endIdx, int maxCapacity)
    {
        var positionField = pool.GetField(ParticleFields.Position);
        var seedField = pool.GetField(ParticleFields.RandomSeed);
        if (!positionField.IsValid() || !seedField.IsValid())
        {
            return;
        }

        for (var index = startIdx; index != endIdx; index = (index + 1) % maxCapacity)
        {
            var particle = pool.FromIndex(index);
            var seed = particle.Get(seedField);
            var turn = seed.GetFloat(SeedOffset + 41);
            var angle = turn * MathF.PI * 2f;
            var radius = Radius + RadiusJitter * (seed.GetFloat(SeedOffset + 42) * 2f - 1f);
            var height = HeightJitter * (seed.GetFloat(SeedOffset + 43) * 2f - 1f) + SpiralRise * turn;
            particle.Set(positionField, Center + new Vector3(radius * MathF.Cos(angle), height, radius * MathF.Sin(angle)));
        }
    }
}
