using BrileTec.Shared.GameData;
using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Player input: a melee slash command.
/// </summary>
public sealed class MeleeAttackCommand : IOrderedCommand
{
    public int Tick { get; }
    public int PlayerId { get; }
    /// <summary>
    /// Direction is the fallback aim used when HasTarget is false; it may not be unit length.
    /// </summary>
    public float DirectionX { get; }
    public float DirectionZ { get; }
    public int CommandId { get; }
    public AttackStyleId StyleId { get; }

    /// <summary>
    /// Authoritative target hint from this client's own ground raycast under the cursor
    /// (third-person). Carries only this player's own direction *choice* (where they aim);
    /// the server still owns position, range validation and damage from its own state - an
    /// unreachable/foreign target enters no range and deals no damage. False (first-person,
    /// or no ground hit) falls back to the deterministic player->nearest-enemy heading.
    /// </summary>
    public bool HasTarget { get; }
    /// <summary>
    /// TargetX and TargetZ are meaningful only when HasTarget is true; the defaults of zero
    /// otherwise carry no position.
    /// </summary>
    public float TargetX { get; }
    public float TargetZ { get; }
    public int SourceEntityId => PlayerId;

    public const float SlashLength = 2.25f;
    public const float SlashWidth = 0.95f;
    public const float SlashOffset = 0.5f;
    public const float SlashLateralOffset = -0.25f;
    /// <summary>
    /// These constants are shared by every participant; changing one changes the deterministic
    /// outcome everywhere.
    /// </summary>
    public const float BaseDamage = 25f;
    public const float SlashTargetRadiusFactor = 0.55f;
    public const float SlashHitPadding = 0.025f;
    /// <summary>
    /// Cooldown and knockback are counted in simulation ticks, so their duration in real time
    /// scales with the tick rate.
    /// </summary>
    public const int CooldownTicks = 25;
    public const float KnockbackSpeed = 8f;
    public const int KnockbackDurationTicks = 10;
    public const float EnemyKnockbackImpulseMultiplier = 1f;

    public MeleeAttackCommand(
        int tick,
        int playerId,
        float directionX,
        float directionZ,
        int commandId = 0,
        AttackStyleId styleId = AttackStyleId.Slash,
        bool hasTarget = false,
        float targetX = 0f,
        float targetZ = 0f)
    {
        Tick = tick;
        PlayerId = playerId;
        DirectionX = directionX;
        DirectionZ = directionZ;
        CommandId = commandId;
        StyleId = styleId;
        HasTarget = hasTarget;
        TargetX = targetX;
        TargetZ = targetZ;
    }
}
