
namespace BrileTec.Simulation.Combat;

/// <summary>
/// Ranged draw/release timing, damage scaling, and projectile flight parameters for one bow style.
/// </summary>
public readonly record struct BowShotStyle(
    AttackStyleId Id,
    int MaxDrawTicks,
    int MinDrawTicks,
    float EarlyReleaseLimit,
    float DamageScaleAtTap,
    float DamageScaleAtFull,
    float ProjectileSpeed,
    float SpreadRadians,
    int LifetimeTicks,
    int StrikeTicks,
    int RecoveryTicks,
    float DrawMoveSpeedScale,
    float MovingDrainFactor);
