/*
 * Authored data for classes, skills and creatures: fields with defaults in their initializers and
 * no logic beyond one copy helper. SkillDefinition is the hub. It points to a presentation record
 * and to optional spec objects (storm link, channel, meteor rain, supershock, summon), each
 * nullable so a skill can leave it unset. CreatureDefinition likewise bundles an AI definition,
 * weighted skill slots and a loot table. Per-rank tuning lives in arrays of four entries, which
 * matches MaxLevel's default of 4. Every member is initialized, so a freshly built instance has
 * nulls only in members declared nullable.
 */
using CombatCore.Animation;
using CombatCore.Attacks;
using CombatCore.Damage;
using CombatCore.Skills;
using CombatCore.Status;
using BrileTec.Shared.AI;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Items;

namespace BrileTec.Shared.GameData;

/// <summary>
/// Holds the effect ids and pose for each phase of a skill's visuals. Each id starts as an empty
/// string rather than null, so string.IsNullOrEmpty checks need no separate null guard.
/// </summary>
public sealed class SkillPresentationDefinition
{
    public string CastEffectId { get; set; } = string.Empty;
    public string TravelEffectId { get; set; } = string.Empty;
    public string ImpactEffectId { get; set; } = string.Empty;
    public string SustainEffectId { get; set; } = string.Empty;
    public string EndEffectId { get; set; } = string.Empty;
    public SkillPresentationFamily Family { get; set; }
    public SkillPoseKind Pose { get; set; }
    public bool HoldAtImpact { get; set; }
}

public sealed class MeteorRainSpec
{
    /// <summary>
    /// If each impact follows the previous one by ImpactIntervalSeconds, the six default impacts
    /// span 5 × 0.35 = 1.75 s from first to last.
    /// </summary>
    public int ImpactCount { get; set; } = 6;
    public float ImpactIntervalSeconds { get; set; } = 0.35f;
    public float ImpactRadius { get; set; } = 2.2f;
}

public sealed class StormLinkSpec
{
    public float RecastWindowSeconds { get; set; } = 5f;
    /// <summary>
    /// The three ByRank arrays each hold four entries, so any index outside 0–3 throws
    /// IndexOutOfRangeException. At index 2 the defaults give 7 jumps, 5 pulses and a link range of
    /// 12.
    /// </summary>
    public int[] JumpsByRank { get; set; } = [3, 5, 7, 9];
    public int[] PulsesByRank { get; set; } = [3, 4, 5, 6];
    public float[] LinkRangeByRank { get; set; } = [10f, 11f, 12f, 14f];
    public float JumpRadius { get; set; } = 4.5f;
    public float PulseIntervalSeconds { get; set; } = 0.5f;
    public float StunSeconds { get; set; } = 0.125f;
    /// <summary>
    /// The anchor multipliers default to 2. Scaling StunSeconds 0.125 by AnchorStunMultiplier gives
    /// 0.25 s.
    /// </summary>
    public float AnchorDamageMultiplier { get; set; } = 2f;
    public float AnchorStunMultiplier { get; set; } = 2f;
    /// <summary>
    /// The default of 30 is more than twice the largest LinkRangeByRank entry of 14.
    /// </summary>
    public float BreakDistance { get; set; } = 30f;
}

public sealed class SupershockSpec
{
    public float BaseChargeSeconds { get; set; } = 1.45f;
    public float BaseRadius { get; set; } = 5f;
    public float BaseStunSeconds { get; set; } = 0.5f;
    public float FullChargeStunBonusSeconds { get; set; } = 0.6f;
    /// <summary>
    /// Fractions in this spec are 0–1 values: BaseDamageReduction 0.20 is 20 % and BaseMovementSlow
    /// 0.50 is 50 %. Every per-rank array below has four entries.
    /// </summary>
    public float BaseDamageReduction { get; set; } = 0.20f;
    public float BaseMovementSlow { get; set; } = 0.50f;
    public float[] DrawbackReductionByRank { get; set; } = [0f, 0.2f, 0.4f, 0.8f];
    public float[] GrayExtraStunSeconds { get; set; } = [0.2f, 0.35f, 0.5f, 0.65f];
    public float[] GrayExtraDamageReduction { get; set; } = [0.06f, 0.10f, 0.14f, 0.18f];
    public float GrayInitialExtraSlow { get; set; } = 0.40f;
    public float[] RadiatChargeSpeedBonus { get; set; } = [0.20f, 0.31f, 0.42f, 0.53f];
    public float[] RadiatBurnDamageFraction { get; set; } = [0.22f, 0.37f, 0.52f, 0.67f];
    public float RadiatInitialRadiusPenalty { get; set; } = 0.18f;
    /// <summary>
    /// At each index the default maximum is exactly twice the minimum, from 0.05/0.10 up to
    /// 0.14/0.28. Edit both arrays together to keep each minimum at or below its maximum.
    /// </summary>
    public float[] WamperMinimumBenefit { get; set; } = [0.05f, 0.08f, 0.11f, 0.14f];
    public float[] WamperMaximumBenefit { get; set; } = [0.10f, 0.16f, 0.22f, 0.28f];
    public float WamperInitialAttackBlockFraction { get; set; } = 1f;
}

public sealed class SummonSpec
{
    /// <summary>Hidden creature template used for every summoned insect.</summary>
    public int CreatureTemplateId { get; set; }
    /// <summary>
    /// The last entry, 14, equals MaxActivePerCaster's default.
    /// </summary>
    public int[] CountByRank { get; set; } = [3, 5, 8, 14];
    public float ScatterRadius { get; set; } = 4.5f;
    public float LifetimeSeconds { get; set; } = 30f;
    /// <summary>
    /// If insects rise one interval apart, 14 of them take 13 × 0.08 = 1.04 s to finish rising.
    /// </summary>
    public float RiseIntervalSeconds { get; set; } = 0.08f;
    public int MaxActivePerCaster { get; set; } = 14;
}

public sealed class ClassDefinition
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Lv 1 allocation. CombatCore derives HP, MP and equipment budget from
    /// this allocation instead of treating resources as starting capacity.
    /// </summary>
    public Dictionary<string, float> BaseStats { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Like BaseStats, this dictionary treats keys that differ only in letter case as the same
    /// entry. A dictionary assigned through the setter keeps whatever comparer it was built with
    /// instead.
    /// </summary>
    public Dictionary<string, float> GrowthStats { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, float> ResourceRegen { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The empty-array defaults here and for StartingSkills let a class with none be iterated
    /// without a null check.
    /// </summary>
    public int[] StartingItems { get; set; } = Array.Empty<int>();
    public Dictionary<string, int> StartingEquipment { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public int[] StartingSkills { get; set; } = Array.Empty<int>();
    public int StartingMoney { get; set; }
}

public sealed class SkillDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public SkillEffectType EffectType { get; set; }
    /// <summary>
    /// Only targetable hostiles may be selected when true.
    /// </summary>
    public bool EnemyOnly { get; set; }
    /// <summary>
    /// Extra healing coefficient from the caster's finalized magical power.
    /// </summary>
    public float HealingMagicCoefficient { get; set; }
    /// <summary>
    /// Player-facing targeting rule.
    /// </summary>
    public SkillTargetMode TargetMode { get; set; }
    public SkillDiscipline Discipline { get; set; }
    public SkillKind Kind { get; set; }
    public PassiveEffectType PassiveEffect { get; set; }
    public SkillWeaponRequirement WeaponRequirement { get; set; }
    public bool RequiresLoom { get; set; }
    public SkillBasicFormDefinition? BasicForm { get; set; }

    /// <summary>
    /// MemberwiseClone makes a shallow copy. Value-type and string fields become independent, but
    /// reference members such as Presentation, BasicForm and the spec objects stay shared with the
    /// source. Replacing a property on the copy leaves the original alone, while mutating a shared
    /// nested object changes both. Because the method is internal, only code in this assembly can
    /// call it.
    /// </summary>
    internal SkillDefinition CopyForExecution()
        => (SkillDefinition)MemberwiseClone();
    public StormLinkSpec? StormLink { get; set; }
    public ChannelSpec? Channel { get; set; }
    public MeteorRainSpec? MeteorRain { get; set; }
    public SupershockSpec? Supershock { get; set; }
    public SummonSpec? Summon { get; set; }
    public int SpecializationParentSkillId { get; set; }
    public SupershockPath SpecializationPath { get; set; }
    public bool CanMoveWhileCasting { get; set; }
    /// <summary>
    /// Defaults that apply when data omits the field: up to 5 targets, 0.30 s recovery, MaxLevel 4
    /// and EffectMaxStacks 1.
    /// </summary>
    public int MaximumTargets { get; set; } = 5;
    public float CastTimeSeconds { get; set; }
    public float RecoverySeconds { get; set; } = 0.30f;
    public float CooldownSeconds { get; set; }
    public float EnergyCost { get; set; }
    public float ManaCost { get; set; }
    public float Range { get; set; }
    public float Radius { get; set; }
    public float Damage { get; set; }
    public DamageType DamageType { get; set; }
    public float DurationSeconds { get; set; }
    public float SpeedMultiplier { get; set; }
    public bool IsToggle { get; set; }
    public int MaxLevel { get; set; } = 4;
    public SkillLevelProfile LevelProfile { get; set; }
    public CombatAnimationPreset? AnimationPreset { get; set; }
    public SkillVisualTheme VisualTheme { get; set; }
    public StatusEffectType StatusEffect { get; set; }
    public float EffectMagnitude { get; set; }
    public StatusEffectStackMode EffectStackMode { get; set; }
    public int EffectMaxStacks { get; set; } = 1;
    /// <summary>
    /// Starts as a new instance, so presentation fields can be read without a null check unless
    /// data sets null.
    /// </summary>
    public SkillPresentationDefinition Presentation { get; set; } = new();
    public string IconAsset { get; set; } = string.Empty;
}

public sealed class CreatureSkillSlot
{
    public int SkillId { get; set; }
    public int Level { get; set; } = 1;
    /// <summary>
    /// Each slot's weight defaults to 1. Read as relative weights, slots of 1 and 3 would hold a
    /// quarter and three quarters of the total.
    /// </summary>
    public float Weight { get; set; } = 1f;
}

public sealed class CreatureAiDefinition
{
    public float VisionRange { get; set; } = 8f;
    public float VisionAngleDegrees { get; set; } = 90f;
    public float AlertRange { get; set; } = 12f;
    public float SearchDurationSeconds { get; set; } = 3f;
    public bool AlwaysPrecise { get; set; }
    public AIGoal Goal { get; set; }
    public float LeashRange { get; set; } = 20f;
    public float FleeHealthRatio { get; set; }
    /// <summary>
    /// These nullable overrides keep "not set" (null) apart from an explicit false or zero, which a
    /// plain bool, float or int could not express.
    /// </summary>
    public float? CourageOverride { get; set; }
    public float? PackLoyaltyOverride { get; set; }
    public bool? MoveWhileAttackingOverride { get; set; }
    public bool? NeverFleeOverride { get; set; }
    public string? SpecialAbility { get; set; }
    public int? AbilityCooldownTicks { get; set; }
}

public sealed class LootTableEntry
{
    public int ItemTemplateId { get; set; }
    public WorldDropPresentation? DropPresentation { get; set; }
    /// <summary>
    /// Both quantities default to 1, so the range collapses to a single value unless data widens
    /// it.
    /// </summary>
    public int MinQuantity { get; set; } = 1;
    public int MaxQuantity { get; set; } = 1;
    public float Weight { get; set; } = 1f;
}

public sealed class CreatureDefinition
{
    /// <summary>
    /// Traits, Mana and Cutting start as new instances, so a creature authored without those
    /// sections still has non-null profiles.
    /// </summary>
    public CreatureTraitProfile Traits { get; set; } = new();

    public CreatureManaProfile Mana { get; set; } = new();

    public CuttingProfile Cutting { get; set; } = new();

    public int CarriedWeaponTemplateId { get; set; }

    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public int Level { get; set; } = 1;
    public CreatureClass Class { get; set; }
    public float MaxHealth { get; set; } = 50;
    public DamageType DamageType { get; set; }
    public float AttackDamage { get; set; } = 8;
    public float AttackRange { get; set; } = 1.8f;
    public float MoveSpeed { get; set; } = 3.2f;
    public WeaponType WeaponType { get; set; } = WeaponType.Sword;
    public int XpReward { get; set; } = 10;
    public CreatureAiDefinition Ai { get; set; } = new();
    public List<CreatureSkillSlot> Skills { get; set; } = new();
    public List<LootTableEntry> LootTable { get; set; } = new();
    public float LootCarrierChance { get; set; } = 0.5f;
    /// <summary>
    /// The default wave window of 1 to 10 is the same as MaterialPickupDefinition's default.
    /// </summary>
    public int MinWave { get; set; } = 1;
    public int MaxWave { get; set; } = 10;
    public float SpawnWeight { get; set; } = 1f;

    public float RunEntrySpeedRatio { get; set; } = 1.2f;
    public string CreatureSpecId { get; set; } = string.Empty;
    public NpcCostumeDefinition? Costume { get; set; }
    public float CollisionRadiusFactor { get; set; } = 1f;
    public float HitHeightMeters { get; set; }
    public string BodyColor { get; set; } = string.Empty;
    /// <summary>
    /// A byte, so the tier is limited to 0–255 and defaults to 0.
    /// </summary>
    public byte GoldPurseTier { get; set; }
}
