/*
 * Authored data for settlements and the world around them: NPCs and costumes, shops, crafting
 * recipes and stations, build pieces, material pickups, neutral spawn areas, arena themes and
 * settlement zones. The classes hold values only and refer to one another through ids, such as an
 * NPC's ShopId and CraftingStationId or a station's RecipeIds. The one JSON attribute keeps the
 * derived IsPrototype flag out of serialized data. Collections default to empty and nested objects
 * to new instances.
 */
using System.Text.Json.Serialization;
using BrileTec.Shared.AI;

namespace BrileTec.Shared.GameData;

public sealed class NpcDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public float X { get; set; }
    public float Z { get; set; }
    public int ArenaIndex { get; set; }
    /// <summary>
    /// QuestIds starts empty. ShopId and CraftingStationId are nullable, so an NPC without a shop
    /// or station holds null rather than 0.
    /// </summary>
    public int[] QuestIds { get; set; } = Array.Empty<int>();
    public int? ShopId { get; set; }
    public int? CraftingStationId { get; set; }
    public bool ClassTrainer { get; set; }
    public NpcCostumeDefinition? Costume { get; set; }
    public float? FacingDegrees { get; set; }
}

public sealed class NpcCostumeDefinition
{
    /// <summary>
    /// Each costume slot is a nullable int, so an unset slot is null and distinct from an id of 0.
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
    public ShopSpecialty Specialty { get; set; }

    /// <summary>
    /// Computed from Specialty on every read and marked JsonIgnore, so it is never written to or
    /// read from JSON. Changing Specialty changes it.
    /// </summary>
    [JsonIgnore]
    public bool IsPrototype => Specialty == ShopSpecialty.Prototype;

    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// With the defaults, the sell multiplier of 0.5 is half the buy multiplier of 1.
    /// </summary>
    public float BuyPriceMultiplier { get; set; } = 1f;
    public float SellPriceMultiplier { get; set; } = 0.5f;
    public List<ShopItemDefinition> Items { get; set; } = new();
}

public sealed class CraftingIngredientDefinition
{
    public int ItemTemplateId { get; set; }
    public int Quantity { get; set; } = 1;
}

public sealed class CraftingRecipeDefinition
{
    public int Id { get; set; }
    public int StationId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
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
    /// <summary>Wave-tick delay between collecting this source and its next spawn.</summary>
    public int RespawnTicks { get; set; }
    public int MinWave { get; set; } = 1;
    public int MaxWave { get; set; } = 10;
    public int MaxActive { get; set; } = 1;
    public float CollectionRadius { get; set; } = 1.6f;
    public int SpawnRing { get; set; } = 3;

    /// <summary>Optional noncontiguous patches; empty preserves the sparse base-zone ring.</summary>
    public List<MaterialPickupClusterAnchor> ClusterAnchors { get; set; } = new();
}

/// <summary>Authored offset for a cluster of MaterialPickupDefinition.ClusterAnchors.</summary>
public sealed class MaterialPickupClusterAnchor
{
    public float X { get; set; }
    public float Z { get; set; }
    /// <summary>
    /// Read as relative weights, anchors weighted 1 and 3 would hold a quarter and three quarters
    /// of their pickup's total.
    /// </summary>
    public float Radius { get; set; } = 4f;
    public float Weight { get; set; } = 1f;
}

/// <summary>
/// A world point a group walks between.
/// </summary>
public sealed class SpawnPatrolPoint
{
    public float X { get; set; }
    public float Z { get; set; }
}

/// <summary>
/// A persistent area where neutral creatures roam, replenish, flee, and return.
/// The maintenance tick owns scheduling and behavior selection; this definition holds authored data.
/// </summary>
public sealed class NeutralSpawnAreaDefinition
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int[] Roster { get; set; } = Array.Empty<int>();
    /// <summary>Ordered points patrolled by the group; empty yields a stationary guard at the anchor.</summary>
    public List<SpawnPatrolPoint> Patrol { get; set; } = new();
    /// <summary>Session-only flag — one warning per peace period, not a rule.</summary>
    public bool WarnedReinforcements { get; set; }
    public int ArenaIndex { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public float Radius { get; set; } = 12f;
    /// <summary>
    /// MaxActive defaults to 3. The check interval below is counted in ticks, so its real duration
    /// depends on the tick rate.
    /// </summary>
    public int MaxActive { get; set; } = 3;
    /// <summary>Cadence for attempting the next arrival/churn decision — not an arrival schedule.</summary>
    public int CheckIntervalTicks { get; set; } = 750;
    /// <summary>
    /// Defaults to 24, twice the default Radius of 12.
    /// </summary>
    public float MinPlayerDistance { get; set; } = 24f;
    public AIBehaviorType Behavior { get; set; } = AIBehaviorType.Creature;
    public List<NeutralSpawnCreatureWeight> Creatures { get; set; } = new();
    public NeutralSpawnVariantWeights Variants { get; set; } = new();
}

public sealed class NeutralSpawnCreatureWeight
{
    public int CreatureId { get; set; }
    public float Weight { get; set; } = 1f;
}

/// <summary>Relative chance for each enemy level-tag. At least one weight must be positive.</summary>
public sealed class NeutralSpawnVariantWeights
{
    /// <summary>
    /// Read as relative chances, the defaults sum to 1.28. That gives Base about 78 %, EliteI about
    /// 14 %, EliteII about 5.5 % and Leader about 2.3 %.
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
    public BuildPieceKind Kind { get; set; }
    public string Description { get; set; } = string.Empty;
    public int BuildMenuOrder { get; set; }
    public bool BuildMenuVisible { get; set; } = true;
    // Authoritative footprint in grid cells.
    public float WidthCells { get; set; } = 1;
    /// <summary>
    /// The footprint is stored as floats even though it is measured in cells. The defaults give a
    /// one-by-one footprint.
    /// </summary>
    public float DepthCells { get; set; } = 1;

    public bool IsFlammable { get; set; }
    public float MaxHealth { get; set; } = 250;
    public int BuildTicks { get; set; }
    public List<BuildPieceMaterialDefinition> Materials { get; set; } = new();
    /// <summary>
    /// The attack fields default to zero, so a piece authored without them has no range, damage or
    /// cooldown.
    /// </summary>
    public float AttackRange { get; set; }
    public float AttackDamage { get; set; }
    public int AttackCooldownTicks { get; set; }
    public int MaxPerPlayer { get; set; }
    public string VisualStyle { get; set; } = string.Empty;
}

public sealed class ArenaThemeDefinition
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string DifficultyLabel { get; set; } = string.Empty;
    /// <summary>
    /// Every color defaults to the hex string #FFFFFF (white), so a theme that omits a color falls
    /// back to white.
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
    public List<ArenaRouteDefinition> Routes { get; set; } = new();
}

public sealed class ArenaThemeLighting
{
    /// <summary>
    /// The offset defaults to 0 and the scales to 1, so an omitted lighting block is neutral
    /// wherever these values act as offsets or multipliers. SootStrength, at 0.50, is the one
    /// exception.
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
    public float SootStrength { get; set; } = 0.50f;
}

public sealed class ArenaThemeModifiers
{
    /// <summary>
    /// All four multipliers default to 1. If applied as multipliers, an EnemyHealthMultiplier of
    /// 1.5 would turn 100 health into 150.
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
    /// Integer grid-cell bounds, unlike the float world X and Z used by NPCs and spawn areas.
    /// </summary>
    public int MinGridX { get; set; }
    public int MinGridZ { get; set; }
    public int MaxGridX { get; set; }
    public int MaxGridZ { get; set; }
}
