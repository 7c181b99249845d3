/*
 * Declares a static catalogue of cross-table references in the game data: each ForeignKeyEdge ties
 * a field path in one source table to a ForeignKeyTarget that says what the value must point at. A
 * target names another table, gives a numeric Min/Max range, or marks the value as a plain number.
 * Its flags say whether 0 means no reference and whether the validator checks the value. Edges
 * whose target depends on another field leave Target null and carry a SwitchField plus a case
 * dictionary keyed by that field's value. GameDataForeignKeys builds every edge into the static
 * All list, using a small Items helper for the many references to the items table.
 */
using System.Collections.Generic;

namespace BrileTec.Shared.GameData;

/// <summary>
/// One place that tells which Id field of one table refers to a row id of
/// another table.
///
/// A target names the referenced table, or an allowed numeric range, or a plain number.
/// ZeroMeansNone marks fields where 0 stands for "no reference". EnforcedByValidator=false
/// marks references whose values the validator does not check. Edges with a SwitchField
/// pick their target from SwitchCases by the value of that field.
/// </summary>
public sealed record ForeignKeyTarget(
    string Table = null,
    (int Min, int Max)? Range = null,
    bool PlainNumber = false,
    bool ZeroMeansNone = false,
    bool EnforcedByValidator = true);

/// <summary>
/// One reference from a field of SourceTable, reached by JsonPath, to its Target. Path strings join
/// field names with dots and mark collections with [] or {} suffixes, as in
/// cities[].initialStock[].itemTemplateId. Where SwitchField is set, every shown entry leaves
/// Target null and the target comes from SwitchCases by the value of the named field: a quest
/// objective with type CompleteEncounter yields the Range (101, 105) target, while CraftRecipe
/// yields craftingRecipes with ZeroMeansNone. Optional defaults to false and is set apart from
/// ZeroMeansNone; specializationParentSkillId allows 0 without being Optional.
/// </summary>
public sealed record ForeignKeyEdge(
    string SourceTable,
    string JsonPath,
    ForeignKeyTarget Target,
    string SwitchField = null,
    IReadOnlyDictionary<string, ForeignKeyTarget> SwitchCases = null,
    bool Optional = false);

/// <summary>
/// Holds the shared reference table. Items builds an items-table target and takes enforced=false
/// where the validator should skip the values, as for the classes fields startingItems and
/// startingEquipment. Each call creates a new ForeignKeyTarget record, and records compare by
/// value, so targets built by separate calls with the same arguments are equal.
/// </summary>
public static class GameDataForeignKeys
{
    // Target for references to rows of the items table.
    private static ForeignKeyTarget Items(bool enforced = true)
        => new ForeignKeyTarget(Table: "items", EnforcedByValidator: enforced);

    /// <summary>
    /// Built once when the type is initialized and exposed read-only, with entries grouped by
    /// source table under comments naming their CSV file. Switch dictionaries use
    /// StringComparer.Ordinal, so a case key such as KillCreature matches the switch field's value
    /// only when it is spelled exactly the same, including letter case. Each decisionPoints switch
    /// edge lists a single case, so any other kind or type value has no entry to look up. A new
    /// reference is added by appending an edge here, with the source table name and path written
    /// the way the other entries write them.
    /// </summary>
    public static IReadOnlyList<ForeignKeyEdge> All { get; } = new ForeignKeyEdge[]
    {
        // AgentArchetypes.csv
        new("agentArchetypes", "rolePackId", new ForeignKeyTarget(Table: "agentRolePacks", EnforcedByValidator: false), Optional: true),
        new("agentArchetypes", "utilityTuningId", new ForeignKeyTarget(Table: "agentUtilityTuning", EnforcedByValidator: false), Optional: true),
        new("agentArchetypes", "promptPackId", new ForeignKeyTarget(Table: "agentPromptPacks", EnforcedByValidator: false), Optional: true),
        // AgentRolePacks.csv
        new("agentRolePacks", "utilityTuningId", new ForeignKeyTarget(Table: "agentUtilityTuning", EnforcedByValidator: false), Optional: true),
        // AgentSkillPacks.csv
        new("agentSkillPacks", "skillTemplateIds[]", new ForeignKeyTarget(Table: "skills", EnforcedByValidator: false)),
        // Scenarios.csv
        new("scenarios", "cities[].shelterTemplateId", new ForeignKeyTarget(Table: "buildPieces")),
        new("scenarios", "cities[].initialStock[].itemTemplateId", Items()),
        new("scenarios", "cities[].resourcePickupIds[]", new ForeignKeyTarget(Table: "materialPickups")),
        new("scenarios", "cities[].residents[].classId", new ForeignKeyTarget(Table: "classes")),
        // Items.csv
        new("items", "passiveSkillId", new ForeignKeyTarget(Table: "skills"), Optional: true),
        new("items", "skillBook.skillId", new ForeignKeyTarget(Table: "skills", EnforcedByValidator: false), Optional: true),
        // Classes.csv — starting items and equipment are not value-checked by the validator.
        new("classes", "startingItems[]", Items(enforced: false)),
        new("classes", "startingEquipment{}", Items(enforced: false)),
        new("classes", "startingSkills[]", new ForeignKeyTarget(Table: "skills", EnforcedByValidator: false)),
        // Creatures.csv
        new("creatures", "carriedWeaponTemplateId", new ForeignKeyTarget(Table: "items", ZeroMeansNone: true), Optional: true),
        new("creatures", "lootTable[].itemTemplateId", Items()),
        new("creatures", "skills[].skillId", new ForeignKeyTarget(Table: "skills")),
        new("creatures", "creatureSpecId", new ForeignKeyTarget(Table: "creatureSpecs"), Optional: true),
        new("creatures", "costume.weapon", Items(), Optional: true),
        new("creatures", "costume.armor", Items(), Optional: true),
        new("creatures", "costume.helmet", Items(), Optional: true),
        new("creatures", "costume.boots", Items(), Optional: true),
        new("creatures", "costume.offhand", Items(), Optional: true),
        // Skills.csv — parent skill (0 = top-level), summoned creature template
        new("skills", "specializationParentSkillId", new ForeignKeyTarget(Table: "skills", ZeroMeansNone: true)),
        new("skills", "summon.creatureTemplateId", new ForeignKeyTarget(Table: "creatures"), Optional: true),
        // Quests.csv
        new("quests", "requiredQuestIds[]", new ForeignKeyTarget(Table: "quests")),
        // The objective target depends on the objective type.
        new("quests", "objectives[].targetId", null, SwitchField: "type", SwitchCases: new Dictionary<string, ForeignKeyTarget>(System.StringComparer.Ordinal)
        {
            ["KillCreature"] = new ForeignKeyTarget(Table: "creatures"),
            ["CollectItem"] = new ForeignKeyTarget(Table: "items"),
            ["InteractNpc"] = new ForeignKeyTarget(Table: "npcs"),
            ["CraftRecipe"] = new ForeignKeyTarget(Table: "craftingRecipes", ZeroMeansNone: true),
            ["CompleteWave"] = new ForeignKeyTarget(Range: (0, 9)),
            ["CompleteEncounter"] = new ForeignKeyTarget(Range: (101, 105)),
            ["ReachLevel"] = new ForeignKeyTarget(PlainNumber: true, EnforcedByValidator: false),
            ["DecisionPoint"] = new ForeignKeyTarget(Table: "decisionPoints", EnforcedByValidator: false),
            ["PlaceBuildPiece"] = new ForeignKeyTarget(Table: "buildPieces", EnforcedByValidator: false),
        }),
        new("quests", "rewards.items[].itemTemplateId", Items()),
        // DecisionPoints.csv
        new("decisionPoints", "trigger.npcId", null, SwitchField: "kind", SwitchCases: new Dictionary<string, ForeignKeyTarget>(System.StringComparer.Ordinal)
        {
            ["NpcInteract"] = new ForeignKeyTarget(Table: "npcs", EnforcedByValidator: false),
        }, Optional: true),
        new("decisionPoints", "dialog.speakerNpcId", new ForeignKeyTarget(Table: "npcs", ZeroMeansNone: true, EnforcedByValidator: false), Optional: true),
        new("decisionPoints", "dialog.options[].nextDialogId", new ForeignKeyTarget(Table: "decisionPoints", ZeroMeansNone: true, EnforcedByValidator: false), Optional: true),
        new("decisionPoints", "dialog.options[].effects[].questId", null, SwitchField: "type", SwitchCases: new Dictionary<string, ForeignKeyTarget>(System.StringComparer.Ordinal)
        {
            ["GrantQuest"] = new ForeignKeyTarget(Table: "quests", EnforcedByValidator: false),
        }, Optional: true),
        new("decisionPoints", "dialog.options[].effects[].itemTemplateId", null, SwitchField: "type", SwitchCases: new Dictionary<string, ForeignKeyTarget>(System.StringComparer.Ordinal)
        {
            ["GiveItem"] = new ForeignKeyTarget(Table: "items", EnforcedByValidator: false),
        }, Optional: true),
        // NPCs.csv
        new("npcs", "shopId", new ForeignKeyTarget(Table: "shops"), Optional: true),
        new("npcs", "craftingStationId", new ForeignKeyTarget(Table: "craftingStations"), Optional: true),
        new("npcs", "questIds[]", new ForeignKeyTarget(Table: "quests")),
        new("npcs", "costume.weapon", Items(), Optional: true),
        new("npcs", "costume.armor", Items(), Optional: true),
        new("npcs", "costume.helmet", Items(), Optional: true),
        new("npcs", "costume.boots", Items(), Optional: true),
        new("npcs", "costume.offhand", Items(), Optional: true),
        // Shops.csv
        new("shops", "items[].itemTemplateId", Items()),
        // CraftingStations.csv
        new("craftingStations", "recipeIds[]", new ForeignKeyTarget(Table: "craftingRecipes")),
        // CraftingRecipes.csv
        new("craftingRecipes", "stationId", new ForeignKeyTarget(Table: "craftingStations")),
        new("craftingRecipes", "outputItemTemplateId", Items()),
        new("craftingRecipes", "ingredients[].itemTemplateId", Items()),
        // BuildPieces.csv
        new("buildPieces", "materials[].itemTemplateId", Items()),
        // MaterialPickups.csv
        new("materialPickups", "itemTemplateId", Items()),
        // NeutralSpawnAreas.csv
        new("neutralSpawnAreas", "creatures[].creatureId", new ForeignKeyTarget(Table: "creatures")),
        new("neutralSpawnAreas", "roster[]", new ForeignKeyTarget(Table: "creatures")),
    };
}
