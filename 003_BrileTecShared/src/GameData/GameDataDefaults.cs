/*
 * Builds the built-in default game content: character classes, skills, creatures, quests, NPCs,
 * shops, crafting stations and recipes, build pieces, arena themes, settlement areas and material
 * pickups. Every Build method constructs new objects on each call, so callers may keep or change
 * what they get without affecting later calls. Skills are read from a JSON resource embedded in
 * the assembly; everything else is written out inline. The records refer to one another only by
 * numeric id (NPC to shop and station, station to recipe, quest to NPC, item and creature, arena
 * route to arena), and nothing here checks those links, so renumbering one record means updating
 * every record that names it.
 */
using System.Reflection;
using System.Text.Json;

namespace BrileTec.Shared.GameData;

/// <summary>
/// Holds no fields, so the Build methods can be called in any order and any number of times. Only
/// BuildSkills reaches outside this class, to the assembly's manifest resources and to
/// GameDataCatalog's shared serializer options.
/// </summary>
internal static class GameDataDefaults
{
    /// <summary>
    /// Returns three class definitions: Warrior, Mage and Assassin. Every stat, regen and equipment
    /// dictionary uses OrdinalIgnoreCase, so a lookup with "maxhealth" or "weapon" finds
    /// "MaxHealth" or "Weapon". A class has entries only for the stats it lists; the Warrior has no
    /// MagicPower entry and the Mage no Attack entry. All three start with 150 money, two copies of
    /// item 1001 and offhand 1042, and share skills 2009 and 2010 as their last two starting
    /// skills; the first three skill ids differ per class. Those skill ids are not checked against
    /// BuildSkills here.
    /// </summary>
    public static IReadOnlyList<ClassDefinition> BuildClasses() => new[]
    {
        new ClassDefinition
        {
            // Class ids are strings, unlike the numeric ids used by every other record in this
            // class, and here each one equals its DisplayName. GrowthStats lists fewer keys than
            // BaseStats: the Warrior grows MaxHealth, Attack and Defense but has no growth entry
            // for MaxMana, MaxEnergy or AttackSpeed.
            Id = "Warrior",
            DisplayName = "Warrior",
            BaseStats = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                ["MaxHealth"] = 120f, ["MaxMana"] = 40f, ["MaxEnergy"] = 100f,
                ["Attack"] = 12f, ["Defense"] = 6f, ["AttackSpeed"] = 1.0f,
            },
            GrowthStats = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                ["MaxHealth"] = 12f, ["Attack"] = 1.2f, ["Defense"] = 0.8f,
            },
            ResourceRegen = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                ["ManaRegen"] = 2.5f, ["EnergyRegen"] = 6.5f,
            },
            StartingMoney = 150,
            StartingItems = new[] { 1001, 1001 },
            StartingEquipment = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["Weapon"] = 1002,
                ["Offhand"] = 1042,
            },
            StartingSkills = new[] { 2011, 2012, 2013, 2009, 2010 },
        },
        new ClassDefinition
        {
            Id = "Mage",
            DisplayName = "Mage",
            BaseStats = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                ["MaxHealth"] = 80f, ["MaxMana"] = 120f, ["MaxEnergy"] = 100f,
                ["MagicPower"] = 14f, ["MagicResistance"] = 5f, ["AttackSpeed"] = 1.0f,
            },
            GrowthStats = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                ["MaxHealth"] = 8f, ["MaxMana"] = 10f, ["MagicPower"] = 1.5f,
            },
            ResourceRegen = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                ["ManaRegen"] = 6.5f, ["EnergyRegen"] = 3f,
            },
            StartingMoney = 150,
            StartingItems = new[] { 1001, 1001 },
            StartingEquipment = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["Weapon"] = 2002,
                ["Offhand"] = 1042,
            },
            StartingSkills = new[] { 2006, 2014, 2015, 2009, 2010 },
        },
        new ClassDefinition
        {
            Id = "Assassin",
            DisplayName = "Assassin",
            BaseStats = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                ["MaxHealth"] = 95f, ["MaxMana"] = 60f, ["MaxEnergy"] = 100f,
                ["Attack"] = 11f, ["CritChance"] = 0.08f, ["AttackSpeed"] = 1.2f,
            },
            GrowthStats = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                ["MaxHealth"] = 9f, ["Attack"] = 1.1f, ["CritChance"] = 0.01f,
            },
            ResourceRegen = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
            {
                ["ManaRegen"] = 3.5f, ["EnergyRegen"] = 8f,
            },
            StartingMoney = 150,
            StartingItems = new[] { 1001, 1001 },
            StartingEquipment = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["Weapon"] = 1006,
                ["Offhand"] = 1042,
            },
            StartingSkills = new[] { 2016, 2017, 2018, 2009, 2010 },
        },
    };

    /// <summary>
    /// Loads the skill list from the embedded JSON on every call, so each caller gets its own new
    /// list. It fails loudly instead of returning an empty list. A missing resource, a JSON literal
    /// null and an empty array each throw InvalidOperationException, and malformed JSON throws the
    /// serializer's JsonException. A successful return always holds at least one skill.
    /// </summary>
    public static IReadOnlyList<SkillDefinition> BuildSkills()
    {
        // GetManifestResourceStream returns null when no resource has exactly this name, and the
        // ?? throw turns that into an exception with a clear message. The using declaration closes
        // the stream when the method returns, after deserialization has read it.
        using var stream = typeof(GameDataDefaults).Assembly.GetManifestResourceStream("GameDataDefaults.skills.json")
            ?? throw new InvalidOperationException("Embedded resource 'GameDataDefaults.skills.json' is missing from BrileTec.Shared.");
        // Uses GameDataCatalog's shared options, so these defaults are read with the same property
        // naming and converters as the rest of the catalog's JSON. If those options change, this
        // resource must still deserialize under them.
        var skills = JsonSerializer.Deserialize<List<SkillDefinition>>(stream, GameDataCatalog.s_jsonSerializerOptions);
        // Deserialize returns null when the document is the JSON literal null, and a valid empty
        // array gives Count 0. Both cases are rejected, so callers never get a null list or an
        // empty one.
        if (skills is null || skills.Count == 0)
        {
            // The message names the resource, so the failure can be traced to the packaged file
            // and not to the calling code.
            throw new InvalidOperationException("Embedded 'GameDataDefaults.skills.json' deserialized to an empty skill list.");
        }

        // The List is returned through the IReadOnlyList return type without copying.
        return skills;
    }

    /// <summary>
    /// Ids are not contiguous (1 to 3, 40 to 46, 50 to 52, 62 to 64, 68, 69), so callers must look
    /// creatures up by Id, not by list position. Only creatures 1 to 3 have a loot table, a wave
    /// range and a spawn weight above zero, and their ranges overlap: at wave 3 both 1 and 2 are in
    /// range, and at waves 6 and 7 both 2 and 3 are. The other creatures use a short Ai initializer
    /// that sets no vision angle, search duration or flee ratio, so they take
    /// CreatureAiDefinition's own defaults for those. Every creature deals Physical damage.
    /// </summary>
    public static IReadOnlyList<CreatureDefinition> BuildCreatures() => new[]
    {
        new CreatureDefinition
        {
            // Creature 1 ties into the starter chain. Quest 2's KillCreature objective targets id
            // 1 with a count of 3, and this creature's loot item 1003 is what quest 2 collects (2)
            // and what recipe 1 consumes (2). Its FleeHealthRatio of 0 differs from the Stalker's
            // 0.2 and the Brute's 0.1. Each drop rolls between 1 and 2 of item 1003 when the entry
            // is chosen.
            Id = 1,
            Name = "Kazrin Recruit",
            Level = 1,
            MaxHealth = 45f,
            AttackDamage = 8f,
            AttackRange = 1.6f,
            MoveSpeed = 3.2f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.Hand_to_Hand,
            XpReward = 12,
            Ai = new CreatureAiDefinition
            {
                Goal = AIGoal.Kill,
                VisionRange = 9f,
                VisionAngleDegrees = 95f,
                AlertRange = 12f,
                SearchDurationSeconds = 3f,
                FleeHealthRatio = 0f,
                LeashRange = 22f,
            },
            LootTable =
            [
                new() { ItemTemplateId = 1003, MinQuantity = 1, MaxQuantity = 2, Weight = 1f },
            ],
            MinWave = 1,
            MaxWave = 4,
            SpawnWeight = 1f,
        },
        new CreatureDefinition
        {
            Id = 2,
            Name = "Kazrin Stalker",
            Level = 3,
            MaxHealth = 70f,
            AttackDamage = 12f,
            AttackRange = 1.8f,
            MoveSpeed = 3.6f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.Axe,
            XpReward = 18,
            Ai = new CreatureAiDefinition
            {
                Goal = AIGoal.Kill,
                VisionRange = 10.5f,
                VisionAngleDegrees = 110f,
                AlertRange = 14f,
                SearchDurationSeconds = 4f,
                FleeHealthRatio = 0.2f,
                LeashRange = 26f,
            },
            LootTable =
            [
                new() { ItemTemplateId = 1004, MinQuantity = 1, MaxQuantity = 2, Weight = 1f },
            ],
            MinWave = 3,
            MaxWave = 7,
            SpawnWeight = 0.85f,
        },
        new CreatureDefinition
        {
            Id = 3,
            Name = "Kazrin Brute",
            Level = 6,
            MaxHealth = 120f,
            AttackDamage = 18f,
            AttackRange = 2f,
            MoveSpeed = 3f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.Hand_to_Hand,
            XpReward = 30,
            Ai = new CreatureAiDefinition
            {
                Goal = AIGoal.Kill,
                VisionRange = 12f,
                VisionAngleDegrees = 120f,
                AlertRange = 16f,
                SearchDurationSeconds = 4f,
                FleeHealthRatio = 0.1f,
                LeashRange = 30f,
            },
            LootTable =
            [
                new() { ItemTemplateId = 1002, MinQuantity = 1, MaxQuantity = 1, Weight = 0.2f },
            ],
            MinWave = 6,
            MaxWave = 13,
            SpawnWeight = 0.6f,
        },
        new CreatureDefinition
        {
            // Creatures 40 to 46 stand only at the progression gates (ProgressionGateCatalog);
            // spawn weight 0 keeps them out of the waves.
            Id = 40,
            Name = "Gate Sentry",
            Level = 4,
            MaxHealth = 90f,
            AttackDamage = 13f,
            AttackRange = 1.8f,
            MoveSpeed = 3.2f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.Sword,
            XpReward = 22,
            Ai = new CreatureAiDefinition { Goal = AIGoal.Kill, VisionRange = 12f, AlertRange = 16f, LeashRange = 30f },
            SpawnWeight = 0f,
        },
        new CreatureDefinition
        {
            Id = 41,
            Name = "Watch Captain",
            Level = 6,
            MaxHealth = 160f,
            AttackDamage = 18f,
            AttackRange = 2f,
            MoveSpeed = 3.2f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.LongSword,
            XpReward = 45,
            Ai = new CreatureAiDefinition { Goal = AIGoal.Kill, VisionRange = 12f, AlertRange = 16f, LeashRange = 30f },
            SpawnWeight = 0f,
        },
        new CreatureDefinition
        {
            Id = 42,
            Name = "Shield Guardian",
            Level = 8,
            MaxHealth = 180f,
            AttackDamage = 16f,
            AttackRange = 1.8f,
            MoveSpeed = 2.8f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.Sword,
            XpReward = 40,
            Ai = new CreatureAiDefinition { Goal = AIGoal.Kill, VisionRange = 12f, AlertRange = 16f, LeashRange = 30f },
            SpawnWeight = 0f,
        },
        new CreatureDefinition
        {
            Id = 43,
            Name = "Bastion Archer",
            Level = 8,
            MaxHealth = 110f,
            AttackDamage = 15f,
            AttackRange = 10f,
            MoveSpeed = 3.2f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.Bow,
            XpReward = 36,
            Ai = new CreatureAiDefinition { Goal = AIGoal.Kill, VisionRange = 12f, AlertRange = 16f, LeashRange = 30f },
            SpawnWeight = 0f,
        },
        new CreatureDefinition
        {
            Id = 44,
            Name = "Bastion Captain",
            Level = 10,
            MaxHealth = 260f,
            AttackDamage = 24f,
            AttackRange = 2f,
            MoveSpeed = 3.2f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.LongSword,
            XpReward = 70,
            Ai = new CreatureAiDefinition { Goal = AIGoal.Kill, VisionRange = 12f, AlertRange = 16f, LeashRange = 30f },
            SpawnWeight = 0f,
        },
        new CreatureDefinition
        {
            Id = 45,
            Name = "Elite Warden",
            Level = 12,
            MaxHealth = 320f,
            AttackDamage = 28f,
            AttackRange = 2.2f,
            MoveSpeed = 3.4f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.LongSword,
            XpReward = 90,
            Ai = new CreatureAiDefinition { Goal = AIGoal.Kill, VisionRange = 12f, AlertRange = 16f, LeashRange = 30f },
            SpawnWeight = 0f,
        },
        new CreatureDefinition
        {
            Id = 46,
            Name = "Crown Warden",
            Level = 15,
            MaxHealth = 600f,
            AttackDamage = 34f,
            AttackRange = 2.4f,
            MoveSpeed = 3.0f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.GreatSword,
            XpReward = 150,
            Ai = new CreatureAiDefinition { Goal = AIGoal.Kill, VisionRange = 12f, AlertRange = 16f, LeashRange = 30f },
            SpawnWeight = 0f,
        },
        new CreatureDefinition
        {
            // Creatures 50 to 52 are the free roamers' bodies (FreeRoamerCatalog); spawn weight 0
            // keeps them out of the waves.
            Id = 50,
            Name = "Wandering Swordsman",
            Level = 3,
            MaxHealth = 70f,
            AttackDamage = 11f,
            AttackRange = 1.8f,
            MoveSpeed = 3.2f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.Sword,
            XpReward = 18,
            Ai = new CreatureAiDefinition { Goal = AIGoal.Kill, VisionRange = 12f, AlertRange = 16f, LeashRange = 30f },
            SpawnWeight = 0f,
        },
        new CreatureDefinition
        {
            Id = 51,
            Name = "Wandering Pikeman",
            Level = 3,
            MaxHealth = 70f,
            AttackDamage = 12f,
            AttackRange = 2.4f,
            MoveSpeed = 3.0f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.Spear,
            XpReward = 18,
            Ai = new CreatureAiDefinition { Goal = AIGoal.Kill, VisionRange = 12f, AlertRange = 16f, LeashRange = 30f },
            SpawnWeight = 0f,
        },
        new CreatureDefinition
        {
            Id = 52,
            Name = "Wandering Archer",
            Level = 3,
            MaxHealth = 55f,
            AttackDamage = 10f,
            AttackRange = 10f,
            MoveSpeed = 3.2f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.Bow,
            XpReward = 18,
            Ai = new CreatureAiDefinition { Goal = AIGoal.Kill, VisionRange = 12f, AlertRange = 16f, LeashRange = 30f },
            SpawnWeight = 0f,
        },
        new CreatureDefinition
        {
            // Creatures 62 to 69 fight the Frostwatch Redoubt sortie (ChapterOneSystem): 62 to 64
            // in its phases, 68 the Marshal of the last phase, 69 in the phases and as the Watch
            // helpers of a small party. Spawn weight 0 keeps them out of the arena waves.
            Id = 62,
            Name = "Kazrin Raider",
            Level = 3,
            MaxHealth = 70f,
            AttackDamage = 12f,
            AttackRange = 1.8f,
            MoveSpeed = 3.4f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.Axe,
            XpReward = 18,
            Ai = new CreatureAiDefinition { Goal = AIGoal.Kill, VisionRange = 12f, AlertRange = 16f, LeashRange = 30f },
            SpawnWeight = 0f,
        },
        new CreatureDefinition
        {
            Id = 63,
            Name = "Kazrin Archer",
            Level = 3,
            MaxHealth = 55f,
            AttackDamage = 11f,
            AttackRange = 10f,
            MoveSpeed = 3.2f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.Bow,
            XpReward = 18,
            Ai = new CreatureAiDefinition { Goal = AIGoal.Kill, VisionRange = 12f, AlertRange = 16f, LeashRange = 30f },
            SpawnWeight = 0f,
        },
        new CreatureDefinition
        {
            Id = 64,
            Name = "Kazrin Pursuer",
            Level = 4,
            MaxHealth = 80f,
            AttackDamage = 13f,
            AttackRange = 2.4f,
            MoveSpeed = 3.8f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.Spear,
            XpReward = 22,
            Ai = new CreatureAiDefinition { Goal = AIGoal.Kill, VisionRange = 12f, AlertRange = 16f, LeashRange = 30f },
            SpawnWeight = 0f,
        },
        new CreatureDefinition
        {
            Id = 68,
            Name = "Kazrin Marshal",
            Level = 6,
            MaxHealth = 200f,
            AttackDamage = 18f,
            AttackRange = 2f,
            MoveSpeed = 3.2f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.LongSword,
            XpReward = 60,
            Ai = new CreatureAiDefinition { Goal = AIGoal.Kill, VisionRange = 12f, AlertRange = 16f, LeashRange = 30f },
            SpawnWeight = 0f,
        },
        new CreatureDefinition
        {
            Id = 69,
            Name = "Redoubt Spearman",
            Level = 3,
            MaxHealth = 70f,
            AttackDamage = 12f,
            AttackRange = 2.4f,
            MoveSpeed = 3.2f,
            DamageType = CombatCore.Damage.DamageType.Physical,
            WeaponType = CombatCore.Attacks.WeaponType.Spear,
            XpReward = 18,
            Ai = new CreatureAiDefinition { Goal = AIGoal.Kill, VisionRange = 12f, AlertRange = 16f, LeashRange = 30f },
            SpawnWeight = 0f,
        },
    };

    /// <summary>
    /// Quests 1 to 4 form a chain through RequiredQuestIds: 2 needs 1, 3 needs 2 and 4 needs 3.
    /// Quest 62 has no prerequisite. A TargetId means something different for each objective type:
    /// an NPC id for InteractNpc, an item template id for CollectItem, a creature id for
    /// KillCreature, and for ReachLevel the level itself, as in quest 4 where TargetId 2 means
    /// level 2 with Count 1. Quest 2 is the only one that sets AutoStartWaveOnAccept. Every quest
    /// requires level 1 and none is auto or repeatable.
    /// </summary>
    public static IReadOnlyList<QuestDefinition> BuildQuests() => new[]
    {
        new QuestDefinition
        {
            // Quest 1's two objectives point at the Quartermaster (NPC 2) and item 1001. Item 1001
            // is also the first item in that NPC's shop 1, with a stock of 50. Quest 3 collects
            // items 1008 and 1009, the outputs of recipes 1 and 2. Its count of one cured hide
            // matches recipe 1 turning quest 2's two collected hides (1003) into exactly one 1008.
            // Quest 4 rewards one more item 1001 on top of experience and money.
            Id = 1,
            Title = "Camp Orientation",
            Description = "Check in with the quartermaster and buy one Health Potion for the road.",
            RequiredLevel = 1,
            IsAuto = false,
            IsRepeatable = false,
            Objectives =
            [
                new QuestObjectiveDefinition { Type = QuestObjectiveType.InteractNpc, TargetId = 2, Count = 1 },
                new QuestObjectiveDefinition { Type = QuestObjectiveType.CollectItem, TargetId = 1001, Count = 1 },
            ],
            Rewards = new QuestRewardDefinition { Experience = 20, Money = 8 },
        },
        new QuestDefinition
        {
            Id = 2,
            Title = "First Hunt",
            Description = "Push out from camp, bring down the first Kazrin scout pack, and collect enough hides to begin leatherwork.",
            RequiredLevel = 1,
            IsAuto = false,
            IsRepeatable = false,
            AutoStartWaveOnAccept = true,
            RequiredQuestIds = [1],
            Objectives =
            [
                new QuestObjectiveDefinition { Type = QuestObjectiveType.KillCreature, TargetId = 1, Count = 3 },
                new QuestObjectiveDefinition { Type = QuestObjectiveType.CollectItem, TargetId = 1003, Count = 2 },
            ],
            Rewards = new QuestRewardDefinition { Experience = 30, Money = 12 },
        },
        new QuestDefinition
        {
            Id = 3,
            Title = "Leatherwork Basics",
            Description = "Use the tanning rack to cure the Kazrin hides, then craft a Field Dressing.",
            RequiredLevel = 1,
            IsAuto = false,
            IsRepeatable = false,
            RequiredQuestIds = [2],
            Objectives =
            [
                new QuestObjectiveDefinition { Type = QuestObjectiveType.CollectItem, TargetId = 1008, Count = 1 },
                new QuestObjectiveDefinition { Type = QuestObjectiveType.CollectItem, TargetId = 1009, Count = 1 },
            ],
            Rewards = new QuestRewardDefinition { Experience = 35, Money = 18 },
        },
        new QuestDefinition
        {
            Id = 4,
            Title = "Promotion",
            Description = "Reach level 2, report back to the camp guide, and collect your promotion pay.",
            RequiredLevel = 1,
            IsAuto = false,
            IsRepeatable = false,
            RequiredQuestIds = [3],
            Objectives =
            [
                new QuestObjectiveDefinition { Type = QuestObjectiveType.ReachLevel, TargetId = 2, Count = 1 },
            ],
            Rewards = new QuestRewardDefinition
            {
                Experience = 45,
                Money = 25,
                Items =
                [
                    new QuestRewardItem { ItemTemplateId = 1001, Quantity = 1 },
                ],
            },
        },
        new QuestDefinition
        {
            // Holding quest 62 admits a player to Frostwatch Redoubt (ArenaAdmissionCatalog), on
            // the Main road south from Frosthold Village (arena 5). It stands outside the 1-4 chain.
            Id = 62,
            Title = "First Watch Expedition",
            Description = "Draw supplies from the quartermaster for the Redoubt sortie, then take the road south through Frosthold Village to Frostwatch Redoubt.",
            RequiredLevel = 1,
            IsAuto = false,
            IsRepeatable = false,
            Objectives =
            [
                new QuestObjectiveDefinition { Type = QuestObjectiveType.InteractNpc, TargetId = 2, Count = 1 },
            ],
            Rewards = new QuestRewardDefinition { Experience = 20, Money = 8 },
        },
    };

    /// <summary>
    /// All three NPCs stand in arena 0 on the X/Z plane: the Camp Guide at the origin, the
    /// Quartermaster 5 units along X, and the rack at (5, 3.2). The Quartermaster's ShopId 1 and
    /// the rack's CraftingStationId 1 must match the ids in BuildShops and BuildCraftingStations.
    /// The NPCs that hand out no quests still set QuestIds to an empty collection explicitly.
    /// </summary>
    public static IReadOnlyList<NpcDefinition> BuildNpcs() => new[]
    {
        new NpcDefinition
        {
            // The Camp Guide hands out quests 1 to 4 and 62; NPC ids are matched by InteractNpc
            // objectives, so id 2 must stay the Quartermaster for quests 1 and 62 to work.
            Id = 1,
            Name = "Camp Guide",
            X = 0.0f,
            Z = 0.0f,
            ArenaIndex = 0,
            QuestIds = [1, 2, 3, 4, 62],
        },
        new NpcDefinition
        {
            Id = 2,
            Name = "Quartermaster",
            X = 5.0f,
            Z = 0.0f,
            ArenaIndex = 0,
            ShopId = 1,
            QuestIds = [],
        },
        new NpcDefinition
        {
            Id = 3,
            Name = "Leatherworking Rack",
            X = 5.0f,
            Z = 3.2f,
            ArenaIndex = 0,
            CraftingStationId = 1,
            QuestIds = [],
        },
    };

    /// <summary>
    /// There is one shop, reached through the Quartermaster's ShopId. The buy multiplier of 1.55 is
    /// 6.2 times the sell multiplier of 0.25. Item 1002, stocked at 4, is also the Warrior's
    /// starting weapon and creature 3's loot. Item 1001's stock of 50 covers quest 1's purchase.
    /// </summary>
    public static IReadOnlyList<ShopDefinition> BuildShops() => new[]
    {
        new ShopDefinition
        {
            // This id must stay equal to the Quartermaster's ShopId, or that NPC points at no
            // shop.
            Id = 1,
            Name = "Field Supplies",
            BuyPriceMultiplier = 1.55f,
            SellPriceMultiplier = 0.25f,
            Items =
            [
                new ShopItemDefinition { ItemTemplateId = 1001, Stock = 50 },
                new ShopItemDefinition { ItemTemplateId = 1002, Stock = 4 },
                new ShopItemDefinition { ItemTemplateId = 1005, Stock = 4 },
            ],
        },
    };

    /// <summary>
    /// The link between station and recipe is stored in both directions: RecipeIds here and
    /// StationId on each recipe. Adding or moving a recipe means editing both sides so they stay
    /// consistent.
    /// </summary>
    public static IReadOnlyList<CraftingStationDefinition> BuildCraftingStations() => new[]
    {
        new CraftingStationDefinition
        {
            // This id must match the Leatherworking Rack NPC's CraftingStationId and the StationId
            // of recipes 1 and 2.
            Id = 1,
            Name = "Leatherworking Rack",
            RecipeIds = [1, 2],
        },
    };

    /// <summary>
    /// The two recipes form a chain. Recipe 1 turns two item 1003 (the Kazrin Recruit's hide) into
    /// one item 1008, and recipe 2 turns that one 1008 into one item 1009. So two hides make one
    /// Field Dressing and grant 20 + 25 = 45 leatherworking experience. Both recipes need
    /// profession level 1 at station 1.
    /// </summary>
    public static IReadOnlyList<CraftingRecipeDefinition> BuildCraftingRecipes() => new[]
    {
        new CraftingRecipeDefinition
        {
            // Recipe 1 is the only one marked IsRefine, and its output 1008 is recipe 2's only
            // ingredient. Changing OutputItemTemplateId here therefore breaks both recipe 2 and
            // quest 3's first objective.
            Id = 1,
            StationId = 1,
            Name = "Cure Kazrin Hides",
            Description = "Stretch and cure fresh pelts into workable leather.",
            IsRefine = true,
            Profession = ProfessionType.Leatherworking,
            RequiredProfessionLevel = 1,
            CraftExperienceReward = 20,
            Ingredients =
            [
                new CraftingIngredientDefinition { ItemTemplateId = 1003, Quantity = 2 },
            ],
            OutputItemTemplateId = 1008,
            OutputQuantity = 1,
        },
        new CraftingRecipeDefinition
        {
            Id = 2,
            StationId = 1,
            Name = "Field Dressing",
            Description = "Wrap the cured leather into a quick battlefield dressing.",
            IsRefine = false,
            Profession = ProfessionType.Leatherworking,
            RequiredProfessionLevel = 1,
            CraftExperienceReward = 25,
            Ingredients =
            [
                new CraftingIngredientDefinition { ItemTemplateId = 1008, Quantity = 1 },
            ],
            OutputItemTemplateId = 1009,
            OutputQuantity = 1,
        },
    };

    /// <summary>
    /// Pieces that set no BuildTicks, AttackRange or attack cooldown fall back to whatever defaults
    /// the definition type gives; the floor, doors, Spike Trap and castle gates rely on that. The
    /// gates 4101 to 4103 have no materials or per-player cap and are hidden from the menu,
    /// matching their own descriptions of being server-generated.
    /// </summary>
    public static IReadOnlyList<BuildPieceDefinition> BuildBuildPieces() => new[]
    {
        new BuildPieceDefinition
        {
            // Tower ids in the 3000s and other pieces in the 4000s; the order shown in the build
            // menu comes from BuildMenuOrder (walls 10 to 12, door 20, settlement gate 21, towers
            // 30 and 31, floor 40), not from list position.
            Id = 3001,
            Kind = BuildPieceKind.DefensiveTower,
            Name = "Guardian Emitter",
            Description = "A compact defensive tower.",
            VisualStyle = "tower",
            BuildMenuOrder = 30,
            WidthCells = 1,
            DepthCells = 1,
            MaxHealth = 500f,
            Materials =
            [
                new BuildPieceMaterialDefinition { ItemTemplateId = 1004, Quantity = 2 },
                new BuildPieceMaterialDefinition { ItemTemplateId = 1014, Quantity = 1 },
            ],
            MaxPerPlayer = 6,
            BuildTicks = 3000,
            AttackRange = 10f,
            AttackDamage = 15f,
            AttackCooldownTicks = 72,
        },
        new BuildPieceDefinition
        {
            Id = 4001,
            Kind = BuildPieceKind.Floor,
            Name = "Field Floor",
            Description = "A one-cell walkable floor plate.",
            VisualStyle = "floor",
            BuildMenuVisible = false,
            BuildMenuOrder = 40,
            WidthCells = 1,
            DepthCells = 1,
            MaxHealth = 180f,
            Materials =
            [
                new BuildPieceMaterialDefinition { ItemTemplateId = 1015, Quantity = 1 },
            ],
            MaxPerPlayer = 30,
        },
        new BuildPieceDefinition
        {
            Id = 4002,
            Kind = BuildPieceKind.Wall,
            Name = "Wooden Wall",
            Description = "A quick one-cell timber wall.",
            VisualStyle = "wood",
            BuildMenuOrder = 10,
            WidthCells = 1,
            DepthCells = 1,
            MaxHealth = 240f,
            Materials =
            [
                new BuildPieceMaterialDefinition { ItemTemplateId = 1015, Quantity = 2 },
            ],
            MaxPerPlayer = 40,
            BuildTicks = 3000,
        },
        new BuildPieceDefinition
        {
            Id = 4003,
            Kind = BuildPieceKind.Door,
            Name = "Field Door",
            Description = "A simple placed door.",
            VisualStyle = "door",
            BuildMenuVisible = false,
            BuildMenuOrder = 20,
            WidthCells = 1,
            DepthCells = 1,
            MaxHealth = 220f,
            Materials =
            [
                new BuildPieceMaterialDefinition { ItemTemplateId = 1015, Quantity = 1 },
                new BuildPieceMaterialDefinition { ItemTemplateId = 1004, Quantity = 1 },
            ],
            MaxPerPlayer = 8,
        },
        new BuildPieceDefinition
        {
            Id = 4004,
            Kind = BuildPieceKind.Wall,
            Name = "Stone Wall",
            Description = "A sturdier one-cell stone wall.",
            VisualStyle = "stone",
            BuildMenuOrder = 11,
            WidthCells = 1,
            DepthCells = 1,
            MaxHealth = 420f,
            Materials =
            [
                new BuildPieceMaterialDefinition { ItemTemplateId = 1016, Quantity = 2 },
                new BuildPieceMaterialDefinition { ItemTemplateId = 1015, Quantity = 1 },
            ],
            MaxPerPlayer = 40,
            BuildTicks = 4500,
        },
        new BuildPieceDefinition
        {
            Id = 4005,
            Kind = BuildPieceKind.Wall,
            Name = "Strengthened Wall",
            Description = "A reinforced one-cell wall with iron bracing.",
            VisualStyle = "strengthened",
            BuildMenuOrder = 12,
            WidthCells = 1,
            DepthCells = 1,
            MaxHealth = 620f,
            Materials =
            [
                new BuildPieceMaterialDefinition { ItemTemplateId = 1016, Quantity = 2 },
                new BuildPieceMaterialDefinition { ItemTemplateId = 1004, Quantity = 1 },
            ],
            MaxPerPlayer = 30,
            BuildTicks = 6000,
        },
        new BuildPieceDefinition
        {
            // The one door a player places by hand: only near the player's Home settlement, by a
            // role that holds gate rights, up to the settlement's gate limit (InputSystem).
            Id = 4006,
            Kind = BuildPieceKind.Door,
            Name = "Settlement Gate",
            Description = "A one-cell gate for a settlement wall; its members open and close it.",
            VisualStyle = "gate",
            BuildMenuOrder = 21,
            WidthCells = 1,
            DepthCells = 1,
            MaxHealth = 320f,
            Materials =
            [
                new BuildPieceMaterialDefinition { ItemTemplateId = 1015, Quantity = 2 },
                new BuildPieceMaterialDefinition { ItemTemplateId = 1004, Quantity = 1 },
            ],
        },
        new BuildPieceDefinition
        {
            Id = 3002,
            Kind = BuildPieceKind.DefensiveTower,
            Name = "Spike Trap",
            Description = "A low bed of spikes that strikes anything straying within a few paces. Cheap and fast, but short-reached and fragile.",
            VisualStyle = "trap",
            BuildMenuVisible = true,
            BuildMenuOrder = 31,
            WidthCells = 1,
            DepthCells = 1,
            MaxHealth = 220f,
            Materials =
            [
                new BuildPieceMaterialDefinition { ItemTemplateId = 1004, Quantity = 1 },
                new BuildPieceMaterialDefinition { ItemTemplateId = 1015, Quantity = 2 },
            ],
            MaxPerPlayer = 12,
            AttackRange = 3f,
            AttackDamage = 11f,
            AttackCooldownTicks = 36,
        },
        new BuildPieceDefinition
        {
            Id = 4101,
            Kind = BuildPieceKind.Door,
            Name = "Castle Gate 1x1",
            Description = "Server-generated gate for a one-cell castle opening.",
            VisualStyle = "gate",
            BuildMenuVisible = false,
            WidthCells = 1,
            DepthCells = 1,
            MaxHealth = 320f,
        },
        new BuildPieceDefinition
        {
            Id = 4102,
            Kind = BuildPieceKind.Door,
            Name = "Castle Gate 2x1",
            Description = "Server-generated gate for a two-cell castle opening.",
            VisualStyle = "gate",
            BuildMenuVisible = false,
            WidthCells = 2,
            DepthCells = 1,
            MaxHealth = 440f,
        },
        new BuildPieceDefinition
        {
            Id = 4103,
            Kind = BuildPieceKind.Door,
            Name = "Castle Gate 3x1",
            Description = "Server-generated gate for a three-cell castle opening.",
            VisualStyle = "gate",
            BuildMenuVisible = false,
            WidthCells = 3,
            DepthCells = 1,
            MaxHealth = 560f,
        },
    };

    /// <summary>
    /// Modifiers scale enemy health, speed, damage and tower range per theme; for example
    /// Frostwatch Redoubt turns a 45 health creature into 54 and a 10 range tower into 8.5. Only
    /// the Starter Outpost sets a torch colour. Each arena's routes are one Main road from its
    /// centre to each main passage seam (WorldPassageCatalog: mid-edge, local 102), whose end
    /// point names the arena beyond.
    /// </summary>
    public static IReadOnlyList<ArenaThemeDefinition> BuildArenaThemes() =>
    [
        new ArenaThemeDefinition
        {
            // Arena 0 is where all three NPCs stand (ArenaIndex 0) and the only theme that sets
            // lighting. Route ids follow "main-<arena>-<destination>", and each route's ArenaIndex
            // equals its theme's Id. Routes come in mirrored pairs: 0 reaches 4 at (+102, 0) and 4
            // reaches 0 at (-102, 0), while 0 reaches 5 at (0, -102) and 5 reaches 0 at (0, +102).
            // Arena 8 sets no Routes at all. As a modifier example, Forest Lake's 1.40 health
            // raises a 45 health creature to 63, and Lava Throne's 1.40 damage turns the Stalker's
            // 12 damage into 16.8.
            Id = 0,
            Name = "Starter Outpost",
            DifficultyLabel = "Standard",
            Ground = "#867A64",
            Wall = "#566474",
            Cap = "#8898AA",
            Pad = "#C4E8FA",
            TreeLeaf = "#86845E",
            TreeBark = "#9E8664",
            Bush = "#787456",
            Rock = "#A69C8A",
            Accent = "#BACCE0",
            Modifiers = new ArenaThemeModifiers { EnemyHealthMultiplier = 1.00f, EnemySpeedMultiplier = 1.00f, TowerRangeMultiplier = 1.00f, EnemyDamageMultiplier = 1.00f },
            Lighting = new ArenaThemeLighting { TorchColor = "#FFB26B" },
            Routes =
            [
                new() { Id = "main-0-4", ArenaIndex = 0, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = 102f, Z = 0f, PassageDestination = 4 }] },
                new() { Id = "main-0-5", ArenaIndex = 0, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = 0f, Z = -102f, PassageDestination = 5 }] },
            ],
        },
        new ArenaThemeDefinition
        {
            Id = 1,
            Name = "Forest Lake",
            DifficultyLabel = "Verdant",
            Ground = "#52944E",
            Wall = "#526E5A",
            Cap = "#849E78",
            Pad = "#84E0AA",
            TreeLeaf = "#5C9A4E",
            TreeBark = "#B89460",
            Bush = "#669654",
            Rock = "#969078",
            Accent = "#70DA8A",
            Modifiers = new ArenaThemeModifiers { EnemyHealthMultiplier = 1.40f, EnemySpeedMultiplier = 1.00f, TowerRangeMultiplier = 1.00f, EnemyDamageMultiplier = 1.00f },
            Routes =
            [
                new() { Id = "main-1-4", ArenaIndex = 1, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = -102f, Z = 0f, PassageDestination = 4 }] },
                new() { Id = "main-1-7", ArenaIndex = 1, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = 0f, Z = -102f, PassageDestination = 7 }] },
            ],
        },
        new ArenaThemeDefinition
        {
            Id = 2,
            Name = "Frostwatch Redoubt",
            DifficultyLabel = "First Watch expedition",
            Ground = "#B0CCDE",
            Wall = "#5C7288",
            Cap = "#9AB8CE",
            Pad = "#A0ECF8",
            TreeLeaf = "#CADEEA",
            TreeBark = "#9AA4B6",
            Bush = "#B6CAD8",
            Rock = "#B0C4D4",
            Accent = "#80DCFA",
            Modifiers = new ArenaThemeModifiers { EnemyHealthMultiplier = 1.20f, EnemySpeedMultiplier = 1.35f, TowerRangeMultiplier = 0.85f, EnemyDamageMultiplier = 1.00f },
            Routes =
            [
                new() { Id = "main-2-5", ArenaIndex = 2, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = 0f, Z = 102f, PassageDestination = 5 }] },
                new() { Id = "main-2-9", ArenaIndex = 2, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = 102f, Z = 0f, PassageDestination = 9 }] },
            ],
        },
        new ArenaThemeDefinition
        {
            Id = 3,
            Name = "Lava Throne",
            DifficultyLabel = "Infernal",
            Ground = "#B85836",
            Wall = "#705042",
            Cap = "#AA765C",
            Pad = "#F8A860",
            TreeLeaf = "#6A422E",
            TreeBark = "#503C34",
            Bush = "#683C2C",
            Rock = "#403836",
            Accent = "#FA8A42",
            Modifiers = new ArenaThemeModifiers { EnemyHealthMultiplier = 1.30f, EnemySpeedMultiplier = 1.10f, TowerRangeMultiplier = 1.00f, EnemyDamageMultiplier = 1.40f },
            Routes =
            [
                new() { Id = "main-3-7", ArenaIndex = 3, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = 0f, Z = 102f, PassageDestination = 7 }] },
                new() { Id = "main-3-9", ArenaIndex = 3, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = -102f, Z = 0f, PassageDestination = 9 }] },
            ],
        },
        new ArenaThemeDefinition
        {
            Id = 4,
            Name = "Green Bastion",
            DifficultyLabel = "Wild Stone",
            Ground = "#6E8E58",
            Wall = "#546C66",
            Cap = "#869C90",
            Pad = "#A0E4C6",
            TreeLeaf = "#709E58",
            TreeBark = "#AA8A60",
            Bush = "#729054",
            Rock = "#9E9680",
            Accent = "#8ED6A2",
            Modifiers = new ArenaThemeModifiers { EnemyHealthMultiplier = 1.18f, EnemySpeedMultiplier = 1.00f, TowerRangeMultiplier = 1.00f, EnemyDamageMultiplier = 1.00f },
            Routes =
            [
                new() { Id = "main-4-0", ArenaIndex = 4, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = -102f, Z = 0f, PassageDestination = 0 }] },
                new() { Id = "main-4-1", ArenaIndex = 4, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = 102f, Z = 0f, PassageDestination = 1 }] },
                new() { Id = "main-4-6", ArenaIndex = 4, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = 0f, Z = -102f, PassageDestination = 6 }] },
            ],
        },
        new ArenaThemeDefinition
        {
            Id = 5,
            Name = "Frosthold Village",
            DifficultyLabel = "Cold Stone",
            Ground = "#96A6A6",
            Wall = "#586A7E",
            Cap = "#94ACBE",
            Pad = "#B0E8F8",
            TreeLeaf = "#AEBEBE",
            TreeBark = "#96969C",
            Bush = "#98AAA8",
            Rock = "#ACB2B8",
            Accent = "#9AD2EE",
            Modifiers = new ArenaThemeModifiers { EnemyHealthMultiplier = 1.10f, EnemySpeedMultiplier = 1.15f, TowerRangeMultiplier = 0.92f, EnemyDamageMultiplier = 1.00f },
            Routes =
            [
                new() { Id = "main-5-0", ArenaIndex = 5, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = 0f, Z = 102f, PassageDestination = 0 }] },
                new() { Id = "main-5-6", ArenaIndex = 5, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = 102f, Z = 0f, PassageDestination = 6 }] },
                new() { Id = "main-5-2", ArenaIndex = 5, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = 0f, Z = -102f, PassageDestination = 2 }] },
            ],
        },
        new ArenaThemeDefinition
        {
            Id = 6,
            Name = "Waystone Court",
            DifficultyLabel = "Balanced",
            Ground = "#7C8464",
            Wall = "#5C6A6C",
            Cap = "#909A94",
            Pad = "#BEDCD2",
            TreeLeaf = "#829860",
            TreeBark = "#A08864",
            Bush = "#7E8A5C",
            Rock = "#9C9884",
            Accent = "#BCD6BC",
            Modifiers = new ArenaThemeModifiers { EnemyHealthMultiplier = 1.08f, EnemySpeedMultiplier = 1.05f, TowerRangeMultiplier = 1.00f, EnemyDamageMultiplier = 1.05f },
            Routes =
            [
                new() { Id = "main-6-5", ArenaIndex = 6, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = -102f, Z = 0f, PassageDestination = 5 }] },
                new() { Id = "main-6-4", ArenaIndex = 6, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = 0f, Z = 102f, PassageDestination = 4 }] },
                new() { Id = "main-6-7", ArenaIndex = 6, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = 102f, Z = 0f, PassageDestination = 7 }] },
                new() { Id = "main-6-9", ArenaIndex = 6, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = 0f, Z = -102f, PassageDestination = 9 }] },
            ],
        },
        new ArenaThemeDefinition
        {
            Id = 7,
            Name = "Ashen Hamlet",
            DifficultyLabel = "Smolder",
            Ground = "#906E3E",
            Wall = "#625C48",
            Cap = "#9C885E",
            Pad = "#E2AE5E",
            TreeLeaf = "#78703A",
            TreeBark = "#70583C",
            Bush = "#7C5E36",
            Rock = "#5C5242",
            Accent = "#DCAC54",
            Modifiers = new ArenaThemeModifiers { EnemyHealthMultiplier = 1.24f, EnemySpeedMultiplier = 1.05f, TowerRangeMultiplier = 1.00f, EnemyDamageMultiplier = 1.18f },
            Routes =
            [
                new() { Id = "main-7-1", ArenaIndex = 7, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = 0f, Z = 102f, PassageDestination = 1 }] },
                new() { Id = "main-7-6", ArenaIndex = 7, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = -102f, Z = 0f, PassageDestination = 6 }] },
                new() { Id = "main-7-3", ArenaIndex = 7, RoadClass = "Main", Points = [new() { X = 0f, Z = 0f }, new() { X = 0f, Z = -102f, PassageDestination = 3 }] },
            ],
        },
        new ArenaThemeDefinition
        {
            Id = 8,
            Name = "Outpost Undercroft",
            DifficultyLabel = "First Watch dungeon",
            Ground = "#A4807A",
            Wall = "#645C66",
            Cap = "#A49698",
            Pad = "#DEBEA4",
            TreeLeaf = "#968A84",
            TreeBark = "#685A58",
            Bush = "#8A706A",
            Rock = "#70686C",
            Accent = "#DEB29C",
            Modifiers = new ArenaThemeModifiers { EnemyHealthMultiplier = 1.18f, EnemySpeedMultiplier = 1.18f, TowerRangeMultiplier = 0.92f, EnemyDamageMultiplier = 1.18f },
        },
    ];

    /// <summary>
    /// There is a single settlement area, placed in arena 4 (Green Bastion). Its grid bounds span
    /// the full int range, so every grid cell of arena 4 falls inside this buildable claim.
    /// </summary>
    public static IReadOnlyList<SettlementAreaDefinition> BuildSettlementAreas() =>
    [
        new SettlementAreaDefinition
        {
            // Settlement area ids are strings, unlike the numeric ids of most other records here.
            Id = "homestead_vale",
            ArenaIndex = 4,
            Zone = SettlementZone.BuildableClaim,
            MinGridX = int.MinValue,
            MinGridZ = int.MinValue,
            MaxGridX = int.MaxValue,
            MaxGridZ = int.MaxValue,
        },
    ];

    /// <summary>
    /// The four pickups supply exactly the materials that build pieces consume: 1015 for wood
    /// walls, floors and doors, 1016 for stone and strengthened walls, 1004 for towers, doors and
    /// the strengthened wall, and 1014 for the Guardian Emitter. Rarer items have lower MaxActive
    /// and a larger SpawnRing. For example, a Guardian Emitter needs two 1004 and one 1014, which
    /// one pickup of id 3 (quantity 2) and one of id 4 (quantity 1) cover. All four are active over
    /// waves 1 to 10.
    /// </summary>
    public static IReadOnlyList<MaterialPickupDefinition> BuildMaterialPickups() => new[]
    {
        new MaterialPickupDefinition { Id = 1, ItemTemplateId = 1015, Quantity = 2, MinWave = 1, MaxWave = 10, MaxActive = 4, CollectionRadius = 1.7f, SpawnRing = 2 },
        new MaterialPickupDefinition { Id = 2, ItemTemplateId = 1016, Quantity = 2, MinWave = 1, MaxWave = 10, MaxActive = 3, CollectionRadius = 1.7f, SpawnRing = 3 },
        new MaterialPickupDefinition { Id = 3, ItemTemplateId = 1004, Quantity = 2, MinWave = 1, MaxWave = 10, MaxActive = 3, CollectionRadius = 1.7f, SpawnRing = 4 },
        new MaterialPickupDefinition { Id = 4, ItemTemplateId = 1014, Quantity = 1, MinWave = 1, MaxWave = 10, MaxActive = 2, CollectionRadius = 1.8f, SpawnRing = 5 },
    };
}
