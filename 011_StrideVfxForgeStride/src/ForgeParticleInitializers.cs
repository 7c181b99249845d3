using Stride.Core;
using Stride.Core.Annotations;
using Stride.Core.Mathematics;
using Stride.Particles;
using Stride.Particles.Initializers;
using StrideVfxForge.Core;

namespace StrideVfxForge.Stride;

/// <summary>
/// Forge's own emitter shape initializer.
/// </summary>
[DataContract("ForgeShapePositionInitializer")]
public sealed class ForgeShapePositionInitializer : ParticleInitializer
{
    /// <summary>
    /// Position and RandomSeed must be allocated on the particle pool for this initializer to write
    /// positions from seeds.
    /// </summary>
    public ForgeShapePositionInitializer()
    {
        RequiredFields.Add(ParticleFields.Position);
        RequiredFields.Add(ParticleFields.RandomSeed);
        // These flags control which transform options the editor shows for this initializer.
        DisplayParticleRotation = true;
        DisplayParticleScaleUniform = true;
    }

    /// <summary>Center of the volume.</summary>
    public Vector3 Center { get; set; }

    /// <summary>
    /// Defaults to a sphere of radius 0.5 centred on Center.
    /// </summary>
    public VfxParticleEmitShape Shape { get; set; } = VfxParticleEmitShape.Sphere;

    public VfxEmitPlacement Placement { get; set; }

    public VfxSpawnDistribution Distribution { get; set; }

    /// <summary>
    /// Zero means the volume is filled from the centre outward.
    /// </summary>
    public float InnerRadius { get; set; }

    /// <summary>Outer radius. For cones this is the far end.</summary>
    public float Radius { get; set; } = 0.5f;

    /// <summary>
    /// Zero by default; shapes that use a height collapse flat until it is set.
    /// </summary>
    public float Height { get; set; }

    /// <summary>Shell only: how far inside the boundary particles may spawn (0 = surface).</summary>
    public float ShellThickness { get; set; } = 0.15f;

    /// <summary>Cone only: half-angle from the axis, in degrees.</summary>
    public float ConeAngleDegrees { get; set; } = 25f;

    /// <summary>Cone, ring, and sphere-cap axis.</summary>
    public Vector3 Axis { get; set; } = Vector3.UnitY;

    /// <summary>Uniform random offset applied on top, per axis. Defaults to none.</summary>
    public Vector3 PositionJitter { get; set; }

    /// <summary>Extra variation folded into the random seed.</summary>
    public uint SeedOffset { get; set; }

    /// <summary>Places each new particle at a seeded point of the shape, plus the seeded jitter.</summary>
    public override void Initialize(ParticlePool pool, int startIdx, int endIdx, int maxCapacity)
    {
        var positionField = pool.GetField(ParticleFields.Position);
        var seedField = pool.GetField(ParticleFields.RandomSeed);
        if (!positionField.IsValid() || !seedField.IsValid())
        {
            return;
        }

        var basis = VfxShapeSampling.BasisFromAxis(Axis.ToVfx());
        var coneRadians = MathUtil.DegreesToRadians(ConeAngleDegrees);
        for (var index = startIdx; index != endIdx; index = (index + 1) % maxCapacity)
        {
            var particle = pool.FromIndex(index);
            var seed = particle.Get(seedField);
            // The radial fraction draws three uniforms so the distribution can bias it.
            var t = VfxShapeSampling.ShapeRadial01(
                seed.GetFloat(SeedOffset + 11),
                seed.GetFloat(SeedOffset + 12),
                seed.GetFloat(SeedOffset + 13),
                Distribution);
            var point = VfxShapeSampling.SamplePoint(
                Shape,
                Placement,
                basis,
                Radius,
                InnerRadius,
                ShellThickness,
                coneRadians,
                Height,
                t,
                seed.GetFloat(SeedOffset + 14),
                seed.GetFloat(SeedOffset + 15));
            var jitter = new Vector3(
                PositionJitter.X * (seed.GetFloat(SeedOffset + 16) * 2f - 1f),
                PositionJitter.Y * (seed.GetFloat(SeedOffset + 17) * 2f - 1f),
                PositionJitter.Z * (seed.GetFloat(SeedOffset + 18) * 2f - 1f));
            particle.Set(positionField, Center + point.ToStride() + jitter);
        }
    }
}

/// <summary>
/// Forge's seed-based velocity, with speed scaled per particle by the random seed.
/// </summary>
[DataContract("ForgeSpeedScaledVelocityInitializer")]
public sealed class ForgeSpeedScaledVelocityInitializer : ParticleInitializer
{
    /// <summary>
    /// Velocity and RandomSeed must be present for per-particle speed to be derived from the seed.
    /// </summary>
    public ForgeSpeedScaledVelocityInitializer()
    {
        RequiredFields.Add(ParticleFields.Velocity);
        RequiredFields.Add(ParticleFields.RandomSeed);
    }

    /// <summary>0 = every particle at <c>SpeedMax</c>; 1 = speed uniform in [Min..Max] by seed.</summary>
    public float Variance { get; set; }

    /// <summary>Extra variation folded into the random seed.</summary>
    public uint SeedOffset { get; set; }

    /// <summary>Scales each new particle's velocity by 1 - Variance * u, u being its seeded uniform.</summary>
    public override void Initialize(ParticlePool pool, int startIdx, int endIdx, int maxCapacity)
    {
        var velocityField = pool.GetField(ParticleFields.Velocity);
        var seedField = pool.GetField(ParticleFields.RandomSeed);
        if (!velocityField.IsValid() || !seedField.IsValid())
        {
            return;
        }

        var variance = Math.Clamp(Variance, 0f, 1f);
        for (var index = startIdx; index != endIdx; index = (index + 1) % maxCapacity)
        {
            var particle = pool.FromIndex(index);
            var scale = 1f - variance * particle.Get(seedField).GetFloat(SeedOffset + 21);
            particle.Set(velocityField, particle.Get(velocityField) * scale);
        }
    }
}
