/*
 * Declares, as a fixed list of ForeignKeyEdge records, which fields of one game-data template
 * carry ids of another template. Each edge names a source template and a field path, then gives
 * either one ForeignKeyTarget or, for quest objectives, a ByKey map whose entry is picked by the
 * value of the sibling field named in Debt ("type"). The private Items helper only builds a target
 * named "items" with the given Enforced flag, so the edges that point at items differ only in that
 * flag. The list is built once, when the class is first used, and holds no other state.
 */
namespace BrileTec.Shared.GameData;

/// <summary>
/// 跨模板 id 引用的声明式校验表。每条边描述"源模板的某个字段里装了某个目标模板的 idx"。
/// </summary>
public static class GameDataForeignKeys
{
    // 指向 items 表的目标形状，enforced 控制是否做成员集检查。
    private static ForeignKeyTarget Items(bool enforced = true) =>
        new("items", Enforced: enforced);

    /// <summary>
    /// Edges are grouped by source template. A target built as new("skills") keeps the record
    /// defaults, so its Enforced is true unless set to false, while EnforcedAlways on the edge
    /// defaults to false; the two flags are set independently, as skillBook.skillId shows with
    /// Enforced false on its target and EnforcedAlways true on its edge. The ByKey map compares
    /// keys ordinally, so an objective whose type is "killCreature" matches no entry.
    /// "CompleteWave" resolves to a target with no TargetName and the range (0, 8), and
    /// "CraftRecipe" sets NullDebtIfZero.
    /// </summary>
    public static IReadOnlyList<ForeignKeyEdge> All { get; } =
    [
        // ═══ items.json ═══════════════════════════════════════════════════
        // 被动技能 / 技能书 skillId 指 skills.json。
        new("items", "passiveSkillId", new ForeignKeyTarget("skills"), EnforcedAlways: true),
        new("items", "skillBook.skillId", new ForeignKeyTarget("skills", Enforced: false), EnforcedAlways: true),

        // ═══ classes.json ═════════════════════════════════════════════════
        // 起手物品与装备指 items 表；起手技能指 skills 表。
        new("classes", "startingItems[]", Items(enforced: false)),
        new("classes", "startingEquipment{}", Items(enforced: false)),
        new("classes", "startingSkills[]", new("skills", Enforced: false)),

        // ═══ creatures.json ═══════════════════════════════════════════════
        // 掉落物品指 items + 技能指 skills + 专属规格指 creatureSpecs。
        new("creatures", "lootTable[].itemTemplateId",    Items(enforced: true)),
        new("creatures", "skills[].skillId",              new("skills")),
        new("creatures", "creatureSpecId",                new("creatureSpecs"), EnforcedAlways: true),

        // ═══ skills.json ══════════════════════════════════════════════════
        // 技能特化链指 skills 表 (0 表示无)；召唤物模板指 creatures。
        new("skills", "specializationParentSkillId", new("skills", NullDebtIfZero: true)),
        new("skills", "summon.creatureTemplateId",    new("creatures"), EnforcedAlways: true),

        // ═══ quests.json ══════════════════════════════════════════════════
        // 前置任务 requiredQuestIds[]；各目标 targetId 按 objective.type 解析：
        //   KillCreature      → creatures.json
        //   CollectItem       → items.json
        //   InteractNpc       → npcs.json
        //   CraftRecipe       → craftingRecipes.json (0 表示无)
        //   CompleteWave      → 固定范围 0..8
        //   CompleteEncounter → 固定范围 101..105
        //   ReachLevel        → 整数阈值, 不是模板 id
        //   DecisionPoint     → decisionPoints.json
        //   PlaceBuildPiece   → buildPieces.json
        new("quests", "requiredQuestIds[]", new("quests")),
        new("quests", "objectives[].targetId", Debt: "type", ByKey: new Dictionary<string, ForeignKeyTarget>(StringComparer.Ordinal)
        {
            ["KillCreature"]       = new("creatures"),
            ["CollectItem"]        = new("items"),
            ["InteractNpc"]        = new("npcs"),
            ["CraftRecipe"]        = new("craftingRecipes", NullDebtIfZero: true),
            ["CompleteWave"]       = new(CustomMembership: (0, 8)),
            ["CompleteEncounter"]  = new(CustomMembership: (101, 105)),
            ["ReachLevel"]         = new(ReachLevelStyle: true, Enforced: false),
            ["DecisionPoint"]      = new("decisionPoints", Enforced: false),
            ["PlaceBuildPiece"]    = new("buildPieces", Enforced: false),
        }),
        new("quests", "rewards.items[].itemTemplateId", Items(enforced: true)),

        // ═══ npcs.json ════════════════════════════════════════════════════
        // shopId/craftingStationId 指 shops/craftingStations; questIds[] 指 quests。
        // costume 5 栏装备指 items 表。
        new("npcs", "shopId",            new("shops"), EnforcedAlways: true),
        new("npcs", "craftingStationId", new("craftingStations"), EnforcedAlways: true),
        new("npcs", "questIds[]",        new("quests")),
        new("npcs", "costume.weapon",    Items(enforced: true), EnforcedAlways: true),
        new("npcs", "costume.armor",     Items(enforced: true), EnforcedAlways: true),
        new("npcs", "costume.helmet",    Items(enforced: true), EnforcedAlways: true),
        new("npcs", "costume.boots",     Items(enforced: true), EnforcedAlways: true),
        new("npcs", "costume.offhand",   Items(enforced: true), EnforcedAlways: true),

        // ═══ shops.json / craftingStations / recipes ══════════════════════
        new("shops", "items[].itemTemplateId", Items(enforced: true)),
        new("craftingStations", "recipeIds[]", new("craftingRecipes")),
        new("craftingRecipes",  "stationId",    new("craftingStations")),
        new("craftingRecipes",  "outputItemTemplateId",  Items(enforced: true)),
        new("craftingRecipes",  "ingredients[].itemTemplateId", Items(enforced: true)),

        // ═══ buildPieces / materialPickups / neutralSpawnAreas ═══════════
        // 建造件材料 + 可拾取物 + 中立生物刷新点
        new("buildPieces",       "materials[].itemTemplateId",     Items(enforced: true)),
        new("materialPickups",   "itemTemplateId",                  Items(enforced: true)),
        new("neutralSpawnAreas", "creatures[].creatureId",          new("creatures")),
        new("neutralSpawnAreas", "roster[]",                        new("creatures")),
    ];
}
