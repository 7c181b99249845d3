namespace StrideVfxForge.Core;

/// <summary>
/// JSON-driven emission plan derived from particle motion/emitter fields.
/// </summary>
public readonly record struct ParticleMotionPlan(
    VfxVec3 PositionJitter,
    VfxVec3 VelocityBase,
    VfxVec3 VelocitySpread,
    float SizeGrowthMultiplier);
