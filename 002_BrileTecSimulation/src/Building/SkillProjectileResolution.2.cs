namespace BrileTec.Simulation.Building;

/// <summary>
/// 投射物在命中、受致瞬间固化的战斗输入。
/// </summary>
internal readonly record struct SkillProjectileResolution(
    int ProjectileId,
    int SourceEntityId,
    int SourceSkillId,
    int TargetEntityId,
    int StormLinkInstanceId,
    byte StormLinkShotIndex,
    SkillProjectileResolutionKind Kind,
    int Tick);
