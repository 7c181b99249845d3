/*
 * Defines the mutable definition classes that describe skills, classes, creatures, quests, NPCs,
 * shops, crafting, material pickups, neutral spawn areas, build pieces, arena themes and
 * settlement areas. None of them contains logic. Each one is only public get/set properties with
 * initializers, so a default-constructed instance already holds usable values. Nested definitions
 * are built up by composition: a skill carries a non-null presentation and optional per-skill
 * specs, a creature nests its AI, skill slots and loot table, and a neutral spawn area nests
 * patrol points, creature weights and variant weights. An arena theme nests its modifiers and its
 * lighting. There is no shared state, and the classes have no required call order.
 */
using CombatCore.Animation;
using CombatCore.Attacks;
using CombatCore.Damage;
using CombatCore.Skills;
using CombatCore.Status;
using BrileTec.Shared.AI;
namespace BrileTec.Shared.GameData;
/// <summary>
/// Every effect id defaults to the empty string rather than null, so a reader can test for an
/// absent effect with an empty check and never meet a null from construction alone.
/// </summary>
public sealed class SkillPresentationDefinition
{
    public string CastEffectId { get; set; } = string.Empty;

    public string TravelEffectId { get; set; } = string.Empty;

    public string ImpactEffectId { get; set; } = string.Empty;

    public string SustainEffectId { get; set; } = string.Empty;

    public string EndEffectId { get; set; } = string.Empty;
}

/// <summary>
/// With these defaults, six impacts placed 0.35 seconds apart would span 5 × 0.35 = 1.75 seconds
/// from the first to the last.
/// </summary>
public sealed class MeteorRainSpec
{
    public int ImpactCount { get; set; } = 6;

    public float ImpactIntervalSeconds { get; set; } = 0.35f;

    public float ImpactRadius { get; set; } = 2.2f;
}

public sealed class StormLinkSpec
{
    /// <summary>
    /// MaxRelays and the two interval values are plain numbers with no bounds enforced here, so a
    /// zero or negative value set by a loader passes through unchanged.
    /// </summary>
    public float RecastWindowSeconds { get; set; } = 5f;

    public int MaxRelays { get; set; } = 4;

    public float PulseIntervalSeconds { get; set; } = 1f;

    public float StunSeconds { get; set; } = 0.1f;

    public float BreakDistance { get; set; } = 30f;
}

public sealed class SupershockSpec
{
    public float BaseChargeSeconds { get; set; } = 1.45f;

    public float BaseRadius { get; set; } = 5f;

    public float BaseStunSeconds { get; set; } = 0.5f;

    public float FullChargeStunBonusSeconds { get; set; } = 0.6f;

    public float BaseDamageReduction { get; set; } = 0.20f;

    public float BaseMovementSlow { get; set; } = 0.50f;

    /// <summary>
    /// Each of these per-rank arrays holds four entries by default, the same count as the default
    /// MaxLevel of 4 on SkillDefinition. Nothing in this class ties the array length to a skill's
    /// level, so a shorter array supplied through the setter is accepted as is.
    /// </summary>
    public float[] DrawbackReductionByRank { get; set; } = [0f, 0.20f, 0.40f, 0.80f];

    public float[] GrayExtraStunSeconds { get; set; } = [0.20f, 0.35f, 0.50f, 0.65f];

    public float[] GrayExtraDamageReduction { get; set; } = [0.06f, 0.10f, 0.14f, 0.18f];

    public float GrayInitialExtraSlow { get; set; } = 0.40f;

    public float[] RadiatChargeSpeedBonus { get; set; } = [0.20f, 0.31f, 0.42f, 0.53f];

    public float[] RadiatBurnDamageFraction { get; set; } = [0.22f, 0.37f, 0.52f, 0.67f];

    public float RadiatInitialRadiusPenalty { get; set; } = 0.18f;

    /// <summary>
    /// The default maximum entries are exactly twice the minimum entries at each position, for
    /// example 0.05 and 0.10 in the first slot and 0.14 and 0.28 in the last.
    /// </summary>
    public float[] WamperMinimumBenefit { get; set; } = [0.05f, 0.08f, 0.11f, 0.14f];

    public float[] WamperMaximumBenefit { get; set; } = [0.10f, 0.16f, 0.22f, 0.28f];

    /// <summary>
    /// The default of 1 is the only value in this class set to a full fraction. Every other
    /// fraction default lies below 1.
    /// </summary>
    public float WamperInitialAttackBlockFraction { get; set; } = 1f;
}

public sealed class SummonSpec
{
    public int CreatureTemplateId { get; set; }

    /// <summary>
    /// The last default count, 14, equals the default MaxActivePerCaster, so with the defaults the
    /// largest entry exactly reaches that cap.
    /// </summary>
    public int[] CountByRank { get; set; } = [3, 5, 8, 14];

    public float ScatterRadius { get; set; } = 4.5f;

    public float LifetimeSeconds { get; set; } = 30f;

    public float RiseIntervalSeconds { get; set; } = 0.08f;

    public int MaxActivePerCaster { get; set; } = 14;
}

public sealed class ClassDefinition
{
    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    /// <summary>
    /// The OrdinalIgnoreCase comparer makes keys such as "str" and "STR" the same entry. Only the
    /// dictionary created by this initializer carries that comparer; a dictionary assigned through
    /// the setter keeps whatever comparer it was built with.
    /// </summary>
    public Dictionary<string, float> BaseStats { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, float> GrowthStats { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public Dictionary<string, float> ResourceRegen { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The array properties default to Array.Empty, so they are never null after construction and
    /// enumerate as zero items until they are filled.
    /// </summary>
    public int[] StartingItems { get; set; } = Array.Empty<int>();

    public Dictionary<string, int> StartingEquipment { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    public int[] StartingSkills { get; set; } = Array.Empty<int>();

    public int StartingMoney { get; set; }
}

public sealed class SkillDefinition
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public float CastTimeSeconds { get; set; }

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

    public SkillEffectType EffectType { get; set; }

    public bool EnemyOnly { get; set; }

    /// <summary>
    /// The non-zero defaults in this class are MaximumTargets 5, RecoverySeconds 0.3, MaxLevel 4
    /// and EffectMaxStacks 1. Every other numeric property starts at 0, and every enum starts at
    /// its zero value.
    /// </summary>
    public int MaximumTargets { get; set; } = 5;

    public float HealingMagicCoefficient { get; set; }

    public float RecoverySeconds { get; set; } = 0.3f;

    public int MaxLevel { get; set; } = 4;

    /// <summary>
    /// LevelProfile and AnimationPreset are nullable and start as null, so any consumer must handle
    /// their absence.
    /// </summary>
    public SkillLevelProfile? LevelProfile { get; set; }

    public SkillTargetMode TargetMode { get; set; }

    public CombatAnimationPreset? AnimationPreset { get; set; }

    /// <summary>
    /// Presentation is created eagerly, unlike the spec properties below, so it is non-null unless
    /// it is explicitly set to null.
    /// </summary>
    public SkillPresentationDefinition Presentation { get; set; } = new();

    public SkillDiscipline Discipline { get; set; }

    public SkillKind Kind { get; set; }

    public PassiveEffectType PassiveEffect { get; set; }

    public SkillWeaponRequirement WeaponRequirement { get; set; }

    public SkillVisualTheme VisualTheme { get; set; }

    /// <summary>
    /// Each of the four spec objects stays null unless it is assigned. A skill can therefore carry
    /// any combination of them, including none, and this class does not check that the combination
    /// matches EffectType or Kind.
    /// </summary>
    public StormLinkSpec? StormLink { get; set; }

    public MeteorRainSpec? MeteorRain { get; set; }

    public SupershockSpec? Supershock { get; set; }

    public SummonSpec? Summon { get; set; }

    public int SpecializationParentSkillId { get; set; }

    /// <summary>
    /// The specialization path uses the SupershockPath enum type, and the parent skill id defaults
    /// to 0.
    /// </summary>
    public SupershockPath SpecializationPath { get; set; }

    public string IconAsset { get; set; } = string.Empty;

    public StatusEffectType StatusEffect { get; set; }

    public float EffectMagnitude { get; set; }

    public int EffectMaxStacks { get; set; } = 1;

    public StatusEffectStackMode EffectStackMode { get; set; }
}

public sealed class CreatureSkillSlot
{
    public int SkillId { get; set; }

    /// <summary>
    /// A slot defaults to level 1 with weight 1. Because of this, slots added without explicit
    /// values all carry equal weight.
    /// </summary>
    public int Level { get; set; } = 1;

    public float Weight { get; set; } = 1f;
}

/// <summary>
/// Vision, alert, search and leash distances have non-zero defaults, while FleeHealthRatio defaults
/// to 0.
/// </summary>
public sealed class CreatureAiDefinition
{
    public AIGoal Goal { get; set; }

    public float VisionRange { get; set; } = 8f;

    public float VisionAngleDegrees { get; set; } = 90f;

    public float AlertRange { get; set; } = 12f;

    public float SearchDurationSeconds { get; set; } = 3f;

    public float LeashRange { get; set; } = 20f;

    public float FleeHealthRatio { get; set; }

    /// <summary>
    /// The nullable overrides and ability fields default to null. This keeps "not supplied"
    /// distinct from an explicit false, zero or empty value.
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

    /// <summary>
    /// Both quantity bounds default to 1. Nothing here enforces that MinQuantity is at most
    /// MaxQuantity.
    /// </summary>
    public int MinQuantity { get; set; } = 1;

    public int MaxQuantity { get; set; } = 1;

    public float Weight { get; set; } = 1f;
}

public sealed class CreatureDefinition
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public int Level { get; set; } = 1;

    public float MaxHealth { get; set; } = 50f;

    public float AttackDamage { get; set; } = 8f;

    public float AttackRange { get; set; } = 1.8f;

    public float MoveSpeed { get; set; } = 3.2f;

    /// <summary>
    /// WeaponType explicitly defaults to Shortsword, while DamageType and Class fall back to their
    /// enums' zero values.
    /// </summary>
    public WeaponType WeaponType { get; set; } = WeaponType.Shortsword;

    public DamageType DamageType { get; set; }

    public CreatureClass Class { get; set; }

    public float HitHeightMeters { get; set; }

    /// <summary>
    /// Because GoldPurseTier is a byte, it is limited to 0–255, and a loader value outside that
    /// range cannot be stored.
    /// </summary>
    public byte GoldPurseTier { get; set; }

    public int XpReward { get; set; } = 10;

    public string CreatureSpecId { get; set; } = string.Empty;

    public CreatureAiDefinition Ai { get; set; } = new();

    public List<CreatureSkillSlot> Skills { get; set; } = new();

    public List<LootTableEntry> LootTable { get; set; } = new();

    /// <summary>
    /// The wave window defaults to 1 through 10, the same default as MaterialPickupDefinition. No
    /// check keeps MinWave at or below MaxWave.
    /// </summary>
    public int MinWave { get; set; } = 1;

    public int MaxWave { get; set; } = 10;

    public float SpawnWeight { get; set; } = 1f;

    public float CollisionRadiusFactor { get; set; } = 1f;

    /// <summary>
    /// BodyColor defaults to empty, unlike the arena theme colours, which default to "#FFFFFF".
    /// </summary>
    public string BodyColor { get; set; } = string.Empty;
}

public sealed class QuestObjectiveDefinition
{
    public QuestObjectiveType Type { get; set; }

    public int TargetId { get; set; }

    /// <summary>
    /// Count defaults to 1, so an objective built without a count asks for a single occurrence of
    /// its target.
    /// </summary>
    public int Count { get; set; } = 1;
}

public sealed class QuestRewardItem
{
    public int ItemTemplateId { get; set; }

    public int Quantity { get; set; } = 1;
}

public sealed class QuestDefinition
{
    public int Id { get; set; }

    public string Title { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public int RequiredLevel { get; set; }

    public QuestCategory Category { get; set; }

    public bool IsAuto { get; set; }

    public bool IsRepeatable { get; set; }

    public bool IsRetired { get; set; }

    public int SuggestedOrder { get; set; }

    public string JournalGroup { get; set; } = string.Empty;

    /// <summary>
    /// The prerequisite ids default to an empty array, Objectives to an empty list and Rewards to a
    /// new instance, so none of them is null after construction.
    /// </summary>
    public int[] RequiredQuestIds { get; set; } = Array.Empty<int>();

    public List<QuestObjectiveDefinition> Objectives { get; set; } = new();

    public QuestRewardDefinition Rewards { get; set; } = new();

    public bool AutoStartWaveOnAccept { get; set; }
}

public sealed class NpcDefinition
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public float X { get; set; }

    public float Z { get; set; }

    public int ArenaIndex { get; set; }

    public int[] QuestIds { get; set; } = Array.Empty<int>();

    /// <summary>
    /// ShopId, CraftingStationId and Costume are nullable, so an NPC with no shop, station or
    /// costume leaves these fields null instead of using a sentinel id such as 0.
    /// </summary>
    public int? ShopId { get; set; }

    public int? CraftingStationId { get; set; }

    public bool ClassTrainer { get; set; }

    public NpcCostumeDefinition? Costume { get; set; }
}

public sealed class NpcCostumeDefinition
{
    /// <summary>
    /// Each costume slot is independently nullable, so a costume can specify any subset of the five
    /// slots.
    /// </summary>
    public int? Weapon { get; set; }
    public int? Armor { get; set; }
    public int? Helmet { get; set; }
    public int? Boots { get; set; }
    public int? Offhand { get; set; }
}

public sealed class ShopItemDefinition
{
    public int ItemTemplateId { get; set; }

    public int Stock { get; set; }
}

public sealed class ShopDefinition
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The default sell multiplier, 0.5, is half the default buy multiplier, 1.
    /// </summary>
    public float BuyPriceMultiplier { get; set; } = 1f;

    public float SellPriceMultiplier { get; set; } = 0.5f;

    public List<ShopItemDefinition> Items { get; set; } = new();
}

public sealed class CraftingIngredientDefinition
{
    public int ItemTemplateId { get; set; }

    /// <summary>
    /// The ingredient quantity, the recipe output quantity and the build material quantity all
    /// default to 1.
    /// </summary>
    public int Quantity { get; set; } = 1;
}

public sealed class CraftingRecipeDefinition
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public int StationId { get; set; }

    public int OutputItemTemplateId { get; set; }

    public int OutputQuantity { get; set; } = 1;

    public bool IsRefine { get; set; }

    public ProfessionType Profession { get; set; }

    public int RequiredProfessionLevel { get; set; }

    public int CraftExperienceReward { get; set; }

    public List<CraftingIngredientDefinition> Ingredients { get; set; } = new();
}

public sealed class CraftingStationDefinition
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public int[] RecipeIds { get; set; } = Array.Empty<int>();
}

public sealed class BuildPieceMaterialDefinition
{
    public int ItemTemplateId { get; set; }
    public int Quantity { get; set; } = 1;
}

public sealed class MaterialPickupDefinition
{
    public int Id { get; set; }

    public int ItemTemplateId { get; set; }

    public int Quantity { get; set; } = 1;

    public int MinWave { get; set; } = 1;

    public int MaxWave { get; set; } = 10;

    public int MaxActive { get; set; } = 1;

    /// <summary>
    /// RespawnTicks defaults to 0, while MaxActive defaults to 1 and SpawnRing to 3.
    /// </summary>
    public int RespawnTicks { get; set; }

    public float CollectionRadius { get; set; } = 1.6f;

    public int SpawnRing { get; set; } = 3;

    /// <summary>
    /// The anchor list starts empty. Each anchor defaults to a radius of 4 and a weight of 1.
    /// </summary>
    public List<MaterialPickupClusterAnchor> ClusterAnchors { get; set; } = new();
}

public sealed class MaterialPickupClusterAnchor
{
    public float X { get; set; }

    public float Z { get; set; }

    public float Radius { get; set; } = 4f;

    public float Weight { get; set; } = 1f;
}

public sealed class SpawnPatrolPoint
{
    public float X { get; set; }

    public float Z { get; set; }
}

public sealed class NeutralSpawnAreaDefinition
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public int ArenaIndex { get; set; }

    public float X { get; set; }

    public float Z { get; set; }

    public float Radius { get; set; } = 12f;

    /// <summary>
    /// Roster, Patrol and Creatures all start empty, and Variants starts as a new instance, so an
    /// area built from defaults has no creatures to choose from.
    /// </summary>
    public int[] Roster { get; set; } = Array.Empty<int>();

    public int MaxActive { get; set; } = 3;

    /// <summary>
    /// The default check interval of 750 ticks and the minimum player distance of 24 are plain
    /// values with no validation here.
    /// </summary>
    public int CheckIntervalTicks { get; set; } = 750;

    public float MinPlayerDistance { get; set; } = 24f;

    public AIBehaviorType Behavior { get; set; } = AIBehaviorType.Creature;

    public List<SpawnPatrolPoint> Patrol { get; set; } = new();

    public List<NeutralSpawnCreatureWeight> Creatures { get; set; } = new();

    public NeutralSpawnVariantWeights Variants { get; set; } = new();

    public bool WarnedReinforcements { get; set; }
}

public sealed class NeutralSpawnCreatureWeight
{
    public int CreatureId { get; set; }

    public float Weight { get; set; } = 1f;
}

public sealed class NeutralSpawnVariantWeights
{
    /// <summary>
    /// The default weights sum to 1 + 0.18 + 0.07 + 0.03 = 1.28. Read as relative weights, that
    /// gives a base share of about 78.1 percent, EliteI about 14.1 percent, EliteII about 5.5
    /// percent and Leader about 2.3 percent.
    /// </summary>
    public float BaseWeight { get; set; } = 1f;

    public float EliteIWeight { get; set; } = 0.18f;

    public float EliteIIWeight { get; set; } = 0.07f;

    public float LeaderWeight { get; set; } = 0.03f;
}

public sealed class BuildPieceDefinition
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public BuildPieceKind Kind { get; set; }

    public int BuildMenuOrder { get; set; }

    /// <summary>
    /// BuildMenuVisible defaults to true and MaxHealth to 250. The attack fields, BuildTicks and
    /// MaxPerPlayer all default to 0.
    /// </summary>
    public bool BuildMenuVisible { get; set; } = true;

    public string VisualStyle { get; set; } = string.Empty;

    public float WidthCells { get; set; } = 1f;

    public float DepthCells { get; set; } = 1f;

    public float MaxHealth { get; set; } = 250f;

    public bool IsFlammable { get; set; }

    public int BuildTicks { get; set; }

    public float AttackRange { get; set; }

    public float AttackDamage { get; set; }

    public int AttackCooldownTicks { get; set; }

    public int MaxPerPlayer { get; set; }

    public List<BuildPieceMaterialDefinition> Materials { get; set; } = new();
}

public sealed class ArenaThemeDefinition
{
    public int Id { get; set; }

    public string Name { get; set; } = string.Empty;

    public string DifficultyLabel { get; set; } = string.Empty;

    /// <summary>
    /// Every colour property defaults to the hex string "#FFFFFF", which is white. A theme that
    /// leaves any of them unset keeps that value.
    /// </summary>
    public string Ground { get; set; } = "#FFFFFF";

    public string Wall { get; set; } = "#FFFFFF";

    public string Cap { get; set; } = "#FFFFFF";

    public string Pad { get; set; } = "#FFFFFF";

    public string TreeLeaf { get; set; } = "#FFFFFF";

    public string TreeBark { get; set; } = "#FFFFFF";

    public string Bush { get; set; } = "#FFFFFF";

    public string Rock { get; set; } = "#FFFFFF";

    public string Accent { get; set; } = "#FFFFFF";

    public ArenaThemeModifiers Modifiers { get; set; } = new();

    public ArenaThemeLighting Lighting { get; set; } = new();
}

public sealed class ArenaThemeLighting
{
    /// <summary>
    /// The exposure offset defaults to 0 and most scales default to 1. SootStrength is the
    /// exception at 0.5, and TorchColor defaults to an empty string instead of a hex colour.
    /// </summary>
    public float ExposureOffsetStops { get; set; }

    public float SunScale { get; set; } = 1f;

    public float AmbientScale { get; set; } = 1f;

    public string TorchColor { get; set; } = string.Empty;

    public float TorchIntensityScale { get; set; } = 1f;

    public float TorchRangeScale { get; set; } = 1f;

    public float TorchFlickerAmount { get; set; } = 1f;

    public float TorchFlickerSpeed { get; set; } = 1f;

    public float FlamePower { get; set; } = 1f;

    public float FlameHeat { get; set; } = 1f;

    public float FlameSmoke { get; set; } = 1f;

    public float SootStrength { get; set; } = 0.5f;
}

public sealed class ArenaThemeModifiers
{
    /// <summary>
    /// All four multipliers default to 1, so a theme without explicit modifiers leaves these values
    /// unchanged wherever they are multiplied in.
    /// </summary>
    public float EnemyHealthMultiplier { get; set; } = 1f;

    public float EnemySpeedMultiplier { get; set; } = 1f;

    public float TowerRangeMultiplier { get; set; } = 1f;

    public float EnemyDamageMultiplier { get; set; } = 1f;
}

public sealed class SettlementAreaDefinition
{
    public string Id { get; set; } = string.Empty;

    public int ArenaIndex { get; set; }

    public SettlementZone Zone { get; set; }

    /// <summary>
    /// The grid bounds are plain ints that default to 0. This class does not check that the minimum
    /// values are at or below the maximum values.
    /// </summary>
    public int MinGridX { get; set; }

    public int MinGridZ { get; set; }

    public int MaxGridX { get; set; }

    public int MaxGridZ { get; set; }
}
