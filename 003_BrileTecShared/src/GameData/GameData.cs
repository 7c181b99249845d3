/*
 * Bundles the game's definition tables into one record, each table a dictionary keyed by an int id
 * or a string key, with world objects, placements and scenes held in a nested record.
 */
using System.Collections.Generic;
using BrileTec.Shared.GameData.Scenario;
using BrileTec.Shared.Procedural;
using BrileTec.Shared.WorldObjects;

namespace BrileTec.Shared.GameData
{
    /// <summary>
    /// The properties are init-only, but the dictionaries and list they hold stay mutable, and
    /// record equality compares those collections by reference, not by content.
    /// </summary>
    internal sealed record GameDataCatalogSnapshot(
        Dictionary<string, ClassDefinition> Classes,
        Dictionary<int, SkillDefinition> Skills,
        Dictionary<int, CreatureDefinition> Creatures,
        Dictionary<int, QuestDefinition> Quests,
        Dictionary<int, NpcDefinition> Npcs,
        Dictionary<int, ShopDefinition> Shops,
        Dictionary<int, CraftingStationDefinition> CraftingStations,
        Dictionary<int, CraftingRecipeDefinition> CraftingRecipes,
        Dictionary<int, BuildPieceDefinition> BuildPieces,
        Dictionary<int, MaterialPickupDefinition> MaterialPickups,
        Dictionary<string, NeutralSpawnAreaDefinition> NeutralSpawnAreas,
        Dictionary<string, SettlementAreaDefinition> SettlementAreas,
        Dictionary<int, WorldStartScenarioDefinition> Scenarios,
        Dictionary<string, CreatureSpec> CreatureSpecs,
        Dictionary<string, GameplayTuningDefinition> GameplayTuning,
        Dictionary<int, ArenaThemeDefinition> ArenaThemes,
        List<string> TablesUsingDefaults,
        WorldObjectCatalogSnapshot WorldObjects);

    /// <summary>
    /// Held by the catalog snapshot as its WorldObjects member; placements use int keys, while
    /// objects and scenes use string keys.
    /// </summary>
    internal sealed record WorldObjectCatalogSnapshot(
        Dictionary<string, AuthoredObjectDefinition> Objects,
        Dictionary<int, AuthoredObjectPlacement> Placements,
        Dictionary<string, ArenaSceneDefinition> Scenes);
}
