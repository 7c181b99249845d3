/*
 * Checks a loaded game data catalog and item template database for broken cross-references,
 * out-of-range tuning and inconsistent authoring. It collects readable messages for every problem
 * instead of stopping at the first one. ValidateDetailed is the single entry point: it runs every
 * table check in a fixed sequence over shared error and finding lists, and Validate returns only
 * the message list from it. Each private check reads the catalog and templates and appends to
 * those lists, so the order of calls decides only the order of messages. A few checks also record
 * a structured finding through AddFieldError, so every finding has a matching message but not
 * every message has a finding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrileTec.Shared.Items;

namespace BrileTec.Shared.GameData;

/// <summary>
/// Holds two static members, both assigned once and afterwards only read, so calls share no
/// per-call state.
/// </summary>
public static class GameDataManifestValidator
{
    /// <summary>
    /// Stat keys an item may use. Lookup ignores case, so "attack" and "ATTACK" both match
    /// "Attack". ValidateItems reports any other key.
    /// </summary>
    private static readonly HashSet<string> SupportedItemStatKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "Attack", "Defense", "MagicPower", "MagicResistance", "CritChance", "CritMultiplier",
        "AttackSpeed", "LifeSteal", "ArmorPen", "SpellPen", "DamageAmp", "DamageReduction",
        "Thorns", "Heal", "ManaRestore", "EnergyRestore", "MaxHealth", "MaxMana", "MaxEnergy",
        "MoveSpeed", "ManaRegen", "EnergyRegen", "FireResist", "IceResist", "LightningResist",
        "PoisonResist", "HolyResist", "ShadowResist", "LimbCutChance"
    };
    /// <summary>
    /// Arena indices run from 0 to ArenaCount-1. The bound applies to quest wave targets, spawn and
    /// settlement areas, routes, passage destinations and theme ids.
    /// </summary>
    private const int ArenaCount = 10;

    /// <summary>
    /// Drops the structured findings and returns only the messages. An empty list means every check
    /// passed.
    /// </summary>
    public static IReadOnlyList<string> Validate(GameDataCatalog data, ItemTemplateDatabase itemTemplates, int minWave = 1, int maxWave = 13)
        => ValidateDetailed(data, itemTemplates, minWave, maxWave).Errors;

    /// <summary>
    /// Throws on null inputs and otherwise returns every problem found. minWave and maxWave only
    /// feed ValidateWaveCoverage: with the defaults, each wave from 1 through 13 must be covered,
    /// and if minWave exceeds maxWave no coverage errors appear.
    /// </summary>
    public static GameDataValidationReport ValidateDetailed(GameDataCatalog data, ItemTemplateDatabase itemTemplates, int minWave = 1, int maxWave = 13)
    {
        if (data is null) throw new ArgumentNullException(nameof(data));
        if (itemTemplates is null) throw new ArgumentNullException(nameof(itemTemplates));
        // errors receives every message. findings receives only the structured subset added
        // through AddFieldError.
        var errors = new List<string>();
        var findings = new List<GameDataValidationFinding>();
        ValidateItems(data, itemTemplates, errors);
        ValidateQuests(data, itemTemplates, errors, findings);
        ValidateNpcs(data, itemTemplates, errors);
        ValidateShops(data, itemTemplates, errors);
        ValidateRecipes(data, itemTemplates, errors);
        ValidateCreatures(data, itemTemplates, errors, findings);
        ValidateCreatureCostumes(data, itemTemplates, errors);
        ValidateSkillReferences(data, errors);
        ValidateNeutralSpawnAreas(data, errors);
        ValidateSettlementAreas(data, errors);
        ValidateBuildPieces(data, itemTemplates, errors);
        ValidateMaterialPickups(data, itemTemplates, errors);
        // Scenarios validate themselves against the same catalog and templates. Their messages
        // join the shared list without findings.
        foreach (var scenario in data.Scenarios.Values)
            errors.AddRange(scenario.Validate(data, itemTemplates));
        // Skips materials that have no template, because ValidateBuildPieces already reports
        // those, so each missing item yields one message rather than two.
        ValidateBuildMaterialObtainability(data, itemTemplates, errors);
        ValidateBuildItemCollisions(data, itemTemplates, errors);
        ValidateGameplayTuning(data, errors);
        ValidateArenaThemes(data, errors);
        ValidateWaveCoverage(data, minWave, maxWave, errors);
        return new GameDataValidationReport(errors, findings);
    }

    /// <summary>
    /// Adds the message to errors and a matching finding with severity "error". The entity id is
    /// formatted with the invariant culture, so its text doesn't depend on the current culture.
    /// fieldPath is a slash-separated path such as /objectives/0/count.
    /// </summary>
    private static void AddFieldError(List<string> errors, List<GameDataValidationFinding> findings,
        string tableKey, int entityId, string fieldPath, string ruleCode, string message)
    {
        errors.Add(message);
        findings.Add(new GameDataValidationFinding(
            tableKey,
            entityId.ToString(CultureInfo.InvariantCulture),
            fieldPath,
            ruleCode,
            "error",
            message));
    }

    /// <summary>
    /// Checks every template in the database, whether or not the catalog references it. The catalog
    /// is used only to resolve passive skills.
    /// </summary>
    private static void ValidateItems(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        foreach (var item in itemTemplates.All)
        {
            if (!item.Cutting.IsValid)
                errors.Add($"Item {item.TemplateId} cutting base chance must be 8-12%.");
            // Only items flagged as eligible for cutting have their weapon family checked.
            // Unarmed, Mace and Staff are rejected, and any other resolved family passes.
            if (item.Cutting.Eligible)
            {
                switch (WeaponFamilyCatalog.Resolve(item))
                {
                    case WeaponFamily.Unarmed:
                    case WeaponFamily.Mace:
                    case WeaponFamily.Staff:
                        errors.Add($"Item {item.TemplateId} has an ineligible cutting weapon family.");
                        break;
                }
            }
            foreach (var stat in item.Stats)
            {
                // Each unsupported key adds its own message, so an item with two unknown stats
                // gets two messages.
                if (!SupportedItemStatKeys.Contains(stat.Key))
                    errors.Add($"Item {item.TemplateId} '{item.Name}' uses unsupported stat '{stat.Key}' with no authoritative runtime consumer.");
            }
            // An equippable item must map to at least one slot. EquipmentSlotMask.None means no
            // slot is set.
            if (item.IsEquippable && item.EquipSlots == EquipmentSlotMask.None)
                errors.Add($"Item {item.TemplateId} '{item.Name}' is equippable but has no supported slot.");
            // Items whose WeaponType is the enum default count as non-weapons and skip the visual
            // check.
            if (item.WeaponType != default(CombatCore.Attacks.WeaponType))
            {
                var visual = item.Visual;
                if (!visual.HasWeaponVisual)
                    errors.Add($"Weapon {item.TemplateId} '{item.Name}' has no player-facing weapon visual.");
            }
            // The else-if chain reports only the first failure. A non-equippable item is not
            // looked up at all, and a missing skill is not checked for kind or effect.
            if (item.PassiveSkillId is { } passiveSkillId)
            {
                if (!item.IsEquippable)
                    errors.Add($"Item {item.TemplateId} '{item.Name}' grants passive skill {passiveSkillId} but is not equippable.");
                else if (!data.TryGetSkill(passiveSkillId, out var passiveDefinition))
                    errors.Add($"Item {item.TemplateId} '{item.Name}' grants missing passive skill {passiveSkillId}.");
                else if (passiveDefinition.Kind != SkillKind.Passive ||
                    passiveDefinition.PassiveEffect == PassiveEffectType.None ||
                    !IsSupportedPassiveEffect(passiveDefinition.PassiveEffect))
                    errors.Add($"Item {item.TemplateId} '{item.Name}' passiveSkillId {passiveSkillId} must reference a supported Passive skill with a non-None passiveEffect.");
            }
        }
    }

    /// <summary>
    /// Lists the passive effects an item may grant. Every other PassiveEffectType value fails the
    /// item check.
    /// </summary>
    private static bool IsSupportedPassiveEffect(PassiveEffectType effect) => effect is
        PassiveEffectType.BulwarkReprisal or PassiveEffectType.ArcaneEcho or PassiveEffectType.ShadowAmbush;

    /// <summary>
    /// Makes two passes over the objectives. The first pass uses the index to build field paths for
    /// the count and location checks; the second checks each objective's target by type. Only the
    /// count and reward checks produce structured findings.
    /// </summary>
    private static void ValidateQuests(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors, List<GameDataValidationFinding> findings)
    {
        // Codes are compared ordinally, so uniqueness is case-sensitive. The first quest visited
        // keeps a code, and later quests with the same code are reported.
        var displayCodes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var quest in data.Quests.Values)
        {
            // Null or empty codes are skipped. Because || short-circuits, an invalid code is never
            // added to the set, so it can't trigger a later duplicate report.
            if (!string.IsNullOrEmpty(quest.DisplayCode) &&
                (!QuestDisplayMetadata.IsValidCode(quest.DisplayCode) || !displayCodes.Add(quest.DisplayCode)))
                errors.Add($"Quest {quest.Id} displayCode must be a unique two-letter/two-digit code.");
            for (var objectiveIndex = 0; objectiveIndex < quest.Objectives.Count; objectiveIndex++)
            {
                var objective = quest.Objectives[objectiveIndex];
                // Zero and negative counts fail. The message numbers objectives from 1, while the
                // field path uses the zero-based index: index 0 gives "objective 1" and
                // /objectives/0/count.
                if (objective.Count <= 0)
                    AddFieldError(errors, findings, "quests", quest.Id,
                        $"/objectives/{objectiveIndex}/count", "quest.objective.count.positive",
                        $"Quest {quest.Id} objective {objectiveIndex + 1} count must be positive.");
                var hint = objective.LocationHint;
                // A hint needs a nonnegative arena index, finite coordinates and a finite,
                // nonnegative radius, so a zero radius passes.
                if (hint is not null && (hint.ArenaIndex < 0 || !float.IsFinite(hint.X) || !float.IsFinite(hint.Z) || !float.IsFinite(hint.Radius) || hint.Radius < 0f))
                    errors.Add($"Quest {quest.Id} has an invalid location hint.");
                // The negated form also rejects NaN, which fails both comparisons. The bounds 1
                // and 3 themselves are allowed.
                if (objective.LocationHint?.FarHighlightScale is { } farHighlightScale && !(farHighlightScale >= 1f && farHighlightScale <= 3f))
                    errors.Add($"Quest {quest.Id} location hint farHighlightScale must be between {1f} and {3f}.");
            }
            if (quest.Rewards.Money < 0)
                AddFieldError(errors, findings, "quests", quest.Id, "/rewards/money",
                    "quest.reward.money.nonnegative", $"Quest {quest.Id} reward money must be nonnegative.");
            if (quest.Rewards.Experience < 0)
                AddFieldError(errors, findings, "quests", quest.Id, "/rewards/experience",
                    "quest.reward.experience.nonnegative", $"Quest {quest.Id} reward experience must be nonnegative.");
            // A null list counts as empty. Each required id must be a key in Quests.
            foreach (var requiredId in quest.RequiredQuestIds ?? Array.Empty<int>())
                if (!data.Quests.ContainsKey(requiredId))
                    errors.Add($"Quest {quest.Id} requires missing quest {requiredId}.");
            foreach (var objective in quest.Objectives)
            {
                // Objective types without a case here get no target check.
                switch (objective.Type)
                {
                    case QuestObjectiveType.InteractNpc:
                        if (!data.Npcs.ContainsKey(objective.TargetId))
                            errors.Add($"Quest {quest.Id} references missing NPC {objective.TargetId}.");
                        break;
                    case QuestObjectiveType.CollectItem:
                        if (!itemTemplates.TryGet(objective.TargetId, out _))
                            errors.Add($"Quest {quest.Id} references missing item {objective.TargetId}.");
                        break;
                    case QuestObjectiveType.KillCreature:
                        if (!data.Creatures.ContainsKey(objective.TargetId))
                            errors.Add($"Quest {quest.Id} references missing creature {objective.TargetId}.");
                        break;
                    case QuestObjectiveType.CraftRecipe:
                        // A TargetId of zero or less is not looked up and passes. A positive id
                        // must name an existing recipe.
                        if (objective.TargetId > 0 && !data.CraftingRecipes.ContainsKey(objective.TargetId))
                            errors.Add($"Quest {quest.Id} references missing recipe {objective.TargetId}.");
                        break;
                    case QuestObjectiveType.CompleteWave:
                        // The target is an arena index, 0..ArenaCount-1.
                        if (objective.TargetId < 0 || objective.TargetId >= ArenaCount)
                            errors.Add($"Quest {quest.Id} references invalid wave arena target {objective.TargetId}.");
                        break;
                    case QuestObjectiveType.CompleteEncounter:
                        // Accepts only ids 101 through 107 inclusive, so 100 and 108 both fail.
                        if (objective.TargetId is < 101 or > 107)
                            errors.Add($"Quest {quest.Id} references invalid chapter encounter {objective.TargetId}.");
                        break;
                }
            }
            // Each reward item must exist as a template.
            foreach (var reward in quest.Rewards.Items)
                if (!itemTemplates.TryGet(reward.ItemTemplateId, out _))
                    errors.Add($"Quest {quest.Id} rewards missing item {reward.ItemTemplateId}.");
        }
    }

    /// <summary>
    /// Enforces uniqueness within each arena: NPC names must differ, and each shop and each
    /// crafting station may go to at most one NPC. The same shop can still serve NPCs in different
    /// arenas.
    /// </summary>
    private static void ValidateNpcs(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        var names = new HashSet<(int ArenaIndex, string Name)>();
        var shopAssignments = new Dictionary<(int ArenaIndex, int ShopId), int>();
        var stationAssignments = new Dictionary<(int ArenaIndex, int StationId), int>();
        foreach (var npc in data.Npcs.Values)
        {
            // Names are trimmed and upper-cased before comparison, so "Smith " and "smith" collide
            // in the same arena. A null name becomes empty and is reported as missing instead of
            // being recorded.
            var normalizedName = (npc.Name ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(normalizedName))
                errors.Add($"NPC {npc.Id} must have a name.");
            else if (!names.Add((npc.ArenaIndex, normalizedName)))
                errors.Add($"Arena {npc.ArenaIndex} has duplicate NPC name '{npc.Name}'.");
            // A missing shop is reported but not recorded, so it can't also cause an assignment
            // conflict.
            if (npc.ShopId is not null && !data.Shops.ContainsKey(npc.ShopId.Value))
                errors.Add($"NPC {npc.Id} references missing shop {npc.ShopId.Value}.");
            else if (npc.ShopId is { } shopId)
            {
                var assignment = (npc.ArenaIndex, shopId);
                // The first NPC seen keeps the assignment and is named in every later conflict. A
                // third NPC on the same shop is reported against that first NPC.
                if (shopAssignments.TryGetValue(assignment, out var existingNpcId))
                    errors.Add($"Arena {npc.ArenaIndex} assigns shop {shopId} to both NPC {existingNpcId} and NPC {npc.Id}.");
                else
                    shopAssignments[assignment] = npc.Id;
            }
            if (npc.CraftingStationId is not null && !data.CraftingStations.ContainsKey(npc.CraftingStationId.Value))
                errors.Add($"NPC {npc.Id} references missing crafting station {npc.CraftingStationId.Value}.");
            else if (npc.CraftingStationId is { } stationId)
            {
                // Follows the shop rule with its own dictionary, so a shop id and a station id
                // with the same number never collide.
                var assignment = (npc.ArenaIndex, stationId);
                if (stationAssignments.TryGetValue(assignment, out var existingNpcId))
                    errors.Add($"Arena {npc.ArenaIndex} assigns crafting station {stationId} to both NPC {existingNpcId} and NPC {npc.Id}.");
                else
                    stationAssignments[assignment] = npc.Id;
            }
            // A null quest list counts as empty.
            foreach (var questId in npc.QuestIds ?? Array.Empty<int>())
                if (!data.Quests.ContainsKey(questId))
                    errors.Add($"NPC {npc.Id} references missing quest {questId}.");
            // Costume slots are checked inside the NPC loop, so each NPC's costume messages follow
            // its other messages.
            ValidateNpcCostume(npc, itemTemplates, errors);
        }
    }

    /// <summary>
    /// Creatures without a costume are skipped. The slots follow the same rule as NPC costumes,
    /// under the owner label "Creature".
    /// </summary>
    private static void ValidateCreatureCostumes(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        foreach (var creature in data.Creatures.Values)
        {
            var costume = creature.Costume;
            if (costume is null) continue;
            ValidateCostumeSlot("Creature", creature.Id, "weapon", costume.Weapon, itemTemplates, errors);
            ValidateCostumeSlot("Creature", creature.Id, "armor", costume.Armor, itemTemplates, errors);
            ValidateCostumeSlot("Creature", creature.Id, "helmet", costume.Helmet, itemTemplates, errors);
            ValidateCostumeSlot("Creature", creature.Id, "boots", costume.Boots, itemTemplates, errors);
            ValidateCostumeSlot("Creature", creature.Id, "offhand", costume.Offhand, itemTemplates, errors);
        }
    }

    private static void ValidateNpcCostume(NpcDefinition npc, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        var costume = npc.Costume;
        if (costume is null) return;
        ValidateCostumeSlot("NPC", npc.Id, "weapon", costume.Weapon, itemTemplates, errors);
        ValidateCostumeSlot("NPC", npc.Id, "armor", costume.Armor, itemTemplates, errors);
        ValidateCostumeSlot("NPC", npc.Id, "helmet", costume.Helmet, itemTemplates, errors);
        ValidateCostumeSlot("NPC", npc.Id, "boots", costume.Boots, itemTemplates, errors);
        ValidateCostumeSlot("NPC", npc.Id, "offhand", costume.Offhand, itemTemplates, errors);
    }

    /// <summary>
    /// An empty slot passes. A set slot must name an existing item template.
    /// </summary>
    private static void ValidateCostumeSlot(string owner, int ownerId, string slot, int? templateId, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        if (templateId is not { } id) return;
        if (!itemTemplates.TryGet(id, out _))
            errors.Add($"{owner} {ownerId} costume {slot} references missing item {id}.");
    }

    /// <summary>
    /// Checks only that each listed template exists.
    /// </summary>
    private static void ValidateShops(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        foreach (var shop in data.Shops.Values)
            foreach (var entry in shop.Items)
                if (!itemTemplates.TryGet(entry.ItemTemplateId, out _))
                    errors.Add($"Shop {shop.Id} references missing item {entry.ItemTemplateId}.");
    }

    /// <summary>
    /// Station-to-recipe and recipe-to-station links must agree in both directions. One mismatch
    /// can give two messages: if station 1 lists recipe 5 whose StationId is 2, and station 2 does
    /// not list 5, the first loop reports station 1 and the second reports recipe 5.
    /// </summary>
    private static void ValidateRecipes(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        foreach (var station in data.CraftingStations.Values)
            foreach (var recipeId in station.RecipeIds ?? Array.Empty<int>())
                if (!data.CraftingRecipes.TryGetValue(recipeId, out var recipe))
                    errors.Add($"Crafting station {station.Id} references missing recipe {recipeId}.");
                else if (recipe.StationId != station.Id)
                    errors.Add($"Crafting station {station.Id} lists recipe {recipeId}, but that recipe belongs to station {recipe.StationId}.");
        foreach (var recipe in data.CraftingRecipes.Values)
        {
            if (!data.CraftingStations.TryGetValue(recipe.StationId, out var station))
                errors.Add($"Recipe {recipe.Id} references missing station {recipe.StationId}.");
            else if (!(station.RecipeIds ?? Array.Empty<int>()).Contains(recipe.Id))
                errors.Add($"Recipe {recipe.Id} belongs to station {recipe.StationId}, but that station does not list the recipe.");
            if (!itemTemplates.TryGet(recipe.OutputItemTemplateId, out _))
                errors.Add($"Recipe {recipe.Id} outputs missing item {recipe.OutputItemTemplateId}.");
            foreach (var ingredient in recipe.Ingredients)
                if (!itemTemplates.TryGet(ingredient.ItemTemplateId, out _))
                    errors.Add($"Recipe {recipe.Id} requires missing item {ingredient.ItemTemplateId}.");
        }
    }

    /// <summary>
    /// Every creature problem except skill capability messages is recorded as a structured finding
    /// under the creatures table.
    /// </summary>
    private static void ValidateCreatures(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors, List<GameDataValidationFinding> findings)
    {
        foreach (var creature in data.Creatures.Values)
        {
            // The skill capability rules live in EnemySkillCapabilities. Its messages are added as
            // plain errors.
            errors.AddRange(EnemySkillCapabilities.Validate(creature, data.Skills));
            // The range is inclusive: 1.05 and 1.4 pass, 1.04 fails. IsFinite is needed because
            // NaN fails both pattern comparisons and would otherwise pass.
            if (!float.IsFinite(creature.RunEntrySpeedRatio) || creature.RunEntrySpeedRatio is < 1.05f or > 1.4f)
                AddFieldError(errors, findings, "creatures", creature.Id, "/runEntrySpeedRatio",
                    "creature.runEntrySpeedRatio.range", $"Creature {creature.Id} has invalid run entry ratio.");
            // The chance is a probability, with 0 and 1 inclusive.
            if (!float.IsFinite(creature.LootCarrierChance) || creature.LootCarrierChance is < 0f or > 1f)
                AddFieldError(errors, findings, "creatures", creature.Id, "/lootCarrierChance",
                    "creature.lootCarrierChance.range", $"Creature {creature.Id} has invalid loot carrier chance.");
            // A carried weapon id of 0 means none and skips the check. Otherwise the template must
            // exist and share the creature's WeaponType; a missing template and a mismatch give
            // the same finding.
            if (creature.CarriedWeaponTemplateId != 0 && (!itemTemplates.TryGet(creature.CarriedWeaponTemplateId, out var weaponTemplate) || weaponTemplate.WeaponType != creature.WeaponType))
                AddFieldError(errors, findings, "creatures", creature.Id, "/carriedWeaponTemplateId",
                    "creature.carriedWeapon.compatible",
                    $"Creature {creature.Id} references missing or incompatible carried weapon {creature.CarriedWeaponTemplateId}.");
            // A blank spec id is allowed. A nonblank id must be a key in CreatureSpecs.
            if (!string.IsNullOrWhiteSpace(creature.CreatureSpecId) && !data.CreatureSpecs.ContainsKey(creature.CreatureSpecId))
                AddFieldError(errors, findings, "creatures", creature.Id, "/creatureSpecId",
                    "creature.spec.exists", $"Creature {creature.Id} references missing creature spec '{creature.CreatureSpecId}'.");
            for (var lootIndex = 0; lootIndex < creature.LootTable.Count; lootIndex++)
            {
                var loot = creature.LootTable[lootIndex];
                // A null presentation is tested as Auto, so it passes. Undefined numeric values
                // fail IsDefined. EquippedModel is a defined value but is rejected explicitly.
                if (!Enum.IsDefined(loot.DropPresentation ?? WorldDropPresentation.Auto) || loot.DropPresentation == WorldDropPresentation.EquippedModel)
                    AddFieldError(errors, findings, "creatures", creature.Id,
                        $"/lootTable/{lootIndex}/dropPresentation", "creature.loot.dropPresentation.supported",
                        $"Creature {creature.Id}: table loot must be Auto, SmallItem or CarriedBag; equipped models come from its hand slot.");
                if (!itemTemplates.TryGet(loot.ItemTemplateId, out _))
                    AddFieldError(errors, findings, "creatures", creature.Id,
                        $"/lootTable/{lootIndex}/itemTemplateId", "creature.loot.item.exists",
                        $"Creature {creature.Id} drops missing item {loot.ItemTemplateId}.");
            }
        }
    }

    /// <summary>
    /// One message covers any bad healing coefficient, recovery time or target count, so it doesn't
    /// say which field failed.
    /// </summary>
    private static void ValidateSkillReferences(GameDataCatalog data, List<string> errors)
    {
        foreach (var skill in data.Skills.Values)
        {
            // The accepted ranges are: healing coefficient finite and at least 0, recovery seconds
            // finite and from 0 to 10, and MaximumTargets from 1 to 16 inclusive.
            if (!float.IsFinite(skill.HealingMagicCoefficient) || skill.HealingMagicCoefficient < 0f ||
                !float.IsFinite(skill.RecoverySeconds) || skill.RecoverySeconds < 0f || skill.RecoverySeconds > 10f ||
                skill.MaximumTargets < 1 || skill.MaximumTargets > 16)
                errors.Add($"Skill {skill.Id} has invalid area or recovery tuning.");
            // Because `is` binds tighter than `&&`, this reads as (HealingArea or ProtectiveArea or
            // WebArea) and a bad area. Duration only has to be finite here, so zero or negative
            // durations pass for these three types.
            if (skill.EffectType is SkillEffectType.HealingArea or SkillEffectType.ProtectiveArea or SkillEffectType.WebArea &&
                (!float.IsFinite(skill.Radius) || skill.Radius <= 0f || !float.IsFinite(skill.DurationSeconds)))
                errors.Add($"Skill {skill.Id} must define a finite positive area.");
            // A repulsion aura needs a duration from 3 through 8 seconds inclusive and a finite
            // positive radius; for example, 2.5 seconds fails.
            if (skill.EffectType == SkillEffectType.RepulsionAura &&
                (!float.IsFinite(skill.DurationSeconds) || skill.DurationSeconds is < 3f or > 8f || !float.IsFinite(skill.Radius) || skill.Radius <= 0f))
                errors.Add($"Skill {skill.Id} repulsion aura requires a positive radius and 3-8 second duration.");
            // A parent id of 0 means no parent. Any other value must name a skill.
            if (skill.SpecializationParentSkillId != 0 && !data.Skills.ContainsKey(skill.SpecializationParentSkillId))
                errors.Add($"Skill {skill.Id} references missing parent skill {skill.SpecializationParentSkillId}.");
            // A summon must name a creature in the catalog.
            if (skill.Summon is { } summon && !data.Creatures.ContainsKey(summon.CreatureTemplateId))
                errors.Add($"Skill {skill.Id} references missing summoned creature {summon.CreatureTemplateId}.");
        }
    }

    /// <summary>
    /// For each area, the roster and patrol structure is checked first, then the scalar ranges,
    /// then the weighted creature list, and last the variant weights.
    /// </summary>
    private static void ValidateNeutralSpawnAreas(GameDataCatalog data, List<string> errors)
    {
        foreach (var area in data.NeutralSpawnAreas.Values)
        {
            // A null roster or patrol gives one message and skips the roster and patrol content
            // checks.
            if (area.Roster is null || area.Patrol is null)
                errors.Add($"Spawn site {area.Id} must use arrays for its roster and patrol.");
            else
            {
                // An empty roster is allowed. Otherwise its length must equal MaxActive, so
                // MaxActive 3 with a two-entry roster fails.
                if (area.Roster.Length != 0 && area.Roster.Length != area.MaxActive)
                    errors.Add($"Spawn site {area.Id} roster must fill its capacity exactly.");
                foreach (var creatureId in area.Roster)
                    if (!data.Creatures.ContainsKey(creatureId))
                        errors.Add($"Spawn site {area.Id} references missing creature {creatureId}.");
                foreach (var point in area.Patrol)
                    if (!float.IsFinite(point.X) || !float.IsFinite(point.Z))
                        errors.Add($"Spawn site {area.Id} has a non-finite patrol point.");
            }
            if (string.IsNullOrWhiteSpace(area.Id))
                errors.Add("Neutral spawn area must have an id.");
            if (area.ArenaIndex < 0 || area.ArenaIndex >= ArenaCount)
                errors.Add($"Neutral spawn area {area.Id} has invalid arena index {area.ArenaIndex}.");
            if (area.Radius <= 0f)
                errors.Add($"Neutral spawn area {area.Id} must have a positive radius.");
            if (area.MaxActive <= 0)
                errors.Add($"Neutral spawn area {area.Id} must allow at least one active creature.");
            if (area.CheckIntervalTicks <= 0)
                errors.Add($"Neutral spawn area {area.Id} must have a positive check interval.");
            if (area.MinPlayerDistance < 0f)
                errors.Add($"Neutral spawn area {area.Id} must not use a negative player distance.");
            // Only the Neutral, Creature and Aggressive behaviours are accepted.
            if (area.Behavior is not BrileTec.Shared.AI.AIBehaviorType.Neutral
                and not BrileTec.Shared.AI.AIBehaviorType.Creature
                and not BrileTec.Shared.AI.AIBehaviorType.Aggressive)
                errors.Add($"Neutral spawn area {area.Id} uses unsupported behavior {area.Behavior}.");

            // Negative weights are clamped to zero before summing so they can't cancel positive
            // ones. Weights 2 and -5 give a total of 2, and only the -5 entry is reported.
            var weightTotal = 0f;
            // A null or empty list produces two messages: this one, and the zero-total one below.
            if (area.Creatures is null || area.Creatures.Count == 0)
                errors.Add($"Neutral spawn area {area.Id} must list at least one creature.");
            else
            {
                foreach (var creature in area.Creatures)
                {
                    if (!data.Creatures.ContainsKey(creature.CreatureId))
                        errors.Add($"Neutral spawn area {area.Id} references missing creature {creature.CreatureId}.");
                    if (creature.Weight <= 0f)
                        errors.Add($"Neutral spawn area {area.Id} creature {creature.CreatureId} must have positive weight.");
                    weightTotal += MathF.Max(0f, creature.Weight);
                }
            }
            if (weightTotal <= 0f)
                errors.Add($"Neutral spawn area {area.Id} must have a positive creature weight total.");

            // A missing variant block is replaced with a default instance, which must pass the
            // checks below.
            var variants = area.Variants ?? new NeutralSpawnVariantWeights();
            if (variants.BaseWeight < 0f || variants.EliteIWeight < 0f || variants.EliteIIWeight < 0f || variants.LeaderWeight < 0f)
                errors.Add($"Neutral spawn area {area.Id} variant weights must not be negative.");
            // Uses the same clamping as the creature weights, so all four weights at zero, or only
            // negative weights, fail.
            var variantWeightTotal = MathF.Max(0f, variants.BaseWeight) + MathF.Max(0f, variants.EliteIWeight) +
                MathF.Max(0f, variants.EliteIIWeight) + MathF.Max(0f, variants.LeaderWeight);
            if (variantWeightTotal <= 0f)
                errors.Add($"Neutral spawn area {area.Id} must have a positive variant weight total.");
        }
    }

    /// <summary>
    /// An empty table gives one error and ends the check. Otherwise each area's arena, zone and
    /// grid bounds are checked.
    /// </summary>
    private static void ValidateSettlementAreas(GameDataCatalog data, List<string> errors)
    {
        if (data.SettlementAreas.Count == 0)
        {
            errors.Add("Settlement areas must include at least one authored zone.");
            return;
        }
        foreach (var area in data.SettlementAreas.Values)
        {
            if (area.ArenaIndex < 0 || area.ArenaIndex >= ArenaCount)
                errors.Add($"Settlement area {area.Id} has invalid arena index {area.ArenaIndex}.");
            // The zone is printed as its byte value, so an undefined value still shows as a
            // number.
            if (!Enum.IsDefined(area.Zone))
                errors.Add($"Settlement area {area.Id} has invalid zone {(byte)area.Zone}.");
            // Equal bounds pass. Only a minimum above its maximum fails.
            if (area.MinGridX > area.MaxGridX || area.MinGridZ > area.MaxGridZ)
                errors.Add($"Settlement area {area.Id} has an inverted grid rectangle.");
        }
    }

    /// <summary>
    /// Zero build ticks are allowed, and only negative values fail. Missing material templates are
    /// reported here, which is why the obtainability check skips them.
    /// </summary>
    private static void ValidateBuildPieces(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        foreach (var piece in data.BuildPieces.Values)
        {
            if (piece.BuildTicks < 0)
                errors.Add($"Build piece {piece.Id} must not have negative buildTicks.");
            foreach (var material in piece.Materials)
                if (!itemTemplates.TryGet(material.ItemTemplateId, out _))
                    errors.Add($"Build piece {piece.Id} requires missing item {material.ItemTemplateId}.");
        }
    }

    /// <summary>
    /// Each item template may come from at most one pickup. The first pickup id seen is kept and
    /// named in later conflicts.
    /// </summary>
    private static void ValidateMaterialPickups(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        var pickupItemIds = new Dictionary<int, int>();
        foreach (var pickup in data.MaterialPickups.Values)
        {
            if (!itemTemplates.TryGet(pickup.ItemTemplateId, out _))
                errors.Add($"Material pickup {pickup.Id} references missing item {pickup.ItemTemplateId}.");
            if (pickup.Quantity <= 0)
                errors.Add($"Material pickup {pickup.Id} must grant a positive quantity.");
            if (pickup.MaxActive <= 0)
                errors.Add($"Material pickup {pickup.Id} must allow at least one active pickup.");
            if (pickup.CollectionRadius <= 0f)
                errors.Add($"Material pickup {pickup.Id} must have a positive collection radius.");
            // MinWave equal to MaxWave is a valid single-wave range.
            if (pickup.MinWave > pickup.MaxWave)
                errors.Add($"Material pickup {pickup.Id} has an invalid wave range.");
            // Runs whether or not the template exists, so duplicates are still caught for unknown
            // item ids.
            if (pickupItemIds.TryGetValue(pickup.ItemTemplateId, out var existingPickupId))
                errors.Add($"Material pickup item {pickup.ItemTemplateId} is assigned to both pickup {existingPickupId} and pickup {pickup.Id}.");
            else
                pickupItemIds[pickup.ItemTemplateId] = pickup.Id;
        }
    }

    /// <summary>
    /// A material counts as obtainable if any authored source lists it. The source itself is not
    /// checked further.
    /// </summary>
    private static void ValidateBuildMaterialObtainability(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        // Built once and reused for every piece.
        var obtainable = BuildObtainableItemSet(data);
        foreach (var piece in data.BuildPieces.Values)
        {
            foreach (var material in piece.Materials)
            {
                if (!itemTemplates.TryGet(material.ItemTemplateId, out _)) continue;
                if (!obtainable.Contains(material.ItemTemplateId))
                    errors.Add($"Build piece {piece.Id} requires item {material.ItemTemplateId}, but no acquisition source is authored.");
            }
        }
    }

    /// <summary>
    /// Build piece ids share the item template id space. When a template has a piece's id, its
    /// category must be "Build Kit", compared without regard to case. Pieces with no matching
    /// template pass.
    /// </summary>
    private static void ValidateBuildItemCollisions(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        foreach (var piece in data.BuildPieces.Values)
        {
            if (!itemTemplates.TryGet(piece.Id, out var item)) continue;
            var isBuildKit = string.Equals(item.Category, "Build Kit", StringComparison.OrdinalIgnoreCase);
            if (!isBuildKit)
                errors.Add($"Build piece {piece.Id} shares an item template id with '{item.Name}' but that item is not marked as a Build Kit.");
        }
    }

    /// <summary>
    /// Collects item ids from class starting items and equipment, creature loot, shop stock, recipe
    /// outputs, quest rewards and material pickups. Ids are added whether or not a template exists.
    /// </summary>
    private static HashSet<int> BuildObtainableItemSet(GameDataCatalog data)
    {
        var result = new HashSet<int>();
        foreach (var cls in data.Classes.Values)
        {
            foreach (var itemId in cls.StartingItems ?? Array.Empty<int>()) result.Add(itemId);
            // Only the dictionary values are used; the equipment keys are ignored.
            if (cls.StartingEquipment is { } equipment)
                foreach (var itemId in equipment.Values) result.Add(itemId);
        }
        foreach (var creature in data.Creatures.Values)
            foreach (var loot in creature.LootTable) result.Add(loot.ItemTemplateId);
        foreach (var shop in data.Shops.Values)
            foreach (var entry in shop.Items) result.Add(entry.ItemTemplateId);
        foreach (var recipe in data.CraftingRecipes.Values) result.Add(recipe.OutputItemTemplateId);
        foreach (var quest in data.Quests.Values)
            foreach (var reward in quest.Rewards.Items) result.Add(reward.ItemTemplateId);
        foreach (var pickup in data.MaterialPickups.Values)
            result.Add(pickup.ItemTemplateId);
        return result;
    }

    /// <summary>
    /// For each wave from minWave to maxWave inclusive, at least one creature with positive
    /// SpawnWeight must include that wave in its MinWave to MaxWave range. With the defaults 1 to
    /// 13, if every creature stops at MaxWave 12, wave 13 gets one error.
    /// </summary>
    private static void ValidateWaveCoverage(GameDataCatalog data, int minWave, int maxWave, List<string> errors)
    {
        for (var wave = minWave; wave <= maxWave; wave++)
        {
            // Scans all creatures once per wave, so the cost is the number of waves times the
            // number of creatures.
            var covered = data.Creatures.Values.Any(c =>
                c.MinWave <= wave && c.MaxWave >= wave && c.SpawnWeight > 0f);
            if (!covered)
                errors.Add($"No creature covers wave {wave}.");
        }
    }

    /// <summary>
    /// Route ids must be unique across all themes. Connection points are keyed by arena and
    /// connection id and must agree in position wherever they recur.
    /// </summary>
    private static void ValidateArenaThemes(GameDataCatalog data, List<string> errors)
    {
        // An absent handle coordinate is valid. A present one must be finite and within 104 units
        // of zero, the same bound used for route points.
        bool ValidHandle(float? value) => value is not { } numeric ||
            (float.IsFinite(numeric) && Math.Abs(numeric) <= 104f);
        var routeIds = new HashSet<string>(StringComparer.Ordinal);
        // Stores the last position seen for each connection, so after a conflict the later
        // position becomes the reference for further points.
        var connections = new Dictionary<(int ArenaIndex, string ConnectionId), (float X, float Z)>();
        foreach (var theme in data.ArenaThemes.Values)
        {
            // A null route list skips the rest of this theme, including the name, colour, modifier
            // and lighting checks.
            if (theme.Routes is null) { errors.Add($"arenaThemes: {theme.Id} routes must not be null."); continue; }
            foreach (var route in theme.Routes)
            {
                if (route is null) { errors.Add("arenaThemes: route must not be null."); continue; }
                // Blank ids are never added to the set. The ordinal comparer makes ids
                // case-sensitive.
                if (string.IsNullOrWhiteSpace(route.Id) || !routeIds.Add(route.Id))
                    errors.Add("arenaThemes: route IDs must be nonempty and globally unique.");
                // A route must sit in a valid arena that equals its theme's id, so a theme id out
                // of range also fails every route in it.
                if (route.ArenaIndex is < 0 or >= ArenaCount || route.ArenaIndex != theme.Id)
                    errors.Add($"arenaThemes: route {route.Id} must belong to its arena row.");
                // Surface and road class must match these exact, case-sensitive strings.
                if (route.Surface is not ("TroddenPath" or "CobbledRoad"))
                    errors.Add($"arenaThemes: route {route.Id} has an unknown surface.");
                if (route.RoadClass is not ("Main" or "Trail"))
                    errors.Add($"arenaThemes: route {route.Id} has an unknown road class.");
                // Half-width must be from 0.5 to 8 inclusive. Strength must be above 0 and at most
                // 1, so 0 fails and 1 passes.
                if (!float.IsFinite(route.HalfWidth) || route.HalfWidth < 0.5f || route.HalfWidth > 8f ||
                    !float.IsFinite(route.Strength) || route.Strength <= 0f || route.Strength > 1f)
                    errors.Add($"arenaThemes: route {route.Id} width/strength is invalid.");
                // A route with a bad point list is not examined further.
                if (route.Points is null || route.Points.Count is < 2 or > 128)
                { errors.Add($"arenaThemes: route {route.Id} needs 2..128 points."); continue; }
                for (var pointIndex = 0; pointIndex < route.Points.Count; pointIndex++)
                {
                    var point = route.Points[pointIndex];
                    // Null and out-of-bounds points are reported, and only in-bounds points get
                    // the adjacency test.
                    if (point is null || !float.IsFinite(point.X) || !float.IsFinite(point.Z) ||
                        Math.Abs(point.X) > 104f || Math.Abs(point.Z) > 104f)
                        errors.Add($"arenaThemes: route {route.Id} point {pointIndex} is outside the finite local corridor.");
                    else if (pointIndex > 0)
                    {
                        var previous = route.Points[pointIndex - 1];
                        // Adjacent points closer than 0.01 in summed absolute X and Z difference
                        // count as repeats: (1,1) then (1.004,1.004) sums to 0.008 and fails. The
                        // previous point may itself be out of bounds; only a null one is skipped.
                        if (previous is not null &&
                            Math.Abs(point.X - previous.X) + Math.Abs(point.Z - previous.Z) < 0.01f)
                            errors.Add($"arenaThemes: route {route.Id} repeats adjacent point {pointIndex}.");
                    }
                    // A null point was already reported and has no fields to read.
                    if (point is null) continue;
                    if (!string.IsNullOrEmpty(point.ConnectionId))
                    {
                        var key = (route.ArenaIndex, point.ConnectionId);
                        // Positions are compared with the same 0.01 summed-difference tolerance.
                        // The first occurrence only records the position.
                        if (connections.TryGetValue(key, out var existing) &&
                            Math.Abs(existing.X - point.X) + Math.Abs(existing.Z - point.Z) > 0.01f)
                            errors.Add($"arenaThemes: connection {point.ConnectionId} has conflicting positions.");
                        connections[key] = (point.X, point.Z);
                    }
                    if (point.HalfWidth is { } width && (!float.IsFinite(width) || width is < 0.5f or > 8f))
                        errors.Add($"arenaThemes: route {route.Id} has an invalid point width.");
                    // Each handle pair must be all-or-nothing: IncomingX without IncomingZ fails,
                    // as does any present coordinate that ValidHandle rejects. `is not null` binds
                    // tighter than `==`, so each side of the comparison is a bool.
                    var handlesAreComplete = point.IncomingX is not null == (point.IncomingZ is not null) &&
                        point.OutgoingX is not null == (point.OutgoingZ is not null) &&
                        ValidHandle(point.IncomingX) && ValidHandle(point.IncomingZ) &&
                        ValidHandle(point.OutgoingX) && ValidHandle(point.OutgoingZ);
                    if (!handlesAreComplete)
                        errors.Add($"arenaThemes: route {route.Id} has invalid curve handles.");
                    // The destination must be a different arena within 0..ArenaCount-1.
                    if (point.PassageDestination is { } destination &&
                        (destination is < 0 or >= ArenaCount || destination == route.ArenaIndex))
                        errors.Add($"arenaThemes: route {route.Id} has an invalid passage destination.");
                    // A passage may sit only on the first or last point. A destination on a middle
                    // point gets this message even if the destination itself is valid.
                    if (point.PassageDestination is not null && pointIndex != 0 && pointIndex != route.Points.Count - 1)
                        errors.Add($"arenaThemes: route {route.Id} passage must be a route endpoint.");
                }
            }
            // Runs after the route loop, so a theme's route messages come before its id message.
            if (theme.Id is < 0 or >= ArenaCount)
                errors.Add($"arenaThemes: id {theme.Id} is outside the ArenaTheme enum range 0..{ArenaCount - 1} (themes are code-assigned per arena).");
            if (string.IsNullOrWhiteSpace(theme.Name)) errors.Add($"arenaThemes: theme {theme.Id} requires a name.");
            // Each of the nine colour fields must pass IsHexColor, and a null colour fails.
            foreach (var (field, color) in new (string Field, string Value)[]
            {
                ("ground", theme.Ground), ("wall", theme.Wall), ("cap", theme.Cap), ("pad", theme.Pad),
                ("treeLeaf", theme.TreeLeaf), ("treeBark", theme.TreeBark), ("bush", theme.Bush),
                ("rock", theme.Rock), ("accent", theme.Accent)
            })
                if (!IsHexColor(color))
                    errors.Add($"arenaThemes: theme {theme.Id} {field} '{color}' must be a #RRGGBB color.");
            var modifiers = theme.Modifiers;
            // A multiplier must be finite, above 0 and at most 10; for example, 0 and 10.5 fail
            // while 10 passes.
            foreach (var (field, value) in new (string Field, float Value)[]
            {
                ("enemyHealthMultiplier", modifiers.EnemyHealthMultiplier),
                ("enemySpeedMultiplier", modifiers.EnemySpeedMultiplier),
                ("towerRangeMultiplier", modifiers.TowerRangeMultiplier),
                ("enemyDamageMultiplier", modifiers.EnemyDamageMultiplier)
            })
                if (!float.IsFinite(value) || value <= 0f || value > 10f)
                    errors.Add($"arenaThemes: theme {theme.Id} {field} {value} must be a finite multiplier in (0, 10].");

            // Runs for every theme whose route list is non-null.
            ValidateArenaThemeLighting(theme.Id, theme.Lighting, errors);
        }
    }

    /// <summary>
    /// Each lighting value must be finite and inside its inclusive range from the table. A null
    /// block gives one error and stops further lighting checks.
    /// </summary>
    private static void ValidateArenaThemeLighting(int themeId, ArenaThemeLighting lighting, List<string> errors)
    {
        if (lighting is null)
        {
            errors.Add($"arenaThemes: theme {themeId} lighting must not be null (omit it to take the defaults).");
            return;
        }
        foreach (var (field, value, minimum, maximum) in new (string Field, float Value, float Minimum, float Maximum)[]
        {
            ("lighting.sunScale", lighting.SunScale, 0.05f, 4f),
            ("lighting.ambientScale", lighting.AmbientScale, 0.05f, 4f),
            ("lighting.exposureOffsetStops", lighting.ExposureOffsetStops, -3f, 3f),
            ("lighting.torchIntensityScale", lighting.TorchIntensityScale, 0f, 4f),
            ("lighting.torchRangeScale", lighting.TorchRangeScale, 0.25f, 3f),
            ("lighting.torchFlickerAmount", lighting.TorchFlickerAmount, 0f, 3f),
            ("lighting.torchFlickerSpeed", lighting.TorchFlickerSpeed, 0.1f, 4f),
            ("lighting.flamePower", lighting.FlamePower, 0.1f, 3f),
            ("lighting.flameHeat", lighting.FlameHeat, 0.2f, 2.5f),
            ("lighting.flameSmoke", lighting.FlameSmoke, 0f, 2.5f),
            ("lighting.sootStrength", lighting.SootStrength, 0f, 1f)
        })
        {
            if (!float.IsFinite(value) || value < minimum || value > maximum)
                errors.Add($"arenaThemes: theme {themeId} {field} {value} must be within [{minimum}, {maximum}].");
        }
        // A null or empty torch colour is accepted. Otherwise it must use the same format as the
        // theme colours.
        if (!string.IsNullOrEmpty(lighting.TorchColor) && !IsHexColor(lighting.TorchColor))
            errors.Add($"arenaThemes: theme {themeId} lighting.torchColor '{lighting.TorchColor}' must be empty or a #RRGGBB color.");
    }

    /// <summary>
    /// Accepts exactly '#' followed by six hex digits in either case, such as "#a0B1c2".
    /// Three-digit and eight-digit forms fail on length.
    /// </summary>
    private static bool IsHexColor(string value)
    {
        if (value is null || value.Length != 7 || value[0] != '#') return false;
        for (var i = 1; i < 7; i++)
            if (!Uri.IsHexDigit(value[i])) return false;
        return true;
    }

    /// <summary>
    /// Checks the wave tier arrays, the carrier and container rates, the restock interval, the ten
    /// fixed per-wave enemy counts and the fallback formula inputs.
    /// </summary>
    private static void ValidateGameplayTuning(GameDataCatalog data, List<string> errors)
    {
        var tuning = data.GameplayTuning;
        ValidateWaveTiers(tuning.WaveCountTiers, "count", errors);
        ValidateWaveTiers(tuning.WaveHealthTiers, "health", errors);
        // Null-conditional lengths compare equal when both arrays are null. This fires only when
        // exactly one array is null or the lengths differ, such as 3 count tiers against 4 health
        // tiers.
        if (tuning.WaveCountTiers?.Length != tuning.WaveHealthTiers?.Length)
            errors.Add("Gameplay tuning wave count and health tier arrays must have the same length.");
        // Rates are probabilities, with 0 and 1 inclusive.
        if (tuning.OrdinaryHumanoidGoldCarrierRate is < 0f or > 1f)
            errors.Add("Gameplay tuning ordinary humanoid gold-carrier rate must be between 0 and 1.");
        if (tuning.OrdinaryLootContainerRate is < 0f or > 1f)
            errors.Add("Gameplay tuning ordinary loot-container rate must be between 0 and 1.");
        if (tuning.NpcShopRestockTicks <= 0)
            errors.Add("Gameplay tuning NPC shop restock ticks must be positive.");
        int[] enemyCounts = {
            tuning.Wave1EnemyCount, tuning.Wave2EnemyCount, tuning.Wave3EnemyCount, tuning.Wave4EnemyCount,
            tuning.Wave5EnemyCount, tuning.Wave6EnemyCount, tuning.Wave7EnemyCount, tuning.Wave8EnemyCount,
            tuning.Wave9EnemyCount, tuning.Wave10EnemyCount
        };
        // Messages number waves from 1, so index 0 is wave 1.
        for (var wave = 0; wave < enemyCounts.Length; wave++)
            if (enemyCounts[wave] <= 0)
                errors.Add($"Gameplay tuning wave {wave + 1} enemy count must be positive.");
        if (tuning.EnemyCountFallbackBase <= 0f)
            errors.Add("Gameplay tuning enemy count fallback base must be positive.");
        if (tuning.EnemyCountFallbackPerWave <= 0f)
            errors.Add("Gameplay tuning enemy count fallback per-wave value must be positive.");
    }

    /// <summary>
    /// Needs at least two entries, each finite and positive, in non-decreasing order; equal
    /// neighbours pass. Each decreasing pair adds a message, so [1, 2, 1.5, 1] is reported twice.
    /// </summary>
    private static void ValidateWaveTiers(float[]? tiers, string label, List<string> errors)
    {
        // A null or too-short array stops here, so its values are not checked.
        if (tiers is null || tiers.Length < 2)
        {
            errors.Add($"Gameplay tuning wave {label} tiers must contain at least two rows.");
            return;
        }
        for (var index = 0; index < tiers.Length; index++)
        {
            if (!float.IsFinite(tiers[index]) || tiers[index] <= 0f)
                errors.Add($"Gameplay tuning wave {label} tier {index + 1} must be finite and positive.");
            if (index > 0 && tiers[index] < tiers[index - 1])
                errors.Add($"Gameplay tuning wave {label} tiers must be non-decreasing.");
        }
    }
}
