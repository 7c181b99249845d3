/*
 * Presets of melee attack styles, each an immutable AttackStyle built once when the class is first
 * used: shape kind, length and width multipliers, offset bias, forward and lateral impulse scales,
 * damage scale and an optional telegraph hint string. Get maps an AttackStyleId to its preset, so
 * lookups by id and direct property access yield the same shared instance. WeaponShapeEntry pairs
 * a base MeleeWeaponShape with the style ids it allows, plus default primary and secondary
 * positions into that list.
 */
using System.Collections.Generic;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// Catalog of melee attack sub-styles — each defines the swept envelope, range,
/// stamina cost, and posture rendering.
/// </summary>
public static class AttackStyleCatalog
{
    /// <summary>
    /// Ids with no arm here, such as a value cast from an out-of-range integer, fall back to Slash
    /// instead of throwing, so callers always receive a non-null preset.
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
    /// Widest envelope in the catalog (width 2.0 against length 0.55), with lateral impulse 1.15
    /// exceeding forward 0.65, so hits push sideways more than back; it also serves as the fallback
    /// style.
    /// </summary>
    public static AttackStyle Slash { get; } = new(
        AttackStyleId.Slash, "Slash",
        MeleeShapeKind.Capsule,
        LengthMultiplier: 0.55f, WidthMultiplier: 2.0f,
        OffsetBias: -0.03f,
        ImpulseForwardScale: 0.65f, ImpulseLateralScale: 1.15f,
        DamageScale: 1.0f,
        TelegraphHint: null);

    /// <summary>
    /// Neutral baseline: every scale is 1 and there is no offset, only length is raised to 1.05.
    /// </summary>
    public static AttackStyle Standard { get; } = new(
        AttackStyleId.Standard, "Standard",
        MeleeShapeKind.Capsule,
        LengthMultiplier: 1.05f, WidthMultiplier: 1.0f,
        OffsetBias: 0f,
        ImpulseForwardScale: 1f, ImpulseLateralScale: 1f,
        DamageScale: 1f,
        TelegraphHint: null);

    /// <summary>
    /// Thrust, Lunge and Skewer share the thin-long hint: length at least 1.45, width at most 0.55,
    /// positive offset, and forward impulse several times lateral.
    /// </summary>
    public static AttackStyle Thrust { get; } = new(
        AttackStyleId.Thrust, "Thrust",
        MeleeShapeKind.Capsule,
        LengthMultiplier: 1.55f, WidthMultiplier: 0.55f,
        OffsetBias: 0.2f,
        ImpulseForwardScale: 1.35f, ImpulseLateralScale: 0.4f,
        DamageScale: 1.25f,
        TelegraphHint: "thin-long");

    /// <summary>
    /// The only Trapezoid shape here; its 1.4 damage is the highest among the wide-arc styles.
    /// </summary>
    public static AttackStyle Cleave { get; } = new(
        AttackStyleId.Cleave, "Cleave",
        MeleeShapeKind.Trapezoid,
        LengthMultiplier: 1.02f, WidthMultiplier: 1.45f,
        OffsetBias: 0.05f,
        ImpulseForwardScale: 1.05f, ImpulseLateralScale: 1.05f,
        DamageScale: 1.4f,
        TelegraphHint: "wide-arc");

    /// <summary>
    /// Shares the wide-arc hint with Cleave but keeps a Capsule shape and deals 0.8 damage.
    /// </summary>
    public static AttackStyle Sweep { get; } = new(
        AttackStyleId.Sweep, "Sweep",
        MeleeShapeKind.Capsule,
        LengthMultiplier: 0.85f, WidthMultiplier: 1.4f,
        OffsetBias: 0f,
        ImpulseForwardScale: 0.45f, ImpulseLateralScale: 1.3f,
        DamageScale: 0.8f,
        TelegraphHint: "wide-arc");

    /// <summary>
    /// The only style using the ring hint.
    /// </summary>
    public static AttackStyle Spin { get; } = new(
        AttackStyleId.Spin, "Spin",
        MeleeShapeKind.Capsule,
        LengthMultiplier: 0.7f, WidthMultiplier: 1.5f,
        OffsetBias: -0.05f,
        ImpulseForwardScale: 0.8f, ImpulseLateralScale: 1.4f,
        DamageScale: 0.9f,
        TelegraphHint: "ring");

    /// <summary>
    /// Lowest damage scale in the catalog (0.6); its display name differs from its id.
    /// </summary>
    public static AttackStyle Pommel { get; } = new(
        AttackStyleId.Pommel, "Pommel Bash",
        MeleeShapeKind.Capsule,
        LengthMultiplier: 0.72f, WidthMultiplier: 1.15f,
        OffsetBias: -0.05f,
        ImpulseForwardScale: 1.1f, ImpulseLateralScale: 0.3f,
        DamageScale: 0.6f,
        TelegraphHint: null);

    public static AttackStyle Lunge { get; } = new(
        AttackStyleId.Lunge, "Lunge",
        MeleeShapeKind.Capsule,
        LengthMultiplier: 1.65f, WidthMultiplier: 0.55f,
        OffsetBias: 0.26f,
        ImpulseForwardScale: 1.55f, ImpulseLateralScale: 0.25f,
        DamageScale: 1.3f,
        TelegraphHint: "thin-long");

    /// <summary>
    /// Highest damage scale in the catalog (1.5).
    /// </summary>
    public static AttackStyle Skewer { get; } = new(
        AttackStyleId.Skewer, "Overhead Skewer",
        MeleeShapeKind.Capsule,
        LengthMultiplier: 1.45f, WidthMultiplier: 0.5f,
        OffsetBias: 0.18f,
        ImpulseForwardScale: 1.45f, ImpulseLateralScale: 0.2f,
        DamageScale: 1.5f,
        TelegraphHint: "thin-long");

    /// <summary>
    /// The only Radial shape; its lateral impulse of 1.5 is the largest here.
    /// </summary>
    public static AttackStyle Plunge { get; } = new(
        AttackStyleId.Plunge, "Plunge",
        MeleeShapeKind.Radial,
        LengthMultiplier: 0.55f, WidthMultiplier: 1.3f,
        OffsetBias: 0f,
        ImpulseForwardScale: 1.3f, ImpulseLateralScale: 1.5f,
        DamageScale: 1.4f,
        TelegraphHint: "plunge");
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
