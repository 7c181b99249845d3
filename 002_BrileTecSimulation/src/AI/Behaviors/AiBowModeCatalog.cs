using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.AI.Behaviors;

internal static class AiBowModeCatalog
{
    /// <summary>Normal leaves every shot value unscaled.</summary>
    public static readonly AiBowMode Normal = new(AttackStyleId.BowShot, 1f, 1f, 1f, 1f, 1f);
    public const float VolleyRangeScale = 1.5f;
    public const float RapidRangeFraction = 0.5f;

    /// <summary>
    /// Past rangedRange picks Volley and under half of it picks Rapid. With rangedRange 20, that is
    /// Volley above 20, Rapid below 10, and Normal from 10 to 20 inclusive.
    /// </summary>
    public static AiBowMode Select(float distance, float rangedRange) =>
        distance > rangedRange
            ? Volley
            : distance < rangedRange * RapidRangeFraction
                ? Rapid
                : Normal;

    /// <summary>
    /// Maps a style back to its mode. Any style without its own entry gets Normal.
    /// </summary>
    public static AiBowMode Get(AttackStyleId style) => style switch
    {
        AttackStyleId.BowPrecise => Volley,
        AttackStyleId.BowRapid => Rapid,
        _ => Normal,
    };

    /// <summary>Long range: more reach, a faster and longer-lived arrow, less damage and a slower cooldown.</summary>
    public static readonly AiBowMode Volley = new(
        AttackStyleId.BowPrecise,
        RangeScale: 1.5f,
        SpeedScale: 1.25f,
        LifetimeScale: 1.2f,
        DamageScale: 0.8f,
        CooldownScale: 1.5f);

    /// <summary>Closing range: a shorter projectile lifetime, less damage and a quicker cooldown.</summary>
    public static readonly AiBowMode Rapid = new(
        AttackStyleId.BowRapid,
        RangeScale: 1f,
        SpeedScale: 1f,
        LifetimeScale: 0.6f,
        DamageScale: 0.7f,
        CooldownScale: 0.6f);
}
