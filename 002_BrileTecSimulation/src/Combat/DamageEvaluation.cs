/*
 * Calculates the damage of one hit as a pure function of the request, source and target stats and
 * a precomputed critical roll. Outgoing damage goes through stat scaling, output and critical
 * multipliers, then target resistance, reductions and external multipliers. A reflected amount is
 * derived before the minimum of 1 and area protection are applied. The result carries total,
 * applied, reflected and critical values.
 */
using BrileTec.Shared.Simulation;
using BrileTec.Simulation.World;
using CombatCore.Damage;
using CombatCore.Determinism;

namespace BrileTec.Simulation.Combat;

public static class DamageEvaluation
{
    public static DamageResolution EvaluateDamage(
        in DamageEvaluationInputs inputs, bool criticalOutcome)
    {
        DamageRequest request = inputs.Request;
        float outgoingDamage = request.BaseDamage;
        // Only the Default mode is resolved from the damage type; an explicit mode is used as
        // given.
        DamageScalingMode resolvedScaling = request.ScalingMode == DamageScalingMode.Default
            ? ResolveDefaultScalingMode(request.DamageType)
            : request.ScalingMode;
        // With no scaling, the stat bonus, amplification and source status multiplier are all
        // skipped.
        if (resolvedScaling != DamageScalingMode.None)
        {
            outgoingDamage += resolvedScaling == DamageScalingMode.Attack
                ? inputs.SourceStats.Attack
                : inputs.SourceStats.MagicPower;
            outgoingDamage *= 1f + inputs.SourceStats.DamageAmplification;
            outgoingDamage *= inputs.SourceStatusMultiplier;
        }
        // NaN or infinite multipliers fall back to 1, and negative ones clamp to 0.
        float sourceOutput = float.IsFinite(request.SourceOutputMultiplier)
            ? MathF.Max(0f, request.SourceOutputMultiplier) : 1f;
        outgoingDamage *= sourceOutput;
        bool damageWasCritical = request.CanCrit && criticalOutcome;
        if (damageWasCritical) outgoingDamage *= inputs.SourceStats.CriticalMultiplier;

        // Physical and magic defence are reduced by penetration and then put through the armor
        // curve; for example, armor 100 with penetration .2 gives 80, and a half-reduction
        // constant of 80 gives .5 resistance. Other types use their own resistance, clamped to 0
        // to 1.
        float resistance = request.DamageType switch
        {
            DamageType.Physical =>
                ArmorToResistance(inputs.TargetStats.Defense * (1f - inputs.SourceStats.ArmorPenetration),
                    inputs.ArmorHalfReductionConstant),
            DamageType.Magic =>
                ArmorToResistance(inputs.TargetStats.MagicResistance * (1f - inputs.SourceStats.SpellPenetration),
                    inputs.ArmorHalfReductionConstant),
            _ => DeterministicMathPolicy.Clamp01(inputs.TargetStats.GetResistance(request.DamageType))
        };
        outgoingDamage *= 1f - resistance;
        outgoingDamage *= 1f - inputs.TargetStats.DamageReduction;
        outgoingDamage *= inputs.TargetStatusMultiplier;
        outgoingDamage *= inputs.ChannelDamageMultiplier;
        outgoingDamage *= inputs.GodModeDamageMultiplier;

        // Reflection uses damage before the minimum of 1 and before area protection, and damage a
        // source does to itself never reflects.
        float? reflectedDamage = request.CanReflect &&
            inputs.TargetStats.Thorns > 0f && request.SourceId != request.TargetId
            ? outgoingDamage * inputs.TargetStats.Thorns
            : null;
        // Damage is raised to at least 1 and then converted through AuthoritativeScalar from
        // CombatCore.Determinism.
        float totalDamage = AuthoritativeScalar.FromFloat(
            MathF.Max(1f, outgoingDamage)).ToSingle();
        // Area protection scales only the applied amount; for example, total 20 with reduction .25
        // applies 15.
        float appliedDamage = totalDamage <= 0f ? totalDamage
            : totalDamage * (1f - inputs.AreaProtectionReduction);
        return new DamageResolution(totalDamage, appliedDamage, reflectedDamage, damageWasCritical);
    }

    /// <summary>Converts armor/resistance-like stats into a capped fractional defense.</summary>
    private static float ArmorToResistance(float armor, float halfReductionConstant) =>
        armor <= 0f ? 0f : armor / (armor + halfReductionConstant);

    /// <summary>
    /// Physical scales with Attack and True damage with nothing; every other type scales with
    /// MagicPower.
    /// </summary>
    internal static DamageScalingMode ResolveDefaultScalingMode(DamageType damageType)
    {
        return damageType switch
        {
            DamageType.Physical => DamageScalingMode.Attack,
            DamageType.True => DamageScalingMode.None,
            _ => DamageScalingMode.MagicPower
        };
    }
}
