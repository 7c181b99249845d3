
/*
 * Bundles the damage request, both sides' combat stats and tuning values for one damage evaluation
 * into one immutable value; the multipliers default to 1 and the protection reduction to 0.
 */
namespace BrileTec.Simulation.Combat;

public readonly record struct DamageEvaluationInputs(
    DamageRequest Request,
    CombatStatsComponent SourceStats,
    CombatStatsComponent TargetStats,
    float ArmorHalfReductionConstant,
    float SourceStatusMultiplier = 1f,
    float TargetStatusMultiplier = 1f,
    float ChannelDamageMultiplier = 1f,
    float GodModeDamageMultiplier = 1f,
    float AreaProtectionReduction = 0f);
