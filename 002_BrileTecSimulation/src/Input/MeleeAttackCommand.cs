/*
 * Defines two immutable ordered commands issued by a player. The first is a melee attack with an
 * aim direction on the X/Z plane, an attack style (Slash by default) and an optional target point.
 * The second carries a single attack modifier. Slash geometry, damage and knockback tuning sit
 * beside the attack command as public constants, and no instance stores them.
 */
using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.Input;

public sealed class MeleeAttackCommand : IOrderedCommand
{
    public const float SlashLength = 2.25f;
    public const float SlashWidth = 0.95f;
    public const float SlashOffset = 0.50f;
    public const float SlashLateralOffset = -0.25f;
    public const float BaseDamage = 25f;
    public const float SlashTargetRadiusFactor = 0.55f;
    public const float SlashHitPadding = 0.025f;
    public const float KnockbackSpeed = 8f;
    /// <summary>
    /// Knockback lasts a count of simulation ticks, not a time in seconds.
    /// </summary>
    public const int KnockbackDurationTicks = 10;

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

    public int Tick { get; }
    public int PlayerId { get; }
    public float DirectionX { get; }
    public float DirectionZ { get; }
    public int CommandId { get; }
    public AttackStyleId StyleId { get; }
    /// <summary>
    /// HasTarget defaults to false. When it is false, TargetX and TargetZ keep their 0 defaults and
    /// do not mark a real point.
    /// </summary>
    public bool HasTarget { get; }
    public float TargetX { get; }
    public float TargetZ { get; }

    public int SourceEntityId => PlayerId;
}

public sealed class MeleeAttackModifierCommand : IOrderedCommand
{
    public MeleeAttackModifierCommand(int tick, int playerId, AttackModifierId modifier, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        Modifier = modifier;
        CommandId = commandId;
    }

    public int Tick { get; }

    public int PlayerId { get; }

    public AttackModifierId Modifier { get; }

    public int CommandId { get; }

    public int SourceEntityId => PlayerId;
}
