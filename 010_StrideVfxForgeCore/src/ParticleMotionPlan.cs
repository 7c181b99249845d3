namespace StrideVfxForge.Core;

/// <summary>
/// Headless per-slot motion applied when <see cref="EffectOutputKind"/> is
/// <see cref="EffectOutputKind.Particles"/> or <see cref="EffectOutputKind.Ribbon"/> (mesh motion deferred).
/// </summary>
public readonly record struct ParticleMotionPlan(
    VfxVec3 PositionJitter,
    VfxVec3 VelocityBase,
    VfxVec3 VelocitySpread,
    float SizeScale);
