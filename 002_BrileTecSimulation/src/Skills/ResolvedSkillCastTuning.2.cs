/*
 * Resolves the values one skill cast uses from the skill definition, the learned rank, god mode,
 * the caster's class and whether the staff cooldown applies, and returns them as one immutable
 * record. Rank is clamped to the skill's maximum, which is itself held to 1..4, and god mode
 * raises it to that maximum. Level-profile scaling turns the rank into power, area, duration and
 * cooldown factors. A matching class adds bounded output, duration and cooldown multipliers. The
 * three-argument overload passes no class and no staff cooldown, so it never applies a class
 * bonus.
 */
using System;
using CombatCore.Skills;
using CombatCore.Status;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.Skills;

/// <summary>
/// Immutable cast values for one learned rank and caster state.
/// Creation never changes the learned rank or charged MP.
/// </summary>
public readonly record struct ResolvedSkillCastTuning(
    int EffectiveRank,
    float Power,
    float Radius,
    float Range,
    float DurationSeconds,
    float CooldownSeconds,
    float EffectMagnitude,
    float DamageOutputMultiplier,
    float HealingOutputMultiplier,
    float EffectOutputMultiplier)
{
    public const float MatchingClassOutputMultiplier = 1.10f;
    public const float MatchingClassDurationMultiplier = 1.10f;
    public const float MatchingClassCooldownMultiplier = 0.90f;

    public static ResolvedSkillCastTuning Resolve(
        SkillDefinition skill,
        int learnedLevel,
        bool godModeActive)
        => Resolve(skill, learnedLevel, godModeActive, null, false);

    public static ResolvedSkillCastTuning Resolve(
        SkillDefinition skill,
        int learnedLevel,
        bool godModeActive,
        string? characterClassId,
        bool staffCooldownActive = false)
    {
        ArgumentNullException.ThrowIfNull(skill);

        // Example: MaxLevel 6 with learnedLevel 0 gives maxLevel 4 and storedLevel 1, so
        // out-of-range data still yields a usable rank.
        var maxLevel = Math.Clamp(skill.MaxLevel, 1, 4);
        var storedLevel = Math.Clamp(learnedLevel, 1, maxLevel);
        var effectiveRank = godModeActive ? maxLevel : storedLevel;
        var power = SkillLevelScaling.Power(skill.LevelProfile, effectiveRank);
        var areaScale = SkillLevelScaling.Area(skill.LevelProfile, effectiveRank);
        var godBonus = godModeActive ? 1.30f : 1f;

        // A class matches when the discipline enum's name equals the class id, ignoring case; a
        // discipline of None or a blank id never matches.
        var matchingClass = skill.Discipline != SkillDiscipline.None &&
                            !string.IsNullOrWhiteSpace(characterClassId) &&
                            string.Equals(
                                skill.Discipline.ToString(),
                                characterClassId,
                                StringComparison.OrdinalIgnoreCase);

        // Skill rank remains the primary power input; class fit is a bounded bonus.
        var classOutputMultiplier = matchingClass ? MatchingClassOutputMultiplier : 1f;
        var classDurationMultiplier = matchingClass ? MatchingClassDurationMultiplier : 1f;
        var classCooldownMultiplier = matchingClass ? MatchingClassCooldownMultiplier : 1f;

        var cooldownSeconds = MathF.Max(
            0f,
            skill.CooldownSeconds *
            SkillLevelScaling.Cooldown(skill.LevelProfile, effectiveRank) *
            classCooldownMultiplier);

        // Staff presses are rate-limited; slash speed therefore shortens recovery.
        var cooldownSpeed = MathF.Max(
            godModeActive ? 4f : 1f,
            staffCooldownActive ? SkillTuning.StaffCooldownSpeedMultiplier : 1f);
        // The speed is the larger of god mode's 4 and the staff multiplier, never their product.
        // Example: an 8 s cooldown under god mode becomes 2 s. A zero cooldown is left untouched.
        if (cooldownSpeed > 1f && cooldownSeconds > 0f)
            cooldownSeconds /= cooldownSpeed;

        var offensiveDebuffSkill = skill.EffectType == SkillEffectType.EnemyDebuff ||
                                   skill.StatusEffect is
                                       StatusEffectType.EnemyAttackDown or
                                       StatusEffectType.EnemyDefenseDown;
        // Burn is counted here only so that its magnitude skips the class bonus in the branch
        // below.
        var defenseOnlyDebuffSkill = offensiveDebuffSkill ||
                                     skill.StatusEffect == StatusEffectType.Burn;

        var effectMagnitude = 0f;
        if (skill.StatusEffect == StatusEffectType.Slow)
        {
            var classMagnitudeMultiplier = matchingClass ? MatchingClassOutputMultiplier : 1f;
            // For Slow, the result is the speed that remains, not the amount removed. Example:
            // base 0.7, power 1.5 and a matching class give a slow of 0.3 × 1.5 × 1.1 = 0.495, so
            // the result is 0.505. The clamp keeps the result within 0..1.
            var slowByRank = (1f - skill.EffectMagnitude) * power * classMagnitudeMultiplier;
            var slowAmount = Math.Clamp(slowByRank, 0f, 1f);
            effectMagnitude = 1f - slowAmount;
        }
        else
        {
            effectMagnitude = MathF.Max(0f, skill.EffectMagnitude * power);
            if (matchingClass && !defenseOnlyDebuffSkill)
                effectMagnitude *= MatchingClassOutputMultiplier;
        }

        // Radius and range get god mode's 1.30 bonus, but power does not. All three output
        // multipliers receive the same class value.
        return new ResolvedSkillCastTuning(
            effectiveRank,
            MathF.Max(0f, skill.Damage * power),
            MathF.Max(0f, skill.Radius * areaScale * godBonus),
            MathF.Max(0f, skill.Range * areaScale * godBonus),
            MathF.Max(0f, skill.DurationSeconds *
                          SkillLevelScaling.Duration(skill.LevelProfile, effectiveRank) *
                          classDurationMultiplier),
            cooldownSeconds,
            effectMagnitude,
            classOutputMultiplier,
            classOutputMultiplier,
            classOutputMultiplier);
    }
}
