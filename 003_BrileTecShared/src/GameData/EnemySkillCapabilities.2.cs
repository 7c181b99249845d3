/*
 * Defines which skills an enemy creature is allowed to use and checks creature skill slots against
 * that rule set. `Manifest` publishes the limits and the allowed target modes and effect types.
 * `IsSupported` and `MeetsWeaponRequirement` check a single skill. `Validate` runs every slot of a
 * creature through those checks and through the slot rules, and collects each failure as a
 * message. The constants are shared by the manifest and the checks, so a change to one of them
 * changes both.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using CombatCore.Attacks;
using CombatCore.Damage;
using CombatCore.Skills;
using CombatCore.Status;

namespace BrileTec.Shared.GameData;

/// <summary>
/// Enemy skill vocabulary and validation of creature skill slots against it.
/// </summary>
public static class EnemySkillCapabilities
{
    public const int MaximumSlots = 4;
    public const int MaximumRank = 4;
    public const float RecoverySeconds = 0.3f;

    /// <summary>
    /// Gives each of the four target modes the default range taken from the public skill-target
    /// requirements.
    /// </summary>
    public static EnemySkillCapabilityManifest Manifest { get; } = new(
        MaximumSlots, MaximumRank, RecoverySeconds, true,
        ImmutableArray.Create(
            SkillTargetSelectionCapability.ForDefaultRange(
                PublicGameCapabilities.Manifest.SkillTargetRequirements, SkillTargetMode.Unit),
            SkillTargetSelectionCapability.ForDefaultRange(
                PublicGameCapabilities.Manifest.SkillTargetRequirements, SkillTargetMode.Direction),
            SkillTargetSelectionCapability.ForDefaultRange(
                PublicGameCapabilities.Manifest.SkillTargetRequirements, SkillTargetMode.Point),
            SkillTargetSelectionCapability.ForDefaultRange(
                PublicGameCapabilities.Manifest.SkillTargetRequirements, SkillTargetMode.Self)),
        SkillEffectType.None, SkillEffectType.BasicArea, SkillEffectType.Arrow,
        SkillEffectType.Charge, SkillEffectType.Explosion, SkillEffectType.Speed,
        SkillEffectType.WebArea, SkillEffectType.Laser, SkillEffectType.ProtectiveArea);

    public static bool IsSupported(SkillDefinition skill)
    {
        // Toggles and non-active skills fail every later test, because both the target check and
        // the status check require `active`.
        bool active = skill.Kind == SkillKind.Active && !skill.IsToggle;
        // Only six effect types can pass this check, each with one target mode. Any other effect
        // type, or a mismatched target mode, fails.
        bool conventionalTarget = active && skill.EffectType switch
        {
            SkillEffectType.Arrow or SkillEffectType.Charge => skill.TargetMode == SkillTargetMode.Direction,
            SkillEffectType.Explosion or SkillEffectType.WebArea => skill.TargetMode == SkillTargetMode.Point,
            SkillEffectType.Speed or SkillEffectType.ProtectiveArea => skill.TargetMode == SkillTargetMode.Self,
            _ => false
        };
        bool supportedStatus = active && skill.StatusEffect is StatusEffectType.None or
            StatusEffectType.Burning or StatusEffectType.Frostbite or StatusEffectType.Poisoned or
            StatusEffectType.Slippery or StatusEffectType.StatBoost;
        // Range must be strictly positive, while the other tuning values may be zero. MaxLevel
        // must be between 1 and 4.
        return supportedStatus && conventionalTarget &&
               Enum.IsDefined(skill.WeaponRequirement) && Enum.IsDefined(skill.DamageType) &&
               Enum.IsDefined(skill.LevelProfile) && Enum.IsDefined(skill.EffectStackMode) &&
               skill.MaxLevel is >= 1 and <= MaximumRank &&
               FiniteNonnegative(skill.RecoverySeconds) && FiniteNonnegative(skill.CastTimeSeconds) &&
               FiniteNonnegative(skill.CooldownSeconds) && FiniteNonnegative(skill.Damage) &&
               FiniteNonnegative(skill.Radius) && float.IsFinite(skill.Range) && skill.Range > 0f &&
               FiniteNonnegative(skill.DurationSeconds) && FiniteNonnegative(skill.EffectMagnitude) &&
               skill.EffectMaxStacks >= 1 && HasFiniteRankTuning(skill);
    }

    /// <summary>
    /// Melee accepts any weapon type except Unarmed and Ranged. A requirement value not listed here
    /// is rejected.
    /// </summary>
    public static bool MeetsWeaponRequirement(WeaponType weapon, SkillWeaponRequirement requirement) => requirement switch
    {
        SkillWeaponRequirement.None => true,
        SkillWeaponRequirement.Ranged => weapon == WeaponType.Ranged,
        SkillWeaponRequirement.Melee => weapon is not WeaponType.Unarmed and not WeaponType.Ranged,
        _ => false
    };

    /// <summary>
    /// Reports every problem it finds instead of stopping at the first one. An empty result means
    /// the creature passed all checks.
    /// </summary>
    public static IReadOnlyList<string> Validate(CreatureDefinition creature,
        IReadOnlyDictionary<int, SkillDefinition> skills)
    {
        var errors = new List<string>();
        // A null list ends validation with a single error, because there are no slots to walk
        // through.
        if (creature.Skills == null)
        {
            errors.Add($"Creature {creature.Id} skills must be an array; use [] for no skills.");
            return errors;
        }
        if (creature.Skills.Count > MaximumSlots)
            errors.Add($"Creature {creature.Id} supports at most {MaximumSlots} skill slots.");
        var ids = new HashSet<int>();
        foreach (CreatureSkillSlot slot in creature.Skills)
        {
            if (slot == null) { errors.Add($"Creature {creature.Id} contains a null skill slot."); continue; }
            // Duplicates are still checked against the skill table, so a repeated ID can add
            // further errors.
            if (!ids.Add(slot.SkillId)) errors.Add($"Creature {creature.Id} repeats skill {slot.SkillId}.");
            if (slot.SkillId <= 0) errors.Add($"Creature {creature.Id} skill IDs must be positive.");
            if (!float.IsFinite(slot.Weight) || slot.Weight <= 0f) errors.Add($"Creature {creature.Id} skill {slot.SkillId} weight must be finite and positive.");
            // Skips the remaining checks for this slot, because each of them needs the skill
            // definition.
            if (!skills.TryGetValue(slot.SkillId, out SkillDefinition skill)) { errors.Add($"Creature {creature.Id} references missing skill {slot.SkillId}."); continue; }
            if (!IsSupported(skill))
                errors.Add($"Creature {creature.Id} skill {slot.SkillId} is unsupported; use an active effect/target pair from enemy capability manifest v2 with a supported status and finite tuning.");
            // For example, if the skill's MaxLevel is 3, a slot of rank 4 fails even though 4 is
            // within MaximumRank.
            if (slot.Level is < 1 || slot.Level > skill.MaxLevel || slot.Level > MaximumRank)
                errors.Add($"Creature {creature.Id} skill {slot.SkillId} has invalid rank {slot.Level}.");
            if (!MeetsWeaponRequirement(creature.WeaponType, skill.WeaponRequirement))
                errors.Add($"Creature {creature.Id} weapon does not meet skill {slot.SkillId} requirement {skill.WeaponRequirement}.");
        }
        return errors;
    }

    private static bool FiniteNonnegative(float value) => float.IsFinite(value) && value >= 0f;

    private static bool HasFiniteRankTuning(SkillDefinition skill)
    {
        // Applies the level-profile multipliers at every rank the skill can reach. A single rank
        // that produces a non-finite value fails the whole skill.
        for (int rank = 1; rank <= skill.MaxLevel; rank++)
        {
            float power = SkillLevelScaling.Power(skill.LevelProfile, rank);
            float area = SkillLevelScaling.Area(skill.LevelProfile, rank);
            float range = skill.Range * area;
            float radius = skill.Radius * area;
            // Range and radius are also tested after squaring. For example, a Range of 1e20 with
            // an area factor of 1 squares to 1e40, which is beyond the float maximum and becomes
            // infinity, so the skill fails.
            if (!float.IsFinite(skill.Damage * power) ||
                !float.IsFinite(skill.EffectMagnitude * power) ||
                !float.IsFinite(skill.DurationSeconds * SkillLevelScaling.Duration(skill.LevelProfile, rank)) ||
                !float.IsFinite(range * range) || !float.IsFinite(radius * radius))
                return false;
        }
        return true;
    }
}
