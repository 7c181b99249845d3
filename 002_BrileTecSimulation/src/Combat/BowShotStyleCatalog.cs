namespace BrileTec.Simulation.Combat;

/// <summary>
/// Catalog of the bow weapon-mode styles (one per <c>AttackStyleId.Bow*</c>
/// value). A style bundles the projectile stats a bow equipped in that mode
/// fires (damage, speed, size, spread, tracking reach) plus the animation-side
/// stats (duration, windup, event time) and the on-hit effects (hit stun,
/// knockback), so the two can't drift apart.
///
/// ADDING A NEW BOW MODE (e.g. a charged shot): add a <see cref="BowShotStyle"/>
/// instance below, then map its <c>AttackStyleId</c> to it in <see cref="Get"/>.
/// </summary>
public static class BowShotStyleCatalog
{
    /// <summary>Resolves the style for a bow-mode id (Shot when the id isn't recognized).</summary>
    public static BowShotStyle Get(AttackStyleId id)
    {
        // Any id that is not BowPrecise or BowRapid resolves to Shot, including ids that are not
        // bow modes at all, so Get never fails; callers that must reject non-bow ids have to check
        // IsBowStyle first. A new mode left out of this switch silently fires with Shot's stats.
        // IsBowStyle relies on BowShot through BowRapid being a contiguous range of enum values,
        // so a new mode declared outside that range is not counted as a bow mode.
        return id switch
        {
            AttackStyleId.BowPrecise => Precise,
            AttackStyleId.BowRapid => Rapid,
            _ => Shot,
        };
    }

    /// <summary>True when the id is one of the bow modes.</summary>
    public static bool IsBowStyle(AttackStyleId id)
        => id >= AttackStyleId.BowShot && id <= AttackStyleId.BowRapid;

    /// <summary>Standard bow: the neutral baseline.</summary>
    public static readonly BowShotStyle Shot = new BowShotStyle
    (
        id: AttackStyleId.BowShot,
        damage: 35,
        speed: 6,
        trackingRange: 25.0f,
        arrowScale: 0.6f, arrowWidth: 1.0f, arrowLength: 1.3f,
        spreadDegrees: 0.06f,
        animationDurationMs: 41,
        animationWindupMs: 2,      // quick nock
        animationEventMs: 7,
        hitStunSeconds: 0.5f,
        knockback: 0.0f
    );

    /// <summary>
    /// Drawn-string precision: more damage, faster, longer tracking reach,
    /// with some knockback.
    /// </summary>
    public static readonly BowShotStyle Precise = new BowShotStyle
    (
        id: AttackStyleId.BowPrecise,
        damage: 46,
        speed: 8,
        trackingRange: 37.0f,
        arrowScale: 0.85f, arrowWidth: 1.0f, arrowLength: 2.0f,
        spreadDegrees: 0.1f,
        animationDurationMs: 50,   // 1200 rpm
        animationWindupMs: 2,      // quick nock
        animationEventMs: 10,
        hitStunSeconds: 0.25f,
        knockback: 0.5f
    );

    /// <summary>
    /// Fast-fire: low-ish damage, very fast cycle, larger spread (less accurate).
    /// </summary>
    public static readonly BowShotStyle Rapid = new BowShotStyle
    (
        id: AttackStyleId.BowRapid,
        damage: 15,
        speed: 4,
        trackingRange: 24.0f,
        arrowScale: 0.3f, arrowWidth: 0.7f, arrowLength: 0.7f,
        spreadDegrees: 0.09f,
        animationDurationMs: 33,   // ~1800 rpm: fastest bow cycle
        animationWindupMs: 2,      // quick nock
        animationEventMs: 6,
        hitStunSeconds: 0.85f,
        knockback: 0f
    );
}
