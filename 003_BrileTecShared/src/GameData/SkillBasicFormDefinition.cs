/*
 * Checks and applies an optional simplified variant of a skill. Validate throws on a malformed
 * variant. For the Basic execution form only, Resolve builds an altered skill carrying the
 * variant's overrides. Without a variant, or in any other form, the given skill comes back
 * unchanged.
 */
namespace BrileTec.Shared.GameData;

using CombatCore.Damage;
using CombatCore.Status;
using System;

public sealed class SkillBasicFormDefinition
{
    public string DescriptionKey { get; set; } = string.Empty;
    public SkillBasicBehavior Behavior { get; set; }
    public DamageType DamageType { get; set; }
    public bool RemoveStatus { get; set; }
    public int? MaximumStacks { get; set; }
    public float? Range { get; set; }
    public float? Radius { get; set; }
    public float? Power { get; set; }

    /// <summary>
    /// Any set range, radius or power must be finite and non-negative, and stacks must lie in 1 to
    /// 99. A variant is refused outright on a skill that requires the loom or has Necrotic damage.
    /// </summary>
    public static void Validate(SkillDefinition skill)
    {
        SkillBasicFormDefinition? f = skill.BasicForm;
        if (f == null) return;
        bool invalid = skill.RequiresLoom ||
            !Enum.IsDefined(f.Behavior) ||
            !Enum.IsDefined(f.DamageType) ||
            f.DamageType == DamageType.Necrotic ||
            f.MaximumStacks is < 1 or > 99 ||
            IsInvalid(f.Range) ||
            IsInvalid(f.Radius) ||
            IsInvalid(f.Power);
        if (invalid) throw new ArgumentException($"Skill {skill.Id} has an invalid basic form.");

        static bool IsInvalid(float? value) =>
            value is { } number && (!float.IsFinite(number) || number < 0f);
    }

    public static SkillDefinition Resolve(
        SkillDefinition skill, SkillExecutionForm form)
    {
        if (form != SkillExecutionForm.Basic || skill.BasicForm == null) return skill;
        SkillBasicFormDefinition f = skill.BasicForm;
        // Overrides are written to the object CopyForExecution returns, not to the skill passed
        // in.
        SkillDefinition basic = skill.CopyForExecution();
        basic.DamageType = f.DamageType;
        // Damage types other than fire, poison and lightning get the neutral theme.
        basic.VisualTheme = f.DamageType switch
        { DamageType.Fire => SkillVisualTheme.Fire, DamageType.Poison => SkillVisualTheme.Poison,
          DamageType.Lightning => SkillVisualTheme.Lightning,
          _ => SkillVisualTheme.Neutral };
        if (f.RemoveStatus) basic.StatusEffect = StatusEffectType.None;
        if (f.MaximumStacks is { } stacks) basic.EffectMaxStacks = stacks;
        if (f.Range is { } range) basic.Range = range;
        if (f.Radius is { } radius) basic.Radius = radius;
        if (f.Power is { } power) basic.Damage = power;
        if (f.Behavior == SkillBasicBehavior.DressingMist)
        {
            // The basic dressing reaches a single target without healing-magic scaling.
            basic.MaximumTargets = 1;
            basic.HealingMagicCoefficient = 0f;
        }
        return basic;
    }
}
