/*
 * Checks a loaded game data catalog and an item template database for broken cross-references and
 * out-of-range tuning values, and returns the problems as readable messages. Validate runs a fixed
 * sequence of per-area checks, and each check appends to one shared list, so an empty result means
 * every check passed. Reference checks look ids up in the catalog's dictionaries or in the
 * template database. Value checks test numbers for finiteness, inclusive or exclusive ranges, and
 * ordering. The build-material check compares piece materials against a set gathered from every
 * authored acquisition source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Shared.AI;
using BrileTec.Shared.Items;

namespace BrileTec.Shared.GameData;

public static class GameDataManifestValidator
{
    /// <summary>
    /// Valid arena indices run from 0 to this count minus one, so 0 through 8. The wave-quest,
    /// spawn-area and settlement checks use this bound.
    /// </summary>
    private const int Phase1ArenaCount = 9;
    /// <summary>
    /// Stat keys an item may carry. Lookup ignores case, so "attack" and "ATTACK" both match. Each
    /// key not listed here adds one error for that item.
    /// </summary>
    private static readonly HashSet<string> SupportedItemStatKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "Attack",
        "Defense",
        "MagicPower",
        "MagicResistance",
        "CritChance",
        "CritMultiplier",
        "AttackSpeed",
        "LifeSteal",
        "ArmorPen",
        "SpellPen",
        "DamageAmp",
        "DamageReduction",
        "Thorns",
        "Heal",
        "ManaRestore",
        "EnergyRestore",
        "MaxHealth",
        "MaxMana",
        "MaxEnergy",
        "MoveSpeed",
        "ManaRegen",
        "EnergyRegen",
        "FireResist",
        "IceResist",
        "LightningResist",
        "PoisonResist",
        "HolyResist",
        "ShadowResist",
    };

    /// <summary>
    /// Null arguments throw before any check runs. minWave and maxWave bound only the wave coverage
    /// check, so the defaults check waves 1 through 13 inclusive.
    /// </summary>
    public static IReadOnlyList<string> Validate(GameDataCatalog data, ItemTemplateDatabase itemTemplates, int minWave = 1, int maxWave = 13)
    {
        if (data == null) throw new ArgumentNullException(nameof(data));
        if (itemTemplates == null) throw new ArgumentNullException(nameof(itemTemplates));
        // The single list shared by every check. Checks only append, so messages come out in the
        // order of the calls below.
        var errors = new List<string>();
        ValidateItems(data, itemTemplates, errors);
        ValidateQuests(data, itemTemplates, errors);
        ValidateNpcs(data, itemTemplates, errors);
        ValidateShops(data, itemTemplates, errors);
        ValidateRecipes(data, itemTemplates, errors);
        ValidateCreatures(data, itemTemplates, errors);
        // These checks need only the catalog, because they never resolve item templates.
        ValidateSkillReferences(data, errors);
        ValidateNeutralSpawnAreas(data, errors);
        ValidateSettlementAreas(data, errors);
        ValidateBuildPieces(data, itemTemplates, errors);
        ValidateMaterialPickups(data, itemTemplates, errors);
        // Runs after ValidateBuildPieces. A material whose template is missing was already
        // reported there and is skipped here, so it is not reported twice.
        ValidateBuildMaterialObtainability(data, itemTemplates, errors);
        ValidateBuildItemCollisions(data, itemTemplates, errors);
        ValidateGameplayTuning(data, errors);
        ValidateArenaThemes(data, errors);
        ValidateWaveCoverage(data, minWave, maxWave, errors);
        return errors;
    }

    /// <summary>
    /// For each template, checks stat keys, that an equippable item has a slot, that a weapon has a
    /// visual, and that any granted passive skill is consistent.
    /// </summary>
    private static void ValidateItems(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        foreach (ItemTemplate template in itemTemplates.All)
        {
            foreach (KeyValuePair<string, int> stat in template.Stats)
            {
                if (!SupportedItemStatKeys.Contains(stat.Key))
                    errors.Add($"Item {template.TemplateId} '{template.Name}' uses unsupported stat '{stat.Key}' with no authoritative runtime consumer.");
            }

            if (template.IsEquippable && template.EquipSlots == EquipSlot.None)
                errors.Add($"Item {template.TemplateId} '{template.Name}' is equippable but has no supported slot.");
            if (template.WeaponType != CombatCore.Attacks.WeaponType.None && !template.Visual.HasWeaponVisual)
                errors.Add($"Weapon {template.TemplateId} '{template.Name}' has no player-facing weapon visual.");
            // The three passive failures are tried in order: not equippable, then skill missing,
            // then wrong kind or effect. At most one message is added per item.
            if (template.PassiveSkillId.HasValue)
            {
                int passiveSkillId = template.PassiveSkillId.Value;
                if (!template.IsEquippable)
                    errors.Add($"Item {template.TemplateId} '{template.Name}' grants passive skill {passiveSkillId} but is not equippable.");
                else if (!data.TryGetSkill(passiveSkillId, out SkillDefinition skill))
                    errors.Add($"Item {template.TemplateId} '{template.Name}' grants missing passive skill {passiveSkillId}.");
                else if (skill.Kind != SkillKind.Passive
                    || skill.PassiveEffect == PassiveEffectType.None
                    || !IsSupportedPassiveEffect(skill.PassiveEffect))
                {
                    errors.Add($"Item {template.TemplateId} '{template.Name}' passiveSkillId {passiveSkillId} must reference a supported Passive skill with a non-None passiveEffect.");
                }
            }
        }
    }

    /// <summary>
    /// Only these three effect values count as supported. Every other value, None included, returns
    /// false.
    /// </summary>
    private static bool IsSupportedPassiveEffect(PassiveEffectType effect)
        => effect is PassiveEffectType.PractisedSp or PassiveEffectType.ProtectiveHands or PassiveEffectType.Mastermind;

    /// <summary>
    /// Checks quest prerequisites, objective targets by type, and reward item templates.
    /// </summary>
    private static void ValidateQuests(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        foreach (QuestDefinition quest in data.Quests.Values)
        {
            // A null prerequisite list is treated as empty. Each listed id must be a quest key.
            foreach (int requiredQuestId in quest.RequiredQuestIds ?? [])
            {
                if (!data.Quests.ContainsKey(requiredQuestId))
                    errors.Add($"Quest {quest.Id} requires missing quest {requiredQuestId}.");
            }
            foreach (QuestObjectiveDefinition objective in quest.Objectives)
            {
                // TargetId means a different kind of id for each objective type. Types without a
                // case here get no target check.
                switch (objective.Type)
                {
                    case QuestObjectiveType.InteractNpc:
                        if (!data.Npcs.ContainsKey(objective.TargetId)) errors.Add($"Quest {quest.Id} references missing NPC {objective.TargetId}.");
                        break;
                    case QuestObjectiveType.CollectItem:
                        if (!itemTemplates.TryGet(objective.TargetId, out _)) errors.Add($"Quest {quest.Id} references missing item {objective.TargetId}.");
                        break;
                    case QuestObjectiveType.KillCreature:
                        if (!data.Creatures.ContainsKey(objective.TargetId)) errors.Add($"Quest {quest.Id} references missing creature {objective.TargetId}.");
                        break;
                    case QuestObjectiveType.CraftRecipe:
                        // A TargetId of zero or less skips the lookup. For example, 0 passes,
                        // while 7 must be a key in CraftingRecipes.
                        if (objective.TargetId > 0 && !data.CraftingRecipes.ContainsKey(objective.TargetId)) errors.Add($"Quest {quest.Id} references missing recipe {objective.TargetId}.");
                        break;
                    case QuestObjectiveType.CompleteWave:
                        // Wave objectives must target an arena index from 0 through 8. For
                        // example, 9 and -1 both fail.
                        if (objective.TargetId < 0 || objective.TargetId >= Phase1ArenaCount) errors.Add($"Quest {quest.Id} references invalid wave arena target {objective.TargetId}.");
                        break;
                    case QuestObjectiveType.CompleteEncounter:
                        // Encounter targets must lie in 101..105 inclusive. For example, 100 and
                        // 106 fail.
                        if (objective.TargetId is < 101 or > 105) errors.Add($"Quest {quest.Id} references invalid chapter encounter {objective.TargetId}.");
                        break;
                }
            }
            // Every reward item must resolve to an existing template.
            foreach (QuestRewardItem reward in quest.Rewards.Items)
            {
                if (!itemTemplates.TryGet(reward.ItemTemplateId, out _)) errors.Add($"Quest {quest.Id} rewards missing item {reward.ItemTemplateId}.");
            }
        }
    }

    /// <summary>
    /// Checks that NPC names are unique per arena and that each shop and crafting station has at
    /// most one NPC owner per arena. Also checks that shop, station and quest references exist, and
    /// that costume items exist.
    /// </summary>
    private static void ValidateNpcs(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        // Keys include the arena index, so two NPCs in different arenas may share a name.
        var names = new HashSet<(int Arena, string Name)>();
        var shopOwners = new Dictionary<(int Arena, int ShopId), int>();
        var stationOwners = new Dictionary<(int Arena, int StationId), int>();
        foreach (NpcDefinition npc in data.Npcs.Values)
        {
            // Names are trimmed and upper-cased invariantly before comparison, so " Guard " and
            // "guard" collide in the same arena.
            string normalizedName = (npc.Name ?? string.Empty).Trim().ToUpperInvariant();
            // Null, empty and whitespace-only names all normalize to empty. They are reported as
            // missing names, never as duplicates.
            if (string.IsNullOrWhiteSpace(normalizedName))
                errors.Add($"NPC {npc.Id} must have a name.");
            else if (!names.Add((npc.ArenaIndex, normalizedName)))
                errors.Add($"Arena {npc.ArenaIndex} has duplicate NPC name '{npc.Name}'.");

            // When the shop is missing, ownership is not recorded, so a missing shop id never also
            // triggers the duplicate-owner message.
            if (npc.ShopId.HasValue && !data.Shops.ContainsKey(npc.ShopId.Value))
                errors.Add($"NPC {npc.Id} references missing shop {npc.ShopId.Value}.");
            else if (npc.ShopId.HasValue)
            {
                var shopKey = (npc.ArenaIndex, npc.ShopId.Value);
                // The first NPC seen in dictionary enumeration keeps ownership, and later ones are
                // reported against it. For example, if NPC 4 comes before NPC 9 and both use shop
                // 3 in arena 2, the message names "NPC 4 and NPC 9".
                if (shopOwners.TryGetValue(shopKey, out int ownerId))
                    errors.Add($"Arena {npc.ArenaIndex} assigns shop {npc.ShopId.Value} to both NPC {ownerId} and NPC {npc.Id}.");
                else
                    shopOwners[shopKey] = npc.Id;
            }

            if (npc.CraftingStationId.HasValue && !data.CraftingStations.ContainsKey(npc.CraftingStationId.Value))
                errors.Add($"NPC {npc.Id} references missing crafting station {npc.CraftingStationId.Value}.");
            else if (npc.CraftingStationId.HasValue)
            {
                // Uses its own dictionary, so one NPC can hold both a shop and a station with the
                // same number without conflict.
                var stationKey = (npc.ArenaIndex, npc.CraftingStationId.Value);
                if (stationOwners.TryGetValue(stationKey, out int ownerId))
                    errors.Add($"Arena {npc.ArenaIndex} assigns crafting station {npc.CraftingStationId.Value} to both NPC {ownerId} and NPC {npc.Id}.");
                else
                    stationOwners[stationKey] = npc.Id;
            }

            foreach (int questId in npc.QuestIds ?? [])
            {
                if (!data.Quests.ContainsKey(questId))
                    errors.Add($"NPC {npc.Id} references missing quest {questId}.");
            }

            ValidateNpcCostume(npc, itemTemplates, errors);
        }
    }

    /// <summary>
    /// A null costume means there is nothing to check. Otherwise each of the five slots is checked
    /// on its own.
    /// </summary>
    private static void ValidateNpcCostume(NpcDefinition npc, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        NpcCostumeDefinition costume = npc.Costume;
        if (costume == null)
            return;
        ValidateCostumeSlot(npc.Id, "weapon", costume.Weapon, itemTemplates, errors);
        ValidateCostumeSlot(npc.Id, "armor", costume.Armor, itemTemplates, errors);
        ValidateCostumeSlot(npc.Id, "helmet", costume.Helmet, itemTemplates, errors);
        ValidateCostumeSlot(npc.Id, "boots", costume.Boots, itemTemplates, errors);
        ValidateCostumeSlot(npc.Id, "offhand", costume.Offhand, itemTemplates, errors);
    }

    /// <summary>
    /// A null slot is an empty slot and passes. The slot text only labels the message.
    /// </summary>
    private static void ValidateCostumeSlot(int npcId, string slot, int? templateId, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        if (!templateId.HasValue)
            return;
        if (!itemTemplates.TryGet(templateId.Value, out _))
            errors.Add($"NPC {npcId} costume {slot} references missing item {templateId.Value}.");
    }

    /// <summary>
    /// Only the existence of each stocked item template is checked here.
    /// </summary>
    private static void ValidateShops(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        foreach (ShopDefinition shop in data.Shops.Values)
        {
            foreach (ShopItemDefinition shopItem in shop.Items)
            {
                if (!itemTemplates.TryGet(shopItem.ItemTemplateId, out _))
                    errors.Add($"Shop {shop.Id} references missing item {shopItem.ItemTemplateId}.");
            }
        }
    }

    /// <summary>
    /// Checks the station–recipe link in both directions. Each recipe a station lists must point
    /// back to that station, and each recipe's station must list it.
    /// </summary>
    private static void ValidateRecipes(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        foreach (CraftingStationDefinition station in data.CraftingStations.Values)
        {
            foreach (int recipeId in station.RecipeIds ?? [])
            {
                // For example, if station 2 lists recipe 10 but the recipe's StationId is 3, this
                // gives a mismatch. The second loop also reports recipe 10 if station 3 does not
                // list it, so one broken link can yield two messages.
                if (!data.CraftingRecipes.TryGetValue(recipeId, out CraftingRecipeDefinition indexedRecipe))
                    errors.Add($"Crafting station {station.Id} references missing recipe {recipeId}.");
                else if (indexedRecipe.StationId != station.Id)
                    errors.Add($"Crafting station {station.Id} lists recipe {recipeId}, but that recipe belongs to station {indexedRecipe.StationId}.");
            }
        }

        foreach (CraftingRecipeDefinition recipe in data.CraftingRecipes.Values)
        {
            // The missing-station and not-listed messages exclude each other. The output and
            // ingredient checks below run either way.
            if (!data.CraftingStations.TryGetValue(recipe.StationId, out CraftingStationDefinition station))
                errors.Add($"Recipe {recipe.Id} references missing station {recipe.StationId}.");
            else if (!(station.RecipeIds ?? []).Contains(recipe.Id))
                errors.Add($"Recipe {recipe.Id} belongs to station {recipe.StationId}, but that station does not list the recipe.");

            if (!itemTemplates.TryGet(recipe.OutputItemTemplateId, out _)) errors.Add($"Recipe {recipe.Id} outputs missing item {recipe.OutputItemTemplateId}.");
            foreach (CraftingIngredientDefinition ingredient in recipe.Ingredients)
            {
                if (!itemTemplates.TryGet(ingredient.ItemTemplateId, out _)) errors.Add($"Recipe {recipe.Id} requires missing item {ingredient.ItemTemplateId}.");
            }
        }
    }

    /// <summary>
    /// Messages from EnemySkillCapabilities.Validate are appended as returned. The spec reference
    /// and each loot item template are then checked.
    /// </summary>
    private static void ValidateCreatures(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        foreach (CreatureDefinition creature in data.Creatures.Values)
        {
            errors.AddRange(EnemySkillCapabilities.Validate(creature, data.Skills));
            // An empty or whitespace spec id means no spec and is skipped. Any other value must be
            // an exact key in CreatureSpecs.
            if (!string.IsNullOrWhiteSpace(creature.CreatureSpecId) && !data.CreatureSpecs.ContainsKey(creature.CreatureSpecId))
                errors.Add($"Creature {creature.Id} references missing creature spec '{creature.CreatureSpecId}'.");
            foreach (LootTableEntry loot in creature.LootTable)
            {
                if (!itemTemplates.TryGet(loot.ItemTemplateId, out _)) errors.Add($"Creature {creature.Id} drops missing item {loot.ItemTemplateId}.");
            }
        }
    }

    /// <summary>
    /// Checks each skill's numeric tuning, area shape, parent skill and summoned creature.
    /// </summary>
    private static void ValidateSkillReferences(GameDataCatalog data, List<string> errors)
    {
        foreach (SkillDefinition skill in data.Skills.Values)
        {
            // The healing coefficient must be finite and at least 0, recovery must be finite
            // within [0, 10], and MaximumTargets must be 1..16. NaN fails the IsFinite tests. All
            // failures share one message.
            if (!float.IsFinite(skill.HealingMagicCoefficient) || skill.HealingMagicCoefficient < 0f
                || !float.IsFinite(skill.RecoverySeconds) || skill.RecoverySeconds < 0f || skill.RecoverySeconds > 10f
                || skill.MaximumTargets is < 1 or > 16)
            {
                errors.Add($"Skill {skill.Id} has invalid area or recovery tuning.");
            }
            // Only the three area effect types need a finite radius above zero and a finite
            // duration. Here duration may be zero or negative.
            if (skill.EffectType is SkillEffectType.AreaDamage or SkillEffectType.AreaHeal or SkillEffectType.AreaControl
                && (!float.IsFinite(skill.Radius) || skill.Radius <= 0f || !float.IsFinite(skill.DurationSeconds)))
            {
                errors.Add($"Skill {skill.Id} must define a finite positive area.");
            }
            // A parent id of 0 means no parent. Any other value must be a skill key.
            if (skill.SpecializationParentSkillId != 0 && !data.Skills.ContainsKey(skill.SpecializationParentSkillId))
                errors.Add($"Skill {skill.Id} references missing parent skill {skill.SpecializationParentSkillId}.");
            SummonSpec summon = skill.Summon;
            // Summon is optional. When set, its creature template must be a key in Creatures.
            if (summon != null && !data.Creatures.ContainsKey(summon.CreatureTemplateId))
                errors.Add($"Skill {skill.Id} references missing summoned creature {summon.CreatureTemplateId}.");
        }
    }

    /// <summary>
    /// Every check runs for each area even after an earlier one fails, so one bad area can produce
    /// many messages.
    /// </summary>
    private static void ValidateNeutralSpawnAreas(GameDataCatalog data, List<string> errors)
    {
        foreach (NeutralSpawnAreaDefinition area in data.NeutralSpawnAreas.Values)
        {
            // A null Roster or Patrol skips all roster and patrol element checks for that area.
            if (area.Roster == null || area.Patrol == null)
                errors.Add($"Spawn site {area.Id} must use arrays for its roster and patrol.");
            else
            {
                // An empty roster passes. A non-empty one must hold exactly MaxActive ids, so with
                // MaxActive 3, rosters of 2 or 4 fail.
                if (area.Roster.Length != 0 && area.Roster.Length != area.MaxActive)
                    errors.Add($"Spawn site {area.Id} roster must fill its capacity exactly.");
                foreach (int creatureId in area.Roster)
                    if (!data.Creatures.ContainsKey(creatureId)) errors.Add($"Spawn site {area.Id} references missing creature {creatureId}.");
                foreach (SpawnPatrolPoint point in area.Patrol)
                    if (!float.IsFinite(point.X) || !float.IsFinite(point.Z)) errors.Add($"Spawn site {area.Id} has a non-finite patrol point.");
            }
            if (string.IsNullOrWhiteSpace(area.Id)) errors.Add("Neutral spawn area must have an id.");
            if (area.ArenaIndex is < 0 or >= Phase1ArenaCount) errors.Add($"Neutral spawn area {area.Id} has invalid arena index {area.ArenaIndex}.");
            if (area.Radius <= 0f) errors.Add($"Neutral spawn area {area.Id} must have a positive radius.");
            if (area.MaxActive <= 0) errors.Add($"Neutral spawn area {area.Id} must allow at least one active creature.");
            if (area.CheckIntervalTicks <= 0) errors.Add($"Neutral spawn area {area.Id} must have a positive check interval.");
            if (area.MinPlayerDistance < 0f) errors.Add($"Neutral spawn area {area.Id} must not use a negative player distance.");
            // Only the Neutral, Creature and Aggressive behaviors are accepted.
            if (area.Behavior is not AIBehaviorType.Neutral and not AIBehaviorType.Creature and not AIBehaviorType.Aggressive)
                errors.Add($"Neutral spawn area {area.Id} uses unsupported behavior {area.Behavior}.");

            // Negative weights are reported and then clamped to zero in the total, so they cannot
            // cancel positive ones. For example, weights 2 and -2 total 2, not 0.
            float totalCreatureWeight = 0f;
            if (area.Creatures == null || area.Creatures.Count == 0)
                errors.Add($"Neutral spawn area {area.Id} must list at least one creature.");
            else
            {
                foreach (NeutralSpawnCreatureWeight entry in area.Creatures)
                {
                    if (!data.Creatures.ContainsKey(entry.CreatureId))
                        errors.Add($"Neutral spawn area {area.Id} references missing creature {entry.CreatureId}.");
                    if (entry.Weight <= 0f)
                        errors.Add($"Neutral spawn area {area.Id} creature {entry.CreatureId} must have positive weight.");
                    totalCreatureWeight += MathF.Max(0f, entry.Weight);
                }
            }
            // An empty or null creature list leaves the total at 0, so that case produces both the
            // empty-list message and this one.
            if (totalCreatureWeight <= 0f)
                errors.Add($"Neutral spawn area {area.Id} must have a positive creature weight total.");

            // A null Variants value is checked as a freshly constructed
            // NeutralSpawnVariantWeights, so the result then depends on that type's default
            // weights.
            NeutralSpawnVariantWeights variants = area.Variants ?? new NeutralSpawnVariantWeights();
            if (variants.BaseWeight < 0f || variants.EliteIWeight < 0f || variants.EliteIIWeight < 0f || variants.LeaderWeight < 0f)
                errors.Add($"Neutral spawn area {area.Id} variant weights must not be negative.");
            // Clamped sum of the four weights. For example, base -1 and leader 1 report the
            // negative weight but pass here with a total of 1. All four at 0 fail.
            float totalVariantWeight = MathF.Max(0f, variants.BaseWeight) + MathF.Max(0f, variants.EliteIWeight)
                + MathF.Max(0f, variants.EliteIIWeight) + MathF.Max(0f, variants.LeaderWeight);
            if (totalVariantWeight <= 0f)
                errors.Add($"Neutral spawn area {area.Id} must have a positive variant weight total.");
        }
    }

    /// <summary>
    /// An empty settlement set adds one message and returns at once. Otherwise each area's arena
    /// index, zone and grid rectangle are checked.
    /// </summary>
    private static void ValidateSettlementAreas(GameDataCatalog data, List<string> errors)
    {
        if (data.SettlementAreas.Count == 0)
        {
            errors.Add("Settlement areas must include at least one authored zone.");
            return;
        }
        foreach (SettlementAreaDefinition area in data.SettlementAreas.Values)
        {
            if (area.ArenaIndex is < 0 or >= Phase1ArenaCount)
                errors.Add($"Settlement area {area.Id} has invalid arena index {area.ArenaIndex}.");
            // Catches zone values that match no named enum member. The message prints the raw byte
            // value.
            if (!Enum.IsDefined(area.Zone))
                errors.Add($"Settlement area {area.Id} has invalid zone {(byte)area.Zone}.");
            // Equal min and max bounds pass, and only a min greater than its max fails.
            if (area.MinGridX > area.MaxGridX || area.MinGridZ > area.MaxGridZ)
                errors.Add($"Settlement area {area.Id} has an inverted grid rectangle.");
        }
    }

    /// <summary>
    /// Zero build ticks pass and only negatives fail. Each material must resolve to a template.
    /// </summary>
    private static void ValidateBuildPieces(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        foreach (BuildPieceDefinition piece in data.BuildPieces.Values)
        {
            if (piece.BuildTicks < 0) errors.Add($"Build piece {piece.Id} must not have negative buildTicks.");
            foreach (BuildPieceMaterialDefinition material in piece.Materials)
            {
                if (!itemTemplates.TryGet(material.ItemTemplateId, out _)) errors.Add($"Build piece {piece.Id} requires missing item {material.ItemTemplateId}.");
            }
        }
    }

    /// <summary>
    /// Each pickup needs an existing item, a positive quantity, a positive active count and a
    /// positive radius, and an ordered wave range. Each item template may belong to only one
    /// pickup.
    /// </summary>
    private static void ValidateMaterialPickups(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        var itemOwners = new Dictionary<int, int>();
        foreach (MaterialPickupDefinition pickup in data.MaterialPickups.Values)
        {
            if (!itemTemplates.TryGet(pickup.ItemTemplateId, out _))
                errors.Add($"Material pickup {pickup.Id} references missing item {pickup.ItemTemplateId}.");
            if (pickup.Quantity <= 0)
                errors.Add($"Material pickup {pickup.Id} must grant a positive quantity.");
            if (pickup.MaxActive <= 0)
                errors.Add($"Material pickup {pickup.Id} must allow at least one active pickup.");
            if (pickup.CollectionRadius <= 0f)
                errors.Add($"Material pickup {pickup.Id} must have a positive collection radius.");
            // Equal MinWave and MaxWave pass, which limits the pickup to a single wave.
            if (pickup.MinWave > pickup.MaxWave)
                errors.Add($"Material pickup {pickup.Id} has an invalid wave range.");
            // The first pickup enumerated keeps the item, and each later pickup using it is
            // reported against that first owner.
            if (itemOwners.TryGetValue(pickup.ItemTemplateId, out int ownerId))
                errors.Add($"Material pickup item {pickup.ItemTemplateId} is assigned to both pickup {ownerId} and pickup {pickup.Id}.");
            else
                itemOwners[pickup.ItemTemplateId] = pickup.Id;
        }
    }

    /// <summary>
    /// Each material that resolves to a template must appear in the acquisition set. Materials that
    /// do not resolve are left to ValidateBuildPieces.
    /// </summary>
    private static void ValidateBuildMaterialObtainability(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        HashSet<int> obtainableItems = BuildObtainableItemSet(data);
        foreach (BuildPieceDefinition piece in data.BuildPieces.Values)
        {
            foreach (BuildPieceMaterialDefinition material in piece.Materials)
            {
                if (!itemTemplates.TryGet(material.ItemTemplateId, out _))
                    continue;
                if (!obtainableItems.Contains(material.ItemTemplateId))
                    errors.Add($"Build piece {piece.Id} requires item {material.ItemTemplateId}, but no acquisition source is authored.");
            }
        }
    }

    /// <summary>
    /// A build piece's id is looked up as an item template id. A piece with no matching template
    /// passes, and a match passes only if the template's category is "Build Kit", ignoring case.
    /// </summary>
    private static void ValidateBuildItemCollisions(GameDataCatalog data, ItemTemplateDatabase itemTemplates, List<string> errors)
    {
        foreach (BuildPieceDefinition piece in data.BuildPieces.Values)
        {
            if (!itemTemplates.TryGet(piece.Id, out ItemTemplate existingItem))
                continue;
            bool isBuildKitCandidate = string.Equals(existingItem.Category, "Build Kit", StringComparison.OrdinalIgnoreCase);
            if (!isBuildKitCandidate)
                errors.Add($"Build piece {piece.Id} shares an item template id with '{existingItem.Name}' but that item is not marked as a Build Kit.");
        }
    }

    /// <summary>
    /// Union of item ids from class starting items and equipment, creature loot, shop stock, recipe
    /// outputs, quest rewards and material pickups. Ids are not checked against templates here, and
    /// the set drops duplicates.
    /// </summary>
    private static HashSet<int> BuildObtainableItemSet(GameDataCatalog data)
    {
        var obtainableItems = new HashSet<int>();
        foreach (ClassDefinition classDefinition in data.Classes.Values)
        {
            foreach (int itemId in classDefinition.StartingItems ?? [])
                obtainableItems.Add(itemId);
            // A null starting-item list is treated as empty, and a null equipment map is skipped.
            // Only the map's values are taken as item ids.
            if (classDefinition.StartingEquipment == null)
                continue;
            foreach (int itemId in classDefinition.StartingEquipment.Values)
                obtainableItems.Add(itemId);
        }
        foreach (CreatureDefinition creature in data.Creatures.Values)
        {
            foreach (LootTableEntry loot in creature.LootTable)
                obtainableItems.Add(loot.ItemTemplateId);
        }
        foreach (ShopDefinition shop in data.Shops.Values)
        {
            foreach (ShopItemDefinition shopItem in shop.Items)
                obtainableItems.Add(shopItem.ItemTemplateId);
        }
        foreach (CraftingRecipeDefinition recipe in data.CraftingRecipes.Values)
            obtainableItems.Add(recipe.OutputItemTemplateId);
        foreach (QuestDefinition quest in data.Quests.Values)
        {
            foreach (QuestRewardItem reward in quest.Rewards.Items)
                obtainableItems.Add(reward.ItemTemplateId);
        }
        foreach (MaterialPickupDefinition pickup in data.MaterialPickups.Values)
            obtainableItems.Add(pickup.ItemTemplateId);
        return obtainableItems;
    }

    /// <summary>
    /// Each wave in the inclusive range needs at least one creature whose MinWave..MaxWave contains
    /// it and whose spawn weight is above zero. For example, with creatures covering 1..5 and
    /// 7..13, only wave 6 is reported. If minWave exceeds maxWave, nothing is checked.
    /// </summary>
    private static void ValidateWaveCoverage(GameDataCatalog data, int minWave, int maxWave, List<string> errors)
    {
        for (int wave = minWave; wave <= maxWave; wave++)
        {
            bool covered = data.Creatures.Values.Any(c => c.MinWave <= wave && c.MaxWave >= wave && c.SpawnWeight > 0f);
            if (!covered) errors.Add($"No creature covers wave {wave}.");
        }
    }

    /// <summary>
    /// Checks each theme's id, name, nine colour fields, four gameplay multipliers and lighting
    /// values.
    /// </summary>
    private static void ValidateArenaThemes(GameDataCatalog data, List<string> errors)
    {
        foreach (ArenaThemeDefinition theme in data.ArenaThemes.Values)
        {
            int id = theme.Id;
            // Allowed theme ids are 0 through 8 inclusive.
            if (id is < 0 or > 8)
                errors.Add($"arenaThemes: id {theme.Id} is outside the ArenaTheme enum range 0..8 (themes are code-assigned per arena).");
            if (string.IsNullOrWhiteSpace(theme.Name))
                errors.Add($"arenaThemes: theme {theme.Id} requires a name.");
            // Each pair holds the field name used in messages and its value, so one loop checks
            // all nine colours with IsHexColor.
            foreach ((string field, string value) in new[]
            {
                ("ground", theme.Ground), ("wall", theme.Wall), ("cap", theme.Cap), ("pad", theme.Pad),
                ("treeLeaf", theme.TreeLeaf), ("treeBark", theme.TreeBark), ("bush", theme.Bush), ("rock", theme.Rock), ("accent", theme.Accent),
            })
            {
                if (!IsHexColor(value))
                    errors.Add($"arenaThemes: theme {theme.Id} {field} '{value}' must be a #RRGGBB color.");
            }
            ArenaThemeModifiers modifiers = theme.Modifiers;
            // Each multiplier must be finite and within (0, 10]. For example, 0 fails, 10 passes
            // and 10.5 fails.
            foreach ((string field, float value) in new[]
            {
                ("enemyHealthMultiplier", modifiers.EnemyHealthMultiplier),
                ("enemySpeedMultiplier", modifiers.EnemySpeedMultiplier),
                ("towerRangeMultiplier", modifiers.TowerRangeMultiplier),
                ("enemyDamageMultiplier", modifiers.EnemyDamageMultiplier),
            })
            {
                if (!float.IsFinite(value) || value <= 0f || value > 10f)
                    errors.Add($"arenaThemes: theme {theme.Id} {field} {value} must be a finite multiplier in (0, 10].");
            }
            ValidateArenaThemeLighting(theme.Id, theme.Lighting, errors);
        }
    }

    /// <summary>
    /// Null lighting adds one message and stops. Otherwise each value is checked against its own
    /// range.
    /// </summary>
    private static void ValidateArenaThemeLighting(int themeId, ArenaThemeLighting lighting, List<string> errors)
    {
        if (lighting == null)
        {
            errors.Add($"arenaThemes: theme {themeId} lighting must not be null (omit it to take the defaults).");
            return;
        }
        // Each row gives a field name, its value and inclusive bounds. For example, sunScale
        // passes at 0.05 and 4 but fails at 0.04, and NaN fails through IsFinite.
        foreach ((string field, float value, float min, float max) in new[]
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
            ("lighting.sootStrength", lighting.SootStrength, 0f, 1f),
        })
        {
            if (!float.IsFinite(value) || value < min || value > max)
                errors.Add($"arenaThemes: theme {themeId} {field} {value} must be within [{min}, {max}].");
        }
        // The torch colour is optional, so null or empty passes. Any other value must be a #RRGGBB
        // colour.
        if (!string.IsNullOrEmpty(lighting.TorchColor) && !IsHexColor(lighting.TorchColor))
            errors.Add($"arenaThemes: theme {themeId} lighting.torchColor '{lighting.TorchColor}' must be empty or a #RRGGBB color.");
    }

    /// <summary>
    /// Accepts exactly '#' followed by six hex digits in either letter case. For example, "#1a2B3c"
    /// passes, while "1A2B3C" and "#1A2B3" fail.
    /// </summary>
    private static bool IsHexColor(string value)
    {
        if (value == null || value.Length != 7 || value[0] != '#')
            return false;
        for (int i = 1; i < 7; i++)
        {
            if (!Uri.IsHexDigit(value[i]))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Checks the wave tier arrays, the two loot rates, shop restock, the ten fixed wave enemy
    /// counts and the fallback enemy count values.
    /// </summary>
    private static void ValidateGameplayTuning(GameDataCatalog data, List<string> errors)
    {
        GameplayTuningDefinition tuning = data.GameplayTuning;
        ValidateWaveTiers(tuning.WaveCountTiers, "count", errors);
        ValidateWaveTiers(tuning.WaveHealthTiers, "health", errors);
        // Compares lengths through null-conditional access. Two null arrays compare equal and pass
        // this line, though each was already reported above; one null and one non-null array fail.
        if (tuning.WaveCountTiers?.Length != tuning.WaveHealthTiers?.Length)
            errors.Add("Gameplay tuning wave count and health tier arrays must have the same length.");

        // Both rates must lie within 0..1 inclusive.
        if (tuning.OrdinaryHumanoidGoldCarrierRate is < 0f or > 1f)
            errors.Add("Gameplay tuning ordinary humanoid gold-carrier rate must be between 0 and 1.");
        if (tuning.OrdinaryLootContainerRate is < 0f or > 1f)
            errors.Add("Gameplay tuning ordinary loot-container rate must be between 0 and 1.");

        if (tuning.NpcShopRestockTicks <= 0)
            errors.Add("Gameplay tuning NPC shop restock ticks must be positive.");

        // Gathers the ten per-wave fields in order, so index i is reported as wave i + 1.
        int[] waveEnemyCounts =
        [
            tuning.Wave1EnemyCount, tuning.Wave2EnemyCount, tuning.Wave3EnemyCount, tuning.Wave4EnemyCount,
            tuning.Wave5EnemyCount, tuning.Wave6EnemyCount, tuning.Wave7EnemyCount, tuning.Wave8EnemyCount,
            tuning.Wave9EnemyCount, tuning.Wave10EnemyCount
        ];
        for (int i = 0; i < waveEnemyCounts.Length; i++)
        {
            if (waveEnemyCounts[i] <= 0)
                errors.Add($"Gameplay tuning wave {i + 1} enemy count must be positive.");
        }
        // Both fallback values must be strictly positive, so zero fails.
        if (tuning.EnemyCountFallbackBase <= 0f)
            errors.Add("Gameplay tuning enemy count fallback base must be positive.");
        if (tuning.EnemyCountFallbackPerWave <= 0f)
            errors.Add("Gameplay tuning enemy count fallback per-wave value must be positive.");
    }

    /// <summary>
    /// A null array or one with fewer than two entries adds one message and stops. Each entry must
    /// then be finite and above zero and no smaller than the entry before it. For example, [1, 1.5,
    /// 1.2] reports once at the third entry, equal neighbours pass, and each further decrease
    /// repeats the message.
    /// </summary>
    private static void ValidateWaveTiers(float[] tiers, string label, List<string> errors)
    {
        if (tiers == null || tiers.Length < 2)
        {
            errors.Add($"Gameplay tuning wave {label} tiers must contain at least two rows.");
            return;
        }
        for (int i = 0; i < tiers.Length; i++)
        {
            if (!float.IsFinite(tiers[i]) || tiers[i] <= 0f)
                errors.Add($"Gameplay tuning wave {label} tier {i + 1} must be finite and positive.");
            if (i > 0 && tiers[i] < tiers[i - 1])
                errors.Add($"Gameplay tuning wave {label} tiers must be non-decreasing.");
        }
    }
}
