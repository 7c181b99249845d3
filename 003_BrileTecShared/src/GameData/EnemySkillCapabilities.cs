/*
 * Checks enemy creature definitions against a fixed vocabulary of enemy skill capabilities and
 * returns readable error messages instead of throwing. Validate checks the creature's traits, mana
 * and cutting data, then each skill slot. For each slot it looks up the referenced definition,
 * runs IsSupported and MeetsWeaponRequirement against the creature's weapon, and checks the slot's
 * rank. IsSupported first checks the effect/target pair and status, then checks the numeric
 * tuning, ending with per-rank scaling through HasFiniteRankTuning. Manifest publishes the same
 * pairs and statuses that IsSupported accepts.
 */
using System;
using System.Collections.Generic;
using CombatCore.Attacks;
using CombatCore.Damage;
using CombatCore.Skills;
using CombatCore.Status;

namespace BrileTec.Shared.GameData {
public static class EnemySkillCapabilities {
    /// <summary>
    /// Caps the number of entries in a creature's skill list.
    /// </summary>
    public const int MaximumSlots = 4;
    /// <summary>
    /// Caps both a skill's MaxLevel and the rank a creature slot may request.
    /// </summary>
    public const int MaximumRank = 4;
    public const float RecoverySeconds = 0.3f;

    /// <summary>
    /// The published vocabulary (manifest v4): exactly the effect/target pairs and statuses that
    /// IsSupported accepts, so keep the two in step. Enemy skills are paid from creature mana.
    /// </summary>
    public static EnemySkillCapabilityManifest Manifest { get; } = new(
        4, MaximumSlots, MaximumRank, "mana", RecoverySeconds,
        new EnemySkillEffectCapability[]
        {
            new(SkillEffectType.Arrow, SkillTargetMode.Direction),
            new(SkillEffectType.Charge, SkillTargetMode.Direction),
            new(SkillEffectType.Explosion, SkillTargetMode.Point),
            new(SkillEffectType.Blink, SkillTargetMode.Point),
            new(SkillEffectType.WebArea, SkillTargetMode.Point),
            new(SkillEffectType.Speed, SkillTargetMode.Self),
            new(SkillEffectType.HealingArea, SkillTargetMode.Self),
            new(SkillEffectType.ProtectiveArea, SkillTargetMode.Self),
            new(SkillEffectType.Guard, SkillTargetMode.Self),
            new(SkillEffectType.RepulsionAura, SkillTargetMode.Self),
            new(SkillEffectType.Remedy, SkillTargetMode.Self),
        },
        new[]
        {
            StatusEffectType.None, StatusEffectType.Raid, StatusEffectType.Strength,
            StatusEffectType.Shield, StatusEffectType.Speed, StatusEffectType.Stop,
        });

    // Enemies have no actual character job, class tree or acquired skill state.
    // Keep that boundary explicit here instead of accidentally reusing the
    // player-facing active-skill predicate for their manifest validation.
    public static bool IsSupported(SkillDefinition skill) {
        // First stage: the skill must be an active, non-toggle skill with an allowed effect/target
        // pair and status. For example, Explosion with a Direction target falls to false, and so
        // does any effect not listed here. The trailing "is ... or ..." pattern applies only to
        // StatusEffect.
        bool supported = skill.Kind == SkillKind.Active
            && !skill.IsToggle
            && skill.EffectType switch {
                SkillEffectType.Arrow or SkillEffectType.Charge
                    => skill.TargetMode == SkillTargetMode.Direction,
                SkillEffectType.Explosion or SkillEffectType.Blink
                    or SkillEffectType.WebArea
                    => skill.TargetMode == SkillTargetMode.Point,
                SkillEffectType.Speed or SkillEffectType.HealingArea
                    or SkillEffectType.ProtectiveArea or SkillEffectType.Guard
                    or SkillEffectType.RepulsionAura or SkillEffectType.Remedy
                    => skill.TargetMode == SkillTargetMode.Self,
                // Laser still requires a locked chain/projectile implementation.
                _ => false
            } && skill.StatusEffect is StatusEffectType.None
                or StatusEffectType.Raid or StatusEffectType.Strength
                or StatusEffectType.Shield or StatusEffectType.Speed
                or StatusEffectType.Stop;
        // Second stage: the enum fields must hold defined values and every tuning number must be
        // finite. Most must also be nonnegative, and Range must be strictly positive. A skill with
        // MaxLevel 5 fails because MaximumRank is 4. A RepulsionAura with a 2-second duration
        // fails the 3 to 8 second window.
        return supported
            && Enum.IsDefined<SkillWeaponRequirement>(skill.WeaponRequirement)
            && Enum.IsDefined<DamageType>(skill.DamageType)
            && Enum.IsDefined<SkillLevelProfile>(skill.LevelProfile)
            && Enum.IsDefined<StatusEffectStackMode>(skill.EffectStackMode)
            && skill.MaxLevel is >= 1 and <= MaximumRank
            && FiniteNonnegative(skill.RecoverySeconds)
            && FiniteNonnegative(skill.CastTimeSeconds)
            && FiniteNonnegative(skill.CooldownSeconds)
            && FiniteNonnegative(skill.ManaCost)
            && (skill.EffectType != SkillEffectType.RepulsionAura
                || skill.DurationSeconds is >= 3f and <= 8f)
            && FiniteNonnegative(skill.Damage)
            && FiniteNonnegative(skill.Radius)
            && float.IsFinite(skill.Range)
            && skill.Range > 0f
            && FiniteNonnegative(skill.DurationSeconds)
            && FiniteNonnegative(skill.EffectMagnitude)
            && skill.EffectMaxStacks >= 1
            && skill.MaximumTargets is >= 1 and <= 16
            && FiniteNonnegative(skill.HealingMagicCoefficient)
            && HasFiniteRankTuning(skill);
    }

    public static bool MeetsWeaponRequirement(
        WeaponType weapon, SkillWeaponRequirement requirement) {
        // None accepts any weapon, including WeaponType.None. Ranged accepts only a bow, and Melee
        // accepts any weapon except none and bow. Any undefined requirement value fails.
        return requirement switch {
            SkillWeaponRequirement.None => true,
            SkillWeaponRequirement.Ranged => weapon == WeaponType.Bow,
            SkillWeaponRequirement.Melee => weapon != WeaponType.None
                && weapon != WeaponType.Bow,
            _ => false
        };
    }

    public static IReadOnlyList<string> Validate(
        CreatureDefinition creature,
        IReadOnlyDictionary<int, SkillDefinition> skills) {
        // Errors accumulate so one call reports every problem. An empty list means the creature
        // passed.
        var errors = new List<string>();
        if (creature.Traits?.IsValid != true) errors.Add(
            $"Creature {creature.Id} requires Strength, Defence, Agility and Magic tiers I-III.");
        if (creature.Mana == null || !float.IsFinite(creature.Mana.Maximum)
            || creature.Mana.Maximum < 0f || !float.IsFinite(creature.Mana.RegenerationPerSecond)
            || creature.Mana.RegenerationPerSecond < 0f) errors.Add(
            $"Creature {creature.Id} requires finite nonnegative mana capacity and regeneration.");
        if (creature.Cutting?.IsValid != true) errors.Add(
            $"Creature {creature.Id} cutting base chance must be 8-12%.");
        // A null skill list leaves nothing to iterate, so the method returns early but keeps any
        // creature-level messages already added.
        if (creature.Skills == null) {
            errors.Add($"Creature {creature.Id} skills must be an array; use [] for no skills.");
            return errors;
        }
        // An oversized list is reported, but every slot is still checked.
        if (creature.Skills.Count > MaximumSlots) errors.Add(
            $"Creature {creature.Id} supports at most {MaximumSlots} skill slots.");
        // Tracks skill IDs already seen. Each repeat adds its own message, and the repeated slot
        // is still validated.
        var seen = new HashSet<int>();
        foreach (var slot in creature.Skills) {
            if (slot == null) {
                errors.Add($"Creature {creature.Id} contains a null skill slot.");
                continue;
            }
            if (!seen.Add(slot.SkillId)) errors.Add(
                $"Creature {creature.Id} repeats skill {slot.SkillId}.");
            if (slot.SkillId <= 0) errors.Add(
                $"Creature {creature.Id} skill IDs must be positive.");
            if (!float.IsFinite(slot.Weight) || slot.Weight <= 0f) errors.Add(
                $"Creature {creature.Id} skill {slot.SkillId} weight must be finite and positive.");
            // The remaining checks need the skill definition, so a missing ID skips them for that
            // slot.
            if (!skills.TryGetValue(slot.SkillId, out var skill)) {
                errors.Add($"Creature {creature.Id} references missing skill {slot.SkillId}.");
                continue;
            }
            if (!IsSupported(skill)) errors.Add(
                $"Creature {creature.Id} skill {slot.SkillId} is unsupported; use an active effect/target pair from enemy capability manifest v4 with a supported status and finite tuning.");
            // The rank must fit both the skill's own MaxLevel and MaximumRank. For example, a
            // skill with MaxLevel 3 requested at rank 4 is rejected.
            if (slot.Level < 1 || slot.Level > skill.MaxLevel || slot.Level > MaximumRank)
                errors.Add($"Creature {creature.Id} skill {slot.SkillId} has invalid rank {slot.Level}.");
            if (!MeetsWeaponRequirement(creature.WeaponType, skill.WeaponRequirement))
                errors.Add(
                    $"Creature {creature.Id} weapon does not meet skill {slot.SkillId} requirement {skill.WeaponRequirement}.");
        }
        return errors;
    }

    /// <summary>
    /// NaN and both infinities fail float.IsFinite, so they are rejected along with negatives.
    /// </summary>
    private static bool FiniteNonnegative(float value) =>
        float.IsFinite(value) && value >= 0f;

    /// <summary>
    /// Applies the profile's power, area and duration factors at every rank from 1 to MaxLevel and
    /// checks that each scaled value stays finite. Range and radius are also squared, so a scaled
    /// range of 1e20 is rejected because its square exceeds float's maximum of about 3.4e38.
    /// IsSupported checks MaxLevel before calling this, so the loop runs at least once there.
    /// </summary>
    private static bool HasFiniteRankTuning(SkillDefinition skill) {
        for (int rank = 1; rank <= skill.MaxLevel; rank++) {
            float power = SkillLevelScaling.Power(skill.LevelProfile, rank);
            float area = SkillLevelScaling.Area(skill.LevelProfile, rank);
            float range = skill.Range * area;
            float radius = skill.Radius * area;
            if (!float.IsFinite(skill.Damage * power)
                || !float.IsFinite(skill.EffectMagnitude * power)
                || !float.IsFinite(skill.DurationSeconds * SkillLevelScaling.Duration(skill.LevelProfile, rank))
                || !float.IsFinite(range * range) || !float.IsFinite(radius * radius))
                return false;
        }
        return true;
    }
}
}
