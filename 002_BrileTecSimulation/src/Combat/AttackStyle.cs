namespace BrileTec.Simulation.Combat;

/// <summary>
/// Maps an AttackStyleId to its telegraph profile (kept apart from the AttackStyle
/// record so the switch can be tested on its own).
/// </summary>
public static class AttackTelegraphProfileExtensions
{
    /// <summary>
    /// Ids without a case, such as an integer cast to AttackStyleId, resolve to the Slash profile
    /// instead of throwing.
    /// </summary>
    public static AttackTelegraphProfile Resolve(this AttackStyleId id) => id switch
    {
        AttackStyleId.Slash => AttackTelegraphProfile.LateralSweep,
        AttackStyleId.Thrust => AttackTelegraphProfile.ForwardStab,
        AttackStyleId.Cleave => AttackTelegraphProfile.HeavyChop,
        AttackStyleId.Sweep => AttackTelegraphProfile.WideArc,
        AttackStyleId.Spin => AttackTelegraphProfile.Encircle,
        AttackStyleId.Pommel => AttackTelegraphProfile.ShortPop,
        AttackStyleId.Standard => AttackTelegraphProfile.MediumSwing,
        AttackStyleId.Lunge => AttackTelegraphProfile.PolearmDrive,
        AttackStyleId.Skewer => AttackTelegraphProfile.SpearOverhead,
        AttackStyleId.Plunge => AttackTelegraphProfile.GroundPlunge,
        _ => AttackTelegraphProfile.LateralSweep // safe fallback
    };
}

/// <summary>
/// Declarative attack style overlay (Carmack "rules as data"; Yee parameterization).
/// Multipliers are applied on top of the weapon's shape and scalar baselines.
/// </summary>
public readonly record struct AttackStyle(
    AttackStyleId Id,
    string DisplayName,
    MeleeShapeKind Kind,
    float LengthMultiplier,
    float WidthMultiplier,
    float OffsetBias,
    float ImpulseForwardScale,
    float ImpulseLateralScale,
    float DamageScale = 1f,
    string? TelegraphHint = null)
{
    /// <summary>
    /// Apply the style to a weapon shape, producing a style-mutated shape.
    /// </summary>
    public MeleeWeaponShape ApplyTo(in MeleeWeaponShape baseShape)
    {
        // Length is held to 0.4-2.5x and width to 0.2-2.5x of the weapon; for example, a 1.2 m
        // length with multiplier 3 becomes 3.0 m. OffsetBias is added unclamped and Kind replaces
        // the weapon's kind. Other shape fields pass through, and the impulse and damage scales
        // are not applied here.
        var lengthMul = Clamp(LengthMultiplier, 0.4f, 2.5f);
        var widthMul = Clamp(WidthMultiplier, 0.2f, 2.5f);
        return baseShape with
        {
            Length = baseShape.Length * lengthMul,
            Width = baseShape.Width * widthMul,
            Offset = baseShape.Offset + OffsetBias,
            Kind = Kind
        };
    }

    /// <summary>
    /// A NaN multiplier fails both comparisons and is returned unchanged.
    /// </summary>
    private static float Clamp(float v, float lo, float hi)
        => v < lo ? lo : (v > hi ? hi : v);

    /// <summary>
    /// Identity style (no multiplier impact). Used when an equipment
    /// asset references an unknown style id; downstream code can swap to another style later.
    /// </summary>
    public static AttackStyle Identity(AttackStyleId id, string displayName, MeleeShapeKind kind)
        => new(
            id,
            displayName,
            kind,
            LengthMultiplier: 1f,
            WidthMultiplier: 1f,
            OffsetBias: 0f,
            ImpulseForwardScale: 1f,
            ImpulseLateralScale: 1f,
            DamageScale: 1f);
}
