/*
 * Computes a single hit's damage through a fixed chain: base damage plus stat scaling,
 * amplification, an output multiplier, a critical hit, the target's resistance and reduction, and
 * situational multipliers. It then derives thorns reflection, floors and quantizes the result, and
 * finally applies area protection. The caller passes in the critical outcome, so the evaluation
 * itself uses no randomness.
 */
using System;
using CombatCore.Damage;
using CombatCore.Determinism;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// The optional multipliers default to 1 and the protection to 0, so leaving them out changes
/// nothing.
/// </summary>
public readonly record struct DamageEvaluationInputs(
    DamageRequest Request,
    BrileTec.Simulation.Combat.CombatStatsComponent SourceStats,
    BrileTec.Simulation.Combat.CombatStatsComponent TargetStats,
    float ArmorHalfReductionConstant,
    float SourceStatusMultiplier = 1f,
    float TargetStatusMultiplier = 1f,
    float ChannelDamageMultiplier = 1f,
    float GodModeDamageMultiplier = 1f,
    float AreaProtectionReduction = 0f);

/// <summary>
/// Damage is DamageBeforeProtection after area protection; ReflectedBaseDamage is null when no
/// reflection applies.
/// </summary>
public readonly record struct DamageResolution(
    float DamageBeforeProtection,
    float Damage,
    float? ReflectedBaseDamage,
    bool WasCritical);

public static class DamageEvaluation
{
    public static DamageResolution EvaluateDamage(in DamageEvaluationInputs inputs, bool criticalOutcome)
    {
        var request = inputs.Request;
        float output = request.BaseDamage;
        // Default resolves by damage type: Physical scales physically, True does not scale, and
        // every other type scales magically.
        var scaling = request.ScalingMode == DamageScalingMode.Default
            ? ResolveDefaultScalingMode(request.DamageType)
            : request.ScalingMode;
        // With no scaling, the flat stat bonus, the amplification and the source status multiplier
        // are all skipped.
        if (scaling != DamageScalingMode.None)
        {
            output += scaling == DamageScalingMode.Physical
                ? inputs.SourceStats.Attack
                : inputs.SourceStats.MagicPower;
            output *= 1f + inputs.SourceStats.DamageAmplification;
            output *= inputs.SourceStatusMultiplier;
        }

        // A non-finite multiplier counts as 1, and a negative one counts as 0.
        float sourceOutputMultiplier =
            !float.IsFinite(request.SourceOutputMultiplier)
                ? 1f
                : MathF.Max(0f, request.SourceOutputMultiplier);
        output *= sourceOutputMultiplier;

        // A critical hit happens only when the request allows it and the caller's roll succeeded.
        bool critical = request.CanCrit && criticalOutcome;
        if (critical)
            output *= inputs.SourceStats.CriticalMultiplier;

        // For Physical and Magic, penetration first reduces the armour stat, which then goes
        // through the curve; other types use their own resistance clamped to 0..1.
        float resistance = request.DamageType switch
        {
            DamageType.Physical => ArmorToResistance(
                inputs.TargetStats.Defense * (1f - inputs.SourceStats.ArmorPenetration),
                inputs.ArmorHalfReductionConstant),
            DamageType.Magic => ArmorToResistance(
                inputs.TargetStats.MagicResistance * (1f - inputs.SourceStats.SpellPenetration),
                inputs.ArmorHalfReductionConstant),
            _ => DeterministicMathPolicy.Clamp01(inputs.TargetStats.GetResistance(request.DamageType)),
        };

        output *= 1f - resistance;
        output *= 1f - inputs.TargetStats.DamageReduction;
        output *= inputs.TargetStatusMultiplier;
        output *= inputs.ChannelDamageMultiplier;
        output *= inputs.GodModeDamageMultiplier;

        // Reflection uses output before the floor and area protection, and it never applies to
        // self-damage.
        float? reflected = request.CanReflect &&
            inputs.TargetStats.Thorns > 0f &&
            request.SourceId != request.TargetId
                ? output * inputs.TargetStats.Thorns
                : null;

        // The result is floored at 1, then passed through AuthoritativeScalar and back to float.
        float damageBeforeProtection =
            AuthoritativeScalar.FromFloat(MathF.Max(1f, output)).ToSingle();
        float damage = damageBeforeProtection <= 0f
            ? damageBeforeProtection
            : damageBeforeProtection * (1f - inputs.AreaProtectionReduction);
        return new DamageResolution(damageBeforeProtection,damage,reflected,critical);
    }

    /// <summary>
    /// For example, armour 50 with a constant of 50 gives 0.5; zero or negative armour gives 0.
    /// </summary>
    private static float ArmorToResistance(float armor, float halfReductionConstant)
        => armor <= 0f ? 0f : armor / (armor + halfReductionConstant);

    internal static DamageScalingMode ResolveDefaultScalingMode(DamageType damageType)
        => damageType switch
        {
            DamageType.Physical => DamageScalingMode.Physical,
            DamageType.True => DamageScalingMode.None,
            _ => DamageScalingMode.Magical,
        };
}
