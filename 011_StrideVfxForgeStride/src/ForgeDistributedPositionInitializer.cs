/*
 * Sets each spawned particle's position to a point in the box around Center, drawing every axis
 * from that particle's own random seed, so a seed always yields the same position. SeedOffset
 * shifts which draws are used. Distribution chooses one draw per axis, a centre-weighted average
 * of three, or an edge-weighted inversion of that average.
 */
using Stride.Core;
using Stride.Core.Mathematics;
using Stride.Particles;
using Stride.Particles.Initializers;
using StrideVfxForge.Core;

namespace StrideVfxForge.Stride;

/// <summary>
/// Native particle position initializer with uniform and biased box distributions.
/// </summary>
[DataContract("ForgeDistributedPositionInitializer")]
public sealed class ForgeDistributedPositionInitializer : ParticleInitializer
{
    public Vector3 Center { get; set; }
    public Vector3 Extents { get; set; } = new(.1f);
    public uint SeedOffset { get; set; }
    public VfxSpawnDistribution Distribution { get; set; } = VfxSpawnDistribution.Gaussian;

    public ForgeDistributedPositionInitializer()
    {
        RequiredFields.Add(ParticleFields.Position);
        RequiredFields.Add(ParticleFields.RandomSeed);
        DisplayParticleRotation = DisplayParticleScaleUniform = true;
    }

    /// <summary>Places each new particle in the box Center ± Extents, each axis drawn by <see cref="Axis"/>.</summary>
    public override void Initialize(ParticlePool pool, int startIdx, int endIdx, int maxCapacity)
    {
        var positionField = pool.GetField(ParticleFields.Position);
        var seedField = pool.GetField(ParticleFields.RandomSeed);
        // If the pool lacks either field, particles keep their existing positions.
        if (!positionField.IsValid() || !seedField.IsValid())
        {
            return;
        }

        // Indices wrap modulo capacity because the spawned range can cross the end of the pool, so
        // with capacity 8, start 6 and end 2 the loop visits 6, 7, 0 and 1.
        for (var index = startIdx; index != endIdx; index = (index + 1) % maxCapacity)
        {
            var particle = pool.FromIndex(index);
            var seed = particle.Get(seedField);
            // Axis keys are 4 apart so the axes never share draws.
            particle.Set(positionField, Center + new Vector3(
                Extents.X * Axis(seed, SeedOffset + 31),
                Extents.Y * Axis(seed, SeedOffset + 35),
                Extents.Z * Axis(seed, SeedOffset + 39)));
        }
    }

    private float Axis(RandomSeed seed, uint key)
    {
        switch (Distribution)
        {
            case VfxSpawnDistribution.InverseGaussian:
                // The three-draw average in -1 to 1 is inverted by 1 - |u|, which pushes values to
                // the edges, so u = 0.2 gives 0.8, and a fourth draw picks the sign.
                var uniform = (seed.GetFloat(key) + seed.GetFloat(key + 1) + seed.GetFloat(key + 2)) / 3f * 2f - 1f;
                return (seed.GetFloat(key + 3) < .5f ? -1f : 1f) * (1f - Math.Abs(uniform));
            case VfxSpawnDistribution.Gaussian:
                // Averaging three draws peaks the result near 0 within -1 to 1.
                return (seed.GetFloat(key) + seed.GetFloat(key + 1) + seed.GetFloat(key + 2)) / 3f * 2f - 1f;
            // Any other value uses a single draw scaled by 2 and shifted by -1.
            default: return seed.GetFloat(key) * 2f - 1f;
        }
    }
}
