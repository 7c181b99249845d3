/*
 * Static factories that each return a new ParticleEmitterSpec for a common particle look. Spark,
 * Shard, Mote and Smoke derive their particle count through BurstCount. AerialHaze instead keeps
 * at least three particles and has no cap. Callers adjust a preset with a with expression, as the
 * aura rise layer does with Mote.
 */
namespace StrideVfxForge.Core;

/// <summary>
/// Reusable JSON-backed particle emitter recipes.
/// </summary>
public static class ParticleEmitterPresets {
    /// <summary>
    /// Total burst particles per cast: the authored count scaled by 8/5,
    /// capped at 48.
    /// </summary>
    public static int BurstCount(int count) {
        // Multiplying before the integer division keeps the precision. For example, 5 gives 8, 8
        // gives 64/5 = 12, and anything from 30 upward gives the cap of 48.
        return Math.Min(count * 8 / 5, 48);
    }

    /// <summary>
    /// This is the only preset here that sets no VelocityBase. Its motion comes from velocity
    /// spread, negative GravityY, spin and swirl.
    /// </summary>
    public static ParticleEmitterSpec Spark(string id, int count) {
        return new ParticleEmitterSpec {
            Id = id,
            Count = BurstCount(count),
            ColorStops = VfxColorMath.TemperatureRamp(1.05f, 0.92f, 5),
            LifetimeMinSeconds = 0.22f,
            LifetimeMaxSeconds = 0.9f,
            SizeMin = 0.05f,
            SizeMax = 0.22f,
            MaskShape = VfxParticleMaskShape.EmberStreak,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.EmberStreak),
            BlendMode = VfxBlendMode.Additive,
            AlphaAdditive = 1f,
            SoftEdgeDistance = 0.04f,
            SpawnDistribution = VfxSpawnDistribution.Gaussian,
            VelocitySpread = new VfxVec3(0.95f, 0.85f, 0.95f),
            GravityY = -1.4f,
            SpinDegreesPerSecond = 240f,
            SpinSpeedJitter = 0.6f,
            SwirlStrength = 1.1f,
            SizeCurve = { new(0f, 0.55f), new(0.22f, 1f), new(1f, 0.12f) }
        };
    }

    /// <summary>
    /// Sets a 0.85 upward base velocity with a milder -0.35 GravityY than Spark, and a longer 0.38
    /// to 1.15 second lifetime.
    /// </summary>
    public static ParticleEmitterSpec Shard(string id, int count) {
        return new ParticleEmitterSpec {
            Id = id,
            Count = BurstCount(count),
            LifetimeMinSeconds = 0.38f,
            LifetimeMaxSeconds = 1.15f,
            SizeMin = 0.08f,
            SizeMax = 0.32f,
            MaskShape = VfxParticleMaskShape.Shard,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.Shard),
            BlendMode = VfxBlendMode.Additive,
            AlphaAdditive = 0.82f,
            SpawnDistribution = VfxSpawnDistribution.Gaussian,
            VelocityBase = new VfxVec3(0f, 0.85f, 0f),
            VelocitySpread = new VfxVec3(0.65f, 0.62f, 0.65f),
            GravityY = -0.35f,
            SpinDegreesPerSecond = 180f,
            SpinSpeedJitter = 0.7f,
            SizeCurve = { new(0f, 0.35f), new(0.28f, 1f), new(1f, 0.2f) }
        };
    }

    /// <summary>
    /// Chooses the soft-circle shader but leaves MaskShape unset, so the spec's default mask
    /// applies.
    /// </summary>
    public static ParticleEmitterSpec Mote(string id, int count) {
        return new ParticleEmitterSpec {
            Id = id,
            Count = BurstCount(count),
            LifetimeMinSeconds = 0.5f,
            LifetimeMaxSeconds = 1.4f,
            SizeMin = 0.07f,
            SizeMax = 0.24f,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.SoftCircle),
            BlendMode = VfxBlendMode.Additive,
            AlphaAdditive = 0.9f,
            SpawnDistribution = VfxSpawnDistribution.Gaussian,
            VelocityBase = new VfxVec3(0f, 0.35f, 0f),
            VelocitySpread = new VfxVec3(0.52f, 0.55f, 0.52f),
            WiggleAmplitude = 0.07f,
            WiggleFrequency = 8f,
            TurbulenceStrength = 0.22f,
            SizeCurve = { new(0f, 0.4f), new(0.3f, 1f), new(1f, 0.25f) }
        };
    }

    /// <summary>
    /// Math.Max(3, count) means 0 or negative counts give 3, while large counts pass through
    /// uncapped. The size curve ends at 1.3, above its 1.0 peak, so particles keep growing to the
    /// end.
    /// </summary>
    public static ParticleEmitterSpec AerialHaze(string id, int count) {
        return new ParticleEmitterSpec {
            Id = id,
            Count = Math.Max(3, count),
            LifetimeMinSeconds = 1.2f,
            LifetimeMaxSeconds = 2.4f,
            SizeMin = 0.9f,
            SizeMax = 2.2f,
            MaskShape = VfxParticleMaskShape.AerialHaze,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.AerialHaze),
            BlendMode = VfxBlendMode.Additive,
            AlphaAdditive = 0.6f,
            SoftEdgeDistance = 0.4f,
            SpawnDistribution = VfxSpawnDistribution.Gaussian,
            PositionJitter = new VfxVec3(0.4f, 0.3f, 0.4f),
            VelocityBase = new VfxVec3(0f, 0.25f, 0f),
            VelocitySpread = new VfxVec3(0.3f, 0.2f, 0.3f),
            TurbulenceStrength = 0.15f,
            SizeCurve = { new(0f, 0.5f), new(0.4f, 1f), new(1f, 1.3f) }
        };
    }

    /// <summary>
    /// BlendMode and AlphaAdditive are not set here, so Smoke uses the spec's defaults. Like
    /// AerialHaze, it ends its size curve above 1.
    /// </summary>
    public static ParticleEmitterSpec Smoke(string id, int count) {
        return new ParticleEmitterSpec {
            Id = id,
            Count = BurstCount(count),
            LifetimeMinSeconds = 0.85f,
            LifetimeMaxSeconds = 1.9f,
            SizeMin = 0.34f,
            SizeMax = 1.2f,
            MaskShape = VfxParticleMaskShape.Smoke,
            Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.Smoke),
            SpawnDistribution = VfxSpawnDistribution.Gaussian,
            VelocityBase = new VfxVec3(0f, 0.72f, 0f),
            VelocitySpread = new VfxVec3(0.58f, 0.25f, 0.58f),
            TurbulenceStrength = 0.42f,
            SizeCurve = { new(0f, 0.35f), new(0.45f, 1f), new(1f, 1.25f) }
        };
    }
}
