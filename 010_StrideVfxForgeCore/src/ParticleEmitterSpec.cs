using System.Collections.Generic;
using System.Numerics;

namespace StrideVfxForge.Core;

/// <summary>
/// Per-emitter particle layer. <b>Counts are intentionally low</b> so every particle can stay small / starry
/// rather than a foggy additive blob.
/// </summary>
public sealed record ParticleEmitterSpec
{
    /// <summary>Recommended burst range (human-authored).</summary>
    public const int RecommendedBurstMin = 9;
    /// <summary>Upper bound for decorative particle counts in this pipeline.</summary>
    public const int RecommendedBurstMax = 48;

    /// <summary>
    /// Required, so every object initializer must set it or the code will not compile.
    /// </summary>
    public required string Id { get; init; }
    public ShaderEffectSpec Shader { get; init; }

    public ParticleMotionPattern MotionPattern { get; init; } = ParticleMotionPattern.RadialBurst;
    public VfxParticleMaskShape MaskShape { get; init; } = VfxParticleMaskShape.SoftCircle;
    public VfxBlendMode BlendMode { get; init; } = VfxBlendMode.Additive;

    /// <summary>
    /// The default of 14 sits inside RecommendedBurstMin..RecommendedBurstMax (9..48). Nothing in
    /// this record clamps a value outside that range.
    /// </summary>
    public int Count { get; init; } = 14;
    public bool Looping { get; init; }

    /// <summary>Sustained emission (/s) when <see cref="ParticleMotionPattern.Stream"/>; burst patterns still use <see cref="Count"/> as default.</summary>
    public float SpawnRate { get; init; } = 12f;
    /// <summary>Initial wait before motion begins (particles hidden and unborn until delay expires).</summary>
    public float DelaySeconds { get; init; }
    /// <summary>
    /// The defaults keep the minimum below the maximum (0.35 s to 0.7 s). This record does not
    /// check that ordering.
    /// </summary>
    public float LifetimeMinSeconds { get; init; } = 0.35f;
    public float LifetimeMaxSeconds { get; init; } = 0.7f;

    /// <summary>Minimum <b>visual diameter</b> (metres) for billboard quads — physics scalars alone could collapse the draw to sub-pixel “smoke”.</summary>
    public float SizeMin { get; init; } = 0.18f;
    /// <summary>
    /// The defaults span 0.18 to 0.34 metres, with the minimum below the maximum. The ordering is
    /// not checked here.
    /// </summary>
    public float SizeMax { get; init; } = 0.34f;

    public float AlphaAdditive { get; init; }
    public float SoftEdgeDistance { get; init; } = 0.12f;

    /// <summary>
    /// Record equality compares this list by reference, not by contents, so two specs with matching
    /// stops are unequal unless they share one list instance. A `with` copy also shares the same
    /// list, so mutating it changes both specs.
    /// </summary>
    public List<VfxColorStop> ColorStops { get; set; } = new();

    public VfxParticleEmitShape EmitShape { get; init; } = VfxParticleEmitShape.Sphere;
    public VfxEmitPlacement EmitPlacement { get; init; } = VfxEmitPlacement.Volume;
    public float EmitShellThickness { get; init; } = 0.15f;
    public float EmitInnerRadius { get; init; } = 0f;
    public VfxVec3 EmitAxis { get; init; } = VfxVec3.Up;
    public float EmitConeAngleDegrees { get; init; } = 25f;
    public float EmitHeight { get; init; } = 0f;

    public ParametricMotionSpec? Parametric { get; init; }

    public VfxVec3 SpawnOffset { get; init; } = VfxVec3.Zero;
    public VfxVec3 PositionJitter { get; init; } = new(0.05f, 0.05f, 0.05f);

    public VfxSpawnDistribution SpawnDistribution { get; init; } = VfxSpawnDistribution.Uniform;
    /// <summary>Per-particle spin speed multiplier half-range around 1.0 (0 = uniform). Shared with billboard spin.</summary>
    public float SpinSpeedJitter { get; init; } = 0.4f;

    /// <summary><see cref="VfxParticleEmitShape.Radial"/> spawn disc radius (metres).</summary>
    public float EmitRadius { get; init; } = 0.2f;

    public VfxVec3 VelocityBase { get; init; } = VfxVec3.Zero;
    public VfxVec3 VelocitySpread { get; init; } = new(1.2f, 1.2f, 1.2f);

    public float GravityY { get; init; }

    /// <summary>
    /// The same reference rules as ColorStops apply: equality ignores the keys' contents, and
    /// `with` copies share this list.
    /// </summary>
    public List<VfxFloatKey> SizeCurve { get; init; } = new();
    public VfxCurveEase SizeCurveEase { get; init; } = VfxCurveEase.Linear;
    public VfxCurveEase ColorStopsEase { get; init; } = VfxCurveEase.Linear;

    public bool RandomInitialAngle { get; init; } = true;
    public float? InitialAngleMinDegrees { get; init; }
    public float? InitialAngleMaxDegrees { get; init; }
    public float SpinDegreesPerSecond { get; init; }
    /// <summary>
    /// Shares the reference-equality and `with`-sharing behaviour of the other list properties.
    /// </summary>
    public List<VfxFloatKey> SpinCurve { get; init; } = new();

    public float VelocityStretchFactor { get; init; } = 1.0f;

    public float WiggleAmplitude { get; init; }
    public float WiggleFrequency { get; init; } = 6f;

    public float SwirlStrength { get; init; }
    public float TurbulenceStrength { get; init; }
    public float CurlStrength { get; init; }
    public float CurlScale { get; init; } = 0.6f;

    public float Drag { get; init; }
    public float DragJitter { get; init; } = 0.5f;

    public float BendStrength { get; init; }
    public float BendFrequency { get; init; } = 1.1f;

    public float SpeedVariance { get; init; }
    public float PhaseOffset { get; init; } = 0f;
    public float RadialBias { get; init; } = 1.0f;
    public float Stretch { get; init; } = 1.0f;
    public float NoiseScale { get; init; } = 1.0f;
    public float EmissionGain { get; init; } = 1.0f;
    public VfxAnchorSpace AnchorSpace { get; init; } = VfxAnchorSpace.EffectRoot;
    public VfxParticleShapeKind ShapeKind { get; init; } = VfxParticleShapeKind.Billboard;
    public float RibbonUvFactor { get; init; } = 1.0f;
    public float AttractorStrength { get; init; }
    public VfxVec3 AttractorCenter { get; init; } = VfxVec3.Zero;
    public float AttractorFalloffPower { get; init; } = 1.2f;
}
