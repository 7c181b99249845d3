/*
 * Each bow attack style is an immutable record of draw limits, damage scaling, projectile and
 * timing values, with three fixed instances in the catalog. Get maps an attack style id to one of
 * those instances.
 */
namespace BrileTec.Simulation.Combat;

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

public static class BowShotStyleCatalog
{
    public static readonly BowShotStyle Shot = new(
        AttackStyleId.BowShot, 35, 6,
        .6f, 1, 1.3f, 25, .06f, 41, 2,
        7, .5f, 0);

    public static readonly BowShotStyle Precise = new(
        AttackStyleId.BowPrecise, 36, 8,
        .85f, 1, 2, 37, .1f, 50, 2,
        10, .25f, .5f);

    public static readonly BowShotStyle Rapid = new(
        AttackStyleId.BowRapid, 15, 4,
        .3f, .7f, .7f, 24, .09f, 33, 2,
        6, .85f, 0);

    /// <summary>
    /// Any id other than BowPrecise or BowRapid, including ids that are not bow styles, falls back
    /// to Shot.
    /// </summary>
    public static BowShotStyle Get(AttackStyleId id) => id switch
    {
        AttackStyleId.BowPrecise => Precise,
        AttackStyleId.BowRapid => Rapid,
        _ => Shot
    };

    /// <summary>
    /// Relies on enum ordering: every id whose numeric value lies between BowShot and BowRapid
    /// inclusive counts as a bow style.
    /// </summary>
    public static bool IsBowStyle(AttackStyleId id) => id is >= AttackStyleId.BowShot and <= AttackStyleId.BowRapid;
}
