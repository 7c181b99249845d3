using System.Numerics;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.Building;

/// <summary>
/// A projectile caused by a skill, and how/when it ended.
/// </summary>
internal readonly record struct SkillProjectileResolution(
    int ProjectileId,
    int SourceEntityId,
    int SourceSkillId,
    int TargetEntityId,
    int StormLinkInstanceId,
    byte StormLinkShotIndex,
    SkillProjectileResolutionKind Kind,
    int Tick,
    Vector3 ImpactPosition,
    BasicDevicePayload? BasicDevice = null);
