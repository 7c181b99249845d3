using System.Collections.Generic;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// Catalog of melee attack sub-styles — each defines the swept envelope, range,
/// stamina cost, and posture rendering.
/// </summary>
public static class AttackStyleCatalog
{
    /// <summary>
    /// Any id not listed, including integers cast to AttackStyleId, resolves to Slash, so a new
    /// enum member must be added here or it silently behaves as Slash.
    /// </summary>
    public static AttackStyle Get(AttackStyleId id) => id switch
    {
        AttackStyleId.Slash => Slash,
        AttackStyleId.Thrust => Thrust,
        AttackStyleId.Cleave => Cleave,
        AttackStyleId.Sweep => Sweep,
        AttackStyleId.Spin => Spin,
        AttackStyleId.Pommel => Pommel,
        AttackStyleId.Standard => Standard,
        AttackStyleId.Lunge => Lunge,
        AttackStyleId.Skewer => Skewer,
        AttackStyleId.Plunge => Plunge,
        _ => Slash,
    };

    /// <summary>
    /// Slash is also the fallback style. Its half thickness (2.0) is far larger than its range
    /// (0.55), and its origin offset is negative, as for Spin and Pommel.
    /// </summary>
    public static AttackStyle Slash { get; } = new(
        AttackStyleId.Slash, "Slash",
        MeleeShapeKind.Capsule,
        range: 0.55f, halfThicknessM: 2.0f,
        originForwardM: -0.03f,
        staminaMult: 0.65f, visualLength: 1.15f,
        damageMult: 1.0f,
        shapeTag: null);

    /// <summary>
    /// All multipliers are 1 and the origin offset is 0, so this is the unscaled baseline.
    /// </summary>
    public static AttackStyle Standard { get; } = new(
        AttackStyleId.Standard, "Standard",
        MeleeShapeKind.Capsule,
        range: 1.05f, halfThicknessM: 1.0f,
        originForwardM: 0f,
        staminaMult: 1f, visualLength: 1f,
        damageMult: 1f,
        shapeTag: null);

    public static AttackStyle Thrust { get; } = new(
        AttackStyleId.Thrust, "Thrust",
        MeleeShapeKind.Capsule,
        range: 1.55f, halfThicknessM: 0.55f,
        originForwardM: 0.2f,
        staminaMult: 1.35f, visualLength: 0.4f,
        damageMult: 1.25f,
        shapeTag: "thin-long");

    public static AttackStyle Cleave { get; } = new(
        AttackStyleId.Cleave, "Cleave",
        MeleeShapeKind.Trapezoid,
        range: 1.02f, halfThicknessM: 1.45f,
        originForwardM: 0.05f,
        staminaMult: 1.05f, visualLength: 1.05f,
        damageMult: 1.4f,
        shapeTag: "wide-arc");

    /// <summary>
    /// Sweep has the lowest stamina multiplier in the catalogue (0.45).
    /// </summary>
    public static AttackStyle Sweep { get; } = new(
        AttackStyleId.Sweep, "Sweep",
        MeleeShapeKind.Capsule,
        range: 0.85f, halfThicknessM: 1.4f,
        originForwardM: 0f,
        staminaMult: 0.45f, visualLength: 1.3f,
        damageMult: 0.8f,
        shapeTag: "wide-arc");

    public static AttackStyle Spin { get; } = new(
        AttackStyleId.Spin, "Spin",
        MeleeShapeKind.Capsule,
        range: 0.7f, halfThicknessM: 1.5f,
        originForwardM: -0.05f,
        staminaMult: 0.8f, visualLength: 1.4f,
        damageMult: 0.9f,
        shapeTag: "ring");

    public static AttackStyle Pommel { get; } = new(
        AttackStyleId.Pommel, "Pommel Bash",
        MeleeShapeKind.Capsule,
        range: 0.72f, halfThicknessM: 1.15f,
        originForwardM: -0.05f,
        staminaMult: 1.1f, visualLength: 0.3f,
        damageMult: 0.6f,
        shapeTag: null);

    /// <summary>
    /// The "thin-long" styles pair the narrowest half thickness (0.5–0.55) with the longest ranges
    /// (1.45–1.65). Lunge has both the longest range and the highest stamina multiplier (1.55).
    /// </summary>
    public static AttackStyle Lunge { get; } = new(
        AttackStyleId.Lunge, "Lunge",
        MeleeShapeKind.Capsule,
        range: 1.65f, halfThicknessM: 0.55f,
        originForwardM: 0.26f,
        staminaMult: 1.55f, visualLength: 0.25f,
        damageMult: 1.3f,
        shapeTag: "thin-long");

    public static AttackStyle Skewer { get; } = new(
        AttackStyleId.Skewer, "Overhead Skewer",
        MeleeShapeKind.Capsule,
        range: 1.45f, halfThicknessM: 0.5f,
        originForwardM: 0.18f,
        staminaMult: 1.45f, visualLength: 0.2f,
        damageMult: 1.5f,
        shapeTag: "thin-long");

    /// <summary>
    /// Plunge is the only Radial style and Cleave the only Trapezoid; every other style uses
    /// Capsule.
    /// </summary>
    public static AttackStyle Plunge { get; } = new(
        AttackStyleId.Plunge, "Plunge",
        MeleeShapeKind.Radial,
        range: 0.55f, halfThicknessM: 1.3f,
        originForwardM: 0f,
        staminaMult: 1.3f, visualLength: 1.5f,
        damageMult: 1.4f,
        shapeTag: "plunge");
}

/// <summary>
/// A weapon template — the base shape plus the sub-styles available to it
/// and the default primary and secondary choices.
/// </summary>
public sealed record WeaponShapeEntry(
    MeleeWeaponShape BaseShape,
    IReadOnlyList<AttackStyleId> AvailableStyles,
    int DefaultPrimaryIndex,
    int DefaultSecondaryIndex);
