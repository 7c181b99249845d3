namespace BrileTec.Simulation.AI;

/// <summary>
/// Shared balancing knobs for special creature abilities consumed by
/// <see cref="CreatureBehavior"/>: the cast geometry, the cooldown cadence,
/// and the enrage phase.
/// </summary>
public static class BossAbilityTuning
{
    /// <summary>AoE ground-slam radius around the caster, in world-space units.</summary>
    public const float GroundSlamRadius = 4.0f;

    /// <summary>Slam damage multiplier over the pack's authored attack damage.</summary>
    public const float GroundSlamDamageMultiplier = 1.5f;

    /// <summary>Max range that counts as "melee-close" for slam eligibility;
    /// beyond it the caster runs in like a normal melee attack instead of slamming.</summary>
    public const float GroundSlamCastRange = 5.5f;

    /// <summary>Health fraction at or below which the enrage phase begins.</summary>
    public const float EnragePhaseHealthFraction = 0.5f;

    /// <summary>Cooldown multiplier applied once a caster enters the enrage phase.</summary>
    public const float EnrageCooldownMultiplier = 0.6f;

    /// <summary>Movement-speed bonus magnitude during the enrage haste.</summary>
    public const float EnrageHasteMagnitude = 0.25f;

    /// <summary>Status applied to the caster when the enrage phase begins.</summary>
    public const CombatCore.Status.StatusEffectType EnrageStatusType = CombatCore.Status.StatusEffectType.Haste;

    /// <summary>Tick window of the enrage haste; at 60Hz this is 1.25 s.</summary>
    public static readonly int EnrageHasteTicks = 75;

    /// <summary>Small delay before an enraged caster can slam on its first eligible
    /// pass. After this, enraged slam cast timing follows the ability cooldown.</summary>
    public static readonly int EnrageFirstSlamDelayTicks = 22;

    /// <summary>Wind-up before the slam's damage frame, at 60Hz (0.35 s).</summary>
    public static readonly int GroundSlamWindupTicks = 21;

    /// <summary>Strike frames of the slam (0.05 s).</summary>
    public static readonly int GroundSlamStrikeTicks = 3;

    /// <summary>Recovery after the slam's damage frame (~0.18 s).</summary>
    public static readonly int GroundSlamRecoveryTicks = 11;

    /// <summary>Short repositioning pause after committing the slam (0.25 s).</summary>
    public static readonly int GroundSlamStunTicks = 15;

    /// <summary>Cast-to-cast cooldown for boss-type creatures (~2.17 s at 60Hz).</summary>
    public static readonly int BossCooldownTicks = 130;

    /// <summary>Cast-to-cast cooldown for mini-boss-type creatures (3 s at 60Hz).</summary>
    public static readonly int MiniBossCooldownTicks = 180;

    /// <summary>First-cast delay before the cooldown starts, at 60Hz (1.167 s).</summary>
    public static readonly int FirstCastDelayTicks = 70;
}
