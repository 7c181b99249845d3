/*
 * Builds the editor's sample-content document: for each game-data table it produces hand-written
 * sample rows at three levels (simple, normal, full) and stores them, already converted to JSON
 * objects, under document.Tables[table][level]. Build calls AddRows once per table and level,
 * passing the rows returned by the private generator methods. AddRows serializes each row with the
 * shared row options and, when asked, drops keys whose JSON matches a freshly constructed instance
 * of the same type. Serialize then turns a built document into file text using the separate
 * document options. The sample rows name each other by numeric and string ids (items, skills,
 * NPCs, shops, recipes, decision points, agent packs), so changing one id means updating every row
 * that names it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CombatCore.Attacks;
using CombatCore.Skills;
using CombatCore.Damage;
using CombatCore.Animation;
using GameAgent.Abstractions;
using BrileTec.Shared.AI;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Items;
using BrileTec.Shared.Procedural;
using BrileTec.Shared.GameData.Scenario;

namespace BrileTec.Shared.GameData.EditorSchema;

/// <summary>
/// Generates the authoring-view sample document. Simple and normal rows omit every key whose value
/// equals that of a default-constructed row; full rows keep every serialized key.
/// </summary>
public static class EditorSampleContent
{
    /// <summary>
    /// Copied into the SamplesFormatVersion property of every document that Build creates.
    /// </summary>
    public const int SamplesFormatVersion = 1;
    public const string SamplesFileName = "editor-samples.json";
    /// <summary>
    /// These strings are the keys of each table's inner dictionary, and the level-driven generators
    /// also append them to ids, so AgentArchetypes(LevelNormal) yields
    /// "sample_agent_archetype_normal".
    /// </summary>
    public const string LevelSimple = "simple", LevelNormal = "normal", LevelFull = "full";

    /// <summary>
    /// Used both for the real row and for its default-constructed twin in AddRows, so both sides of
    /// the comparison get the same naming, null handling and enum form and can be compared key by
    /// key.
    /// </summary>
    private static readonly JsonSerializerOptions s_rowOptions = CreateRowOptions();
    /// <summary>
    /// Used only by Serialize, for the outer document; the rows inside it are already JsonObject
    /// nodes shaped by the row options.
    /// </summary>
    private static readonly JsonSerializerOptions s_documentOptions = CreateDocumentOptions();

    /// <summary>
    /// Row-level settings: camelCase property names, and null properties left out entirely rather
    /// than written as null.
    /// </summary>
    private static JsonSerializerOptions CreateRowOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
        // System.Text.Json picks the first converter in the list whose CanConvert accepts a type,
        // so adding this one before the generic enum converter sends WeaponType values through it
        // instead of JsonStringEnumConverter.
        options.Converters.Add(new WeaponTypeJsonConverter());
        // Every other enum is written as its declared name instead of its number, so a row shows
        // "Explosion" rather than an integer; with no naming policy on the converter, enum names
        // keep their declared casing.
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    /// <summary>
    /// No enum converter is needed here because enums have already been turned into strings inside
    /// the row nodes. The naming policy affects only the document's own properties; dictionary keys
    /// such as table and level names are written exactly as given, because no DictionaryKeyPolicy
    /// is set. The fixed "\n" line ending keeps the output identical on every operating system.
    /// </summary>
    private static JsonSerializerOptions CreateDocumentOptions() => new()
    {
        WriteIndented = true,
        NewLine = "\n",
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Each table gets exactly three entries, one per level, and a later AddRows for the same table
    /// and level would replace the earlier list rather than add to it.
    /// </summary>
    public static EditorSamplesDocument Build()
    {
        // Tables starts out without entries; AddRows creates each table's level dictionary the
        // first time that table is seen.
        var doc = new EditorSamplesDocument { SamplesFormatVersion = SamplesFormatVersion };

        // Each block passes strip: true for simple and normal and strip: false for full, so only
        // the full rows show keys whose value matches the type's default.
        AddRows(doc, "items", LevelSimple, ItemsSimple(), strip: true);
        AddRows(doc, "items", LevelNormal, ItemsNormal(), strip: true);
        // With strip off, keys equal to the default stay, which is why the full samples set values
        // such as Stackable = false or IsAuto = false explicitly: they show up in the file.
        AddRows(doc, "items", LevelFull, ItemsFull(), strip: false);

        AddRows(doc, "classes", LevelSimple, ClassesSimple(), strip: true);
        AddRows(doc, "classes", LevelNormal, ClassesNormal(), strip: true);
        AddRows(doc, "classes", LevelFull, ClassesFull(), strip: false);

        AddRows(doc, "skills", LevelSimple, SkillsSimple(), strip: true);
        AddRows(doc, "skills", LevelNormal, SkillsNormal(), strip: true);
        AddRows(doc, "skills", LevelFull, SkillsFull(), strip: false);

        AddRows(doc, "creatures", LevelSimple, CreaturesSimple(), strip: true);
        AddRows(doc, "creatures", LevelNormal, CreaturesNormal(), strip: true);
        AddRows(doc, "creatures", LevelFull, CreaturesFull(), strip: false);

        AddRows(doc, "quests", LevelSimple, QuestsSimple(), strip: true);
        AddRows(doc, "quests", LevelNormal, QuestsNormal(), strip: true);
        AddRows(doc, "quests", LevelFull, QuestsFull(), strip: false);

        AddRows(doc, "npcs", LevelSimple, NpcsSimple(), strip: true);
        AddRows(doc, "npcs", LevelNormal, NpcsNormal(), strip: true);
        AddRows(doc, "npcs", LevelFull, NpcsFull(), strip: false);

        AddRows(doc, "shops", LevelSimple, ShopsSimple(), strip: true);
        AddRows(doc, "shops", LevelNormal, ShopsNormal(), strip: true);
        AddRows(doc, "shops", LevelFull, ShopsFull(), strip: false);

        AddRows(doc, "craftingStations", LevelSimple, StationsSimple(), strip: true);
        AddRows(doc, "craftingStations", LevelNormal, StationsNormal(), strip: true);
        AddRows(doc, "craftingStations", LevelFull, StationsFull(), strip: false);

        AddRows(doc, "craftingRecipes", LevelSimple, RecipesSimple(), strip: true);
        AddRows(doc, "craftingRecipes", LevelNormal, RecipesNormal(), strip: true);
        AddRows(doc, "craftingRecipes", LevelFull, RecipesFull(), strip: false);

        AddRows(doc, "buildPieces", LevelSimple, BuildPiecesSimple(), strip: true);
        AddRows(doc, "buildPieces", LevelNormal, BuildPiecesNormal(), strip: true);
        AddRows(doc, "buildPieces", LevelFull, BuildPiecesFull(), strip: false);

        AddRows(doc, "materialPickups", LevelSimple, PickupsSimple(), strip: true);
        AddRows(doc, "materialPickups", LevelNormal, PickupsNormal(), strip: true);
        AddRows(doc, "materialPickups", LevelFull, PickupsFull(), strip: false);

        AddRows(doc, "neutralSpawnAreas", LevelSimple, AreasSimple(), strip: true);
        AddRows(doc, "neutralSpawnAreas", LevelNormal, AreasNormal(), strip: true);
        AddRows(doc, "neutralSpawnAreas", LevelFull, AreasFull(), strip: false);

        AddRows(doc, "creatureSpecs", LevelSimple, SpecsSimple(), strip: true);
        AddRows(doc, "creatureSpecs", LevelNormal, SpecsNormal(), strip: true);
        AddRows(doc, "creatureSpecs", LevelFull, SpecsFull(), strip: false);

        // The table is named "decisionPoints", but its rows come from the Conversations
        // generators, which return DecisionPointDefinition objects.
        AddRows(doc, "decisionPoints", LevelSimple, ConversationsSimple(), strip: true);
        AddRows(doc, "decisionPoints", LevelNormal, ConversationsNormal(), strip: true);
        AddRows(doc, "decisionPoints", LevelFull, ConversationsFull(), strip: false);

        // These generators take the level as a parameter instead of having one method per level,
        // so a single loop covers all three levels for each agent and settlement table.
        foreach (var level in new[] { LevelSimple, LevelNormal, LevelFull })
        {
            // Same rule as the explicit calls above: only the full level keeps default-valued
            // keys.
            bool strip = level != LevelFull;
            // Each generator returns one row whose ids end in the level name, so rows of the same
            // level refer to each other, for example archetype → role pack → utility tuning.
            AddRows(doc, "settlementAreas", level, SettlementAreas(level), strip);
            AddRows(doc, "agentArchetypes", level, AgentArchetypes(level), strip);
            AddRows(doc, "agentRolePacks", level, AgentRoles(level), strip);
            AddRows(doc, "agentRulePacks", level, AgentRules(level), strip);
            AddRows(doc, "agentPromptPacks", level, AgentPrompts(level), strip);
            AddRows(doc, "agentSkillPacks", level, AgentSkills(level), strip);
            AddRows(doc, "agentReminderPacks", level, AgentReminders(level), strip);
            AddRows(doc, "agentUtilityTuning", level, AgentTunings(level), strip);
        }

        return doc;
    }

    /// <summary>
    /// The trailing '\n' makes the text end with a newline, since JsonSerializer does not add one
    /// after the closing brace.
    /// </summary>
    public static string Serialize(EditorSamplesDocument document)
        => JsonSerializer.Serialize(document, s_documentOptions) + '\n';

    /// <summary>
    /// Converts rows to JsonObject nodes and stores them under doc.Tables[table][level]. The list
    /// is always new, so an earlier list at that slot is replaced. Rows of mixed types are allowed,
    /// because each row is serialized by its own runtime type.
    /// </summary>
    private static void AddRows(
        EditorSamplesDocument doc,
        string table,
        string level,
        IEnumerable<object> rows,
        bool strip)
    {
        // The first call for a table creates its level map; later calls for other levels of the
        // same table reuse it.
        if (!doc.Tables.TryGetValue(table, out var rowsByLevel))
        {
            // Ordinal comparison means level keys must match exactly: "Full" and "full" would be
            // separate entries.
            rowsByLevel = new Dictionary<string, List<object>>(StringComparer.Ordinal);
            doc.Tables[table] = rowsByLevel;
        }

        var list = new List<object>();
        foreach (var row in rows)
        {
            // Passing row.GetType() serializes the concrete type's properties even though the
            // sequence is typed as object. AsObject throws InvalidOperationException if a row
            // serializes to something other than a JSON object, such as an array or a plain value.
            var node = JsonSerializer.SerializeToNode(row, row.GetType(), s_rowOptions)!.AsObject();
            // A property set to null never appears, because of WhenWritingNull. If that type's
            // default is non-null, the stripped row cannot be told apart from one that kept the
            // default.
            if (strip)
            {
                // The row type needs a public parameterless constructor, or
                // Activator.CreateInstance throws. The baseline therefore includes any values set
                // by property initializers or the constructor, not just the language's zero
                // values.
                var defaults = JsonSerializer.SerializeToNode(
                        Activator.CreateInstance(row.GetType())!,
                        row.GetType(),
                        s_rowOptions)!
                    .AsObject();
                // The keys are copied into a list first so that node.Remove can run inside the
                // loop without changing the collection being iterated. A key missing from the
                // baseline (its default is null) is always kept. DeepEquals compares whole
                // subtrees, so a nested object is dropped only when it matches entirely:
                // ItemsNormal's Visual differs from the default in three keys, so the whole Visual
                // object is kept, including its default-valued inner keys.
                foreach (var key in new List<string>(node.Select(static pair => pair.Key)))
                    if (defaults.TryGetPropertyValue(key, out var defaultValue) &&
                        JsonNode.DeepEquals(node[key], defaultValue))
                        node.Remove(key);
            }
            // The list stores the JsonObject, not the original row, so Serialize writes exactly
            // the keys left after stripping.
            list.Add(node);
        }
        // Assignment, not merge: calling AddRows again with the same table and level discards the
        // previous rows.
        rowsByLevel[level] = list;
    }

    /// <summary>
    /// Ids 900100 (tonic) and 900101 (pebble) are reused elsewhere: recipe 900800 turns two pebbles
    /// into a tonic, build piece 900900 and pickup 901000 use the pebble, and shop 900600 and the
    /// class rows stock or grant the tonic.
    /// </summary>
    private static IEnumerable<object> ItemsSimple() => new object[]
    {
        new Items.ItemTemplateDatabase.ItemTemplateJson
        {
            // The Stats comparer is not serialized; the key goes out as "Heal" unchanged, because
            // camelCase applies to property names and not to dictionary keys.
            TemplateId = 900100,
            Name = "Sample Tonic",
            Description = "A restorative draught. Simple sample: only the keys a consumable needs.",
            Rarity = "Common",
            Stackable = true,
            MaxStack = 10,
            Category = "Consumable",
            Stats = new(StringComparer.OrdinalIgnoreCase) { ["Heal"] = 25 },
            BaseValue = 10
        },
        new Items.ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900101,
            Name = "Sample Pebble",
            Description = "A smooth pebble. Gathered from the sample pickup; builds the sample fence.",
            Rarity = "Common",
            Stackable = true,
            MaxStack = 50,
            Category = "Material",
            BaseValue = 2
        }
    };

    /// <summary>
    /// 900110 (blade) is a class starting item, a quest reward, recipe 900810's output, a shop
    /// entry and an NPC costume weapon. 900111 (hide) is bandit and wolf loot, a recipe and
    /// build-piece ingredient and a quest collect target. 900112 (crystal) is what pickup 901010
    /// yields.
    /// </summary>
    private static IEnumerable<object> ItemsNormal() => new object[]
    {
        new Items.ItemTemplateDatabase.ItemTemplateJson
        {
            // WeaponType here goes through WeaponTypeJsonConverter, not the generic enum
            // converter, because it is registered first in the row options.
            TemplateId = 900110,
            Name = "Sample Blade",
            Description = "A dependable sword. Normal sample: a typical equipment entry with visuals.",
            Rarity = "Uncommon",
            MaxStack = 1,
            MaxDurability = 100,
            Category = "Equipment",
            Stats = new(StringComparer.OrdinalIgnoreCase) { ["Attack"] = 12 },
            EquipSlots = EquipmentSlotMask.Weapon,
            WeaponType = WeaponType.SWORD,
            BaseValue = 120,
            Visual = new()
            {
                WeaponTint = "#8B9DC3",
                BladeTint = "#D8DEE9",
                ShapeKind = WeaponShapeKind.Sword
            }
        },
        new Items.ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900111,
            Name = "Sample Hide",
            Description = "Tough hide dropped by sample bandits; forged into the sample blade.",
            Rarity = "Common",
            Stackable = true,
            MaxStack = 50,
            Category = "Material",
            BaseValue = 6
        },
        new Items.ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900112,
            Name = "Sample Crystal",
            Description = "A softly glowing crystal from the sample crystal outcrop.",
            Rarity = "Uncommon",
            Stackable = true,
            MaxStack = 20,
            Category = "Material",
            BaseValue = 14
        }
    };

    /// <summary>
    /// These rows are not stripped, so every key the item type serializes appears, including those
    /// set to values that may equal their defaults, such as Stackable = false and
    /// WeaponType.UNARMED.
    /// </summary>
    private static IEnumerable<object> ItemsFull() => new object[]
    {
        new Items.ItemTemplateDatabase.ItemTemplateJson
        {
            // 900130 to 900133 each set a different EquipSlots value (Armor, Helmet, Boots,
            // Offhand), and NpcsFull's costume puts each one in the matching slot. The charm's
            // PassiveSkillId 900331 and the manual's SkillBook.SkillId both name the passive
            // defined in SkillsFull, and 900930 is also the id of the full build piece and of the
            // quest's PlaceBuildPiece target.
            TemplateId = 900130,
            Name = "Sample Aegis Plate",
            Description = "Ceremonial plate armor. Full sample: every item key and every visual key exercised.",
            Rarity = "Rare",
            Stackable = false,
            MaxStack = 1,
            MaxDurability = 180,
            Category = "Equipment",
            Stats = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Defense"] = 18,
                ["MaxHealth"] = 40,
                ["MagicResistance"] = 8
            },
            EquipSlots = EquipmentSlotMask.Armor,
            WeaponType = WeaponType.UNARMED,
            BaseValue = 420,
            Visual = new()
            {
                WeaponTint = "#7A8699",
                BladeTint = "#AEB8C8",
                BladeLengthScale = 1f,
                BladeWidthScale = 1f,
                ShapeKind = WeaponShapeKind.Sword,
                GuardStyle = GuardStyle.Crossguard,
                PommelStyle = PommelStyle.Round,
                GripLengthScale = 1f,
                GuardTint = "#5C6678",
                IconAsset = "",
                ArmorStyle = ArmorStyle.Plate,
                TrimTint = "#C9A227",
                IconGlyph = "shield",
                PrimaryTint = "#7A8699",
                SecondaryTint = "#AEB8C8"
            }
        },
        new Items.ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900131,
            Name = "Sample Helm",
            Description = "Scaled helm matching the sample aegis.",
            Rarity = "Rare",
            MaxStack = 1,
            MaxDurability = 140,
            Category = "Equipment",
            Stats = new(StringComparer.OrdinalIgnoreCase) { ["Defense"] = 8 },
            EquipSlots = EquipmentSlotMask.Helmet,
            BaseValue = 210,
            Visual = new() { ArmorStyle = ArmorStyle.Scale, PrimaryTint = "#6E7B8F", IconGlyph = "helm" }
        },
        new Items.ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900132,
            Name = "Sample Boots",
            Description = "Leather boots matching the sample aegis.",
            Rarity = "Uncommon",
            MaxStack = 1,
            MaxDurability = 120,
            Category = "Equipment",
            Stats = new(StringComparer.OrdinalIgnoreCase) { ["MoveSpeed"] = 1 },
            EquipSlots = EquipmentSlotMask.Boots,
            BaseValue = 150,
            Visual = new() { ArmorStyle = ArmorStyle.Leather, PrimaryTint = "#6B4F3A", IconGlyph = "boots" }
        },
        new Items.ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900133,
            Name = "Sample Ward Charm",
            Description = "Offhand charm humming with protective magic.",
            Rarity = "Rare",
            MaxStack = 1,
            MaxDurability = 90,
            Category = "Equipment",
            Stats = new(StringComparer.OrdinalIgnoreCase) { ["MagicResistance"] = 12 },
            EquipSlots = EquipmentSlotMask.Offhand,
            BaseValue = 240,
            PassiveSkillId = 900331,
            Visual = new()
            {
                ArmorStyle = ArmorStyle.Crystal,
                PrimaryTint = "#7FB4D9",
                IconGlyph = "charm"
            }
        },
        new Items.ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900135,
            Name = "Sample Ore",
            Description = "Dense ore from the sample vein; refines the sample aegis and builds the sample sentry tower.",
            Rarity = "Uncommon",
            Stackable = true,
            MaxStack = 30,
            Category = "Material",
            BaseValue = 18
        },
        new Items.ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900136,
            Name = "Sample Arcane Echo Manual",
            Description = "Unlocks the sample passive and grants Mastery from permanent Magic Power.",
            Rarity = "Rare",
            Stackable = true,
            MaxStack = 20,
            Category = "Consumable",
            BaseValue = 300,
            SkillBook = new SkillBookSpec { SkillId = 900331, BaseMastery = 10, RequirementStat = SkillLearningStat.MagicPower, Tier1Threshold = 14, Tier2Threshold = 28, Tier3Threshold = 43 },
            Visual = new()
            {
                IconGlyph = "book",
                PrimaryTint = "#55D7FF",
                SecondaryTint = "#223C66"
            }
        },
        new Items.ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900930,
            Name = "Sample Tower Kit",
            Description = "Fabricated kit for the sample sentry tower. Field placement consumes the raw materials.",
            Rarity = "Rare",
            MaxStack = 1,
            MaxDurability = 200,
            Category = "Build Kit",
            BaseValue = 260
        }
    };

    /// <summary>
    /// Only Id and DisplayName are set, so after stripping the simple class row carries just those
    /// keys plus any others whose default serializes differently.
    /// </summary>
    private static IEnumerable<object> ClassesSimple() => new object[]
    {
        new ClassDefinition { Id = "sample_class_simple", DisplayName = "Sample Wanderer" }
    };

    private static IEnumerable<object> ClassesNormal() => new object[]
    {
        new ClassDefinition
        {
            // StartingSkills 900310 is the "Sample Rush" row from SkillsNormal, and both
            // StartingItems ids come from the item samples (tonic and blade).
            Id = "sample_class_normal",
            DisplayName = "Sample Duelist",
            BaseStats = new(StringComparer.OrdinalIgnoreCase)
            {
                ["MaxHealth"] = 120, ["Attack"] = 12
            },
            GrowthStats = new(StringComparer.OrdinalIgnoreCase) { ["MaxHealth"] = 12 },
            ResourceRegen = new(StringComparer.OrdinalIgnoreCase) { ["EnergyRegen"] = 1.5f },
            StartingMoney = 100,
            StartingItems = new[] { 900100, 900110 },
            StartingSkills = new[] { 900310 }
        }
    };

    private static IEnumerable<object> ClassesFull() => new object[]
    {
        new ClassDefinition
        {
            // StartingEquipment maps slot names to item ids, "Weapon" to the blade 900110 and
            // "Armor" to the plate 900130. The same plate also appears in StartingItems, and
            // StartingSkills names the simple and full skill samples, 900300 and 900330.
            Id = "sample_class_full",
            DisplayName = "Sample Arcanist",
            BaseStats = new(StringComparer.OrdinalIgnoreCase)
            {
                ["MaxHealth"] = 95, ["MaxMana"] = 140, ["MagicPower"] = 16, ["Defense"] = 4
            },
            GrowthStats = new(StringComparer.OrdinalIgnoreCase) { ["MaxHealth"] = 8, ["MagicPower"] = 3 },
            ResourceRegen = new(StringComparer.OrdinalIgnoreCase) { ["ManaRegen"] = 2.5f, ["EnergyRegen"] = 1f },
            StartingMoney = 250,
            StartingItems = new[] { 900100, 900130 },
            StartingEquipment = new(StringComparer.OrdinalIgnoreCase)
            {
                ["Weapon"] = 900110, ["Armor"] = 900130
            },
            StartingSkills = new[] { 900300, 900330 }
        }
    };

    private static IEnumerable<object> SkillsSimple() => new object[]
    {
        new SkillDefinition
        {
            // 900300 is also the single skill id in AgentSkills for the simple level and one of
            // the full class's starting skills.
            Id = 900300,
            Name = "Sample Jolt",
            Description = "A small burst of force. Simple sample: only the combat basics.",
            EffectType = SkillEffectType.Explosion,
            TargetMode = SkillTargetMode.Point,
            CooldownSeconds = 4,
            Range = 6,
            Radius = 2,
            Damage = 10
        }
    };

    private static IEnumerable<object> SkillsNormal() => new object[]
    {
        new SkillDefinition
        {
            // A self-targeted speed buff: SpeedMultiplier 1.5 for DurationSeconds 4, costing 20
            // energy every 10 seconds. Id 900310 is the normal class's starting skill and the
            // normal agent skill pack's entry.
            Id = 900310,
            Name = "Sample Rush",
            Description = "A short burst of speed — a typical self-buff.",
            EffectType = SkillEffectType.Speed,
            TargetMode = SkillTargetMode.Self,
            CooldownSeconds = 10,
            EnergyCost = 20,
            DurationSeconds = 4,
            SpeedMultiplier = 1.5f
        }
    };

    private static IEnumerable<object> SkillsFull() => new object[]
    {
        new SkillDefinition
        {
            // The four by-rank arrays in StormLink each hold four entries, the same count as
            // MaxLevel 4. Unlike in the simpler rows, LevelProfile is assigned explicitly so that
            // the unstripped full row shows the key.
            Id = 900330,
            Name = "Sample Storm Link",
            Description = "Marks two hostiles, then pulses through a server-ordered relay path.",
            Discipline = SkillDiscipline.Assassin,
Kind = SkillKind.Active,
            WeaponRequirement = SkillWeaponRequirement.Ranged,
            EffectType = SkillEffectType.StormLink,
            TargetMode = SkillTargetMode.Direction,
            CastTimeSeconds = 0.35f,
            CooldownSeconds = 8,
            EnergyCost = 15,
            Range = 24,
            Radius = 1,
            Damage = 12,
            DamageType = DamageType.Magical,
            DurationSeconds = 4,
            EffectMagnitude = 8,
            MaxLevel = 4,
            LevelProfile = default,
            AnimationPreset = CombatAnimationPreset.Channel,
            VisualTheme = SkillVisualTheme.Lightning,
            StormLink = new StormLinkSpec
            {
                RecastWindowSeconds = 5f,
                JumpsByRank = new[] { 3, 5, 7, 9 },
                PulsesByRank = new[] { 3, 4, 5, 6 },
                LinkRangeByRank = new[] { 10f, 11f, 12f, 14f },
                JumpRadius = 4.5f,
                PulseIntervalSeconds = 0.5f,
                StunSeconds = 0.125f,
                AnchorDamageMultiplier = 2f,
                AnchorStunMultiplier = 2f,
                BreakDistance = 30f
            },
            Presentation = new SkillPresentationDefinition
            {
                CastEffectId = "aldeto.skill.bolt-trail",
                TravelEffectId = "aldeto.skill.bolt-trail",
                ImpactEffectId = "aldeto.skill.stormlink",
                SustainEffectId = "aldeto.skill.stormlink",
                EndEffectId = "aldeto.skill.stormlink"
            }
        },
        new SkillDefinition
        {
            Id = 900331,
            Name = "Sample Arcane Echo",
            Description = "Every third damaging Mage cast schedules one status-free echo.",
            Discipline = SkillDiscipline.Mage,
            Kind = SkillKind.Passive,
            PassiveEffect = PassiveEffectType.ArcaneEcho,
            EffectType = SkillEffectType.None,
            TargetMode = SkillTargetMode.Self,
            Radius = 2.5f,
            Damage = 16,
            DamageType = DamageType.Arcane,
            DurationSeconds = 6,
            MaxLevel = 4,
            LevelProfile = default,
            VisualTheme = SkillVisualTheme.Arcane
        }
    };

    /// <summary>
    /// Every sample creature row sets MinWave 99, MaxWave 99 and SpawnWeight 0. Creatures 900200,
    /// 900210 and 900230 are the ones the neutral spawn areas list.
    /// </summary>
    private static IEnumerable<object> CreaturesSimple() => new object[]
    {
        new CreatureDefinition
        {
            Id = 900200,
            Name = "Sample Slime",
            Level = 1,
            MaxHealth = 30,
            AttackDamage = 4,
            MinWave = 99,
            MaxWave = 99,
            SpawnWeight = 0
        }
    };

    private static IEnumerable<object> CreaturesNormal() => new object[]
    {
        new CreatureDefinition
        {
            // The loot entry drops one or two hides (900111), the material used by the normal
            // recipe and build piece. Id 900210 is the normal quest's KillCreature target.
            Id = 900210,
            Name = "Sample Bandit",
            Level = 3,
            MaxHealth = 85,
            AttackDamage = 10,
            AttackRange = 1.8f,
            MoveSpeed = 3.4f,
            WeaponType = WeaponType.SWORD,
            XpReward = 18,
            LootTable = new() { new LootTableEntry { ItemTemplateId = 900111, MinQuantity = 1, MaxQuantity = 2, Weight = 1 } },
            MinWave = 99,
            MaxWave = 99,
            SpawnWeight = 0
        }
    };

    private static IEnumerable<object> CreaturesFull() => new object[]
    {
        new CreatureDefinition
        {
            // CreatureSpecId "sample_spec_full" names the row built by SpecsFull. The loot table
            // weights hides at 1 and ore (900135) at 0.35, and id 900230 is both the full quest's
            // first kill target and the heavier entry in the full spawn area.
            Id = 900230,
            Name = "Sample Alpha Wolf",
            Class = CreatureClass.Wolf,
            Traits = new CreatureTraitProfile
            {
                Strength = TraitTier.II, Defence = TraitTier.II, Agility = TraitTier.III
            },
            Mana = new CreatureManaProfile { Maximum = 100, RegenerationPerSecond = 2 },
            Cutting = new CuttingProfile { Eligible = true, BaseChance = 0.10f },
            Level = 6,
            MaxHealth = 220,
            AttackDamage = 16,
            AttackRange = 1.6f,
            MoveSpeed = 4.2f,
            DamageType = DamageType.Physical,
            WeaponType = WeaponType.CLAWS,
            XpReward = 60,
            Ai = new CreatureAiDefinition
            {
                Goal = AIGoal.Kill,
                VisionRange = 11,
                VisionAngleDegrees = 140,
                AlertRange = 15,
                SearchDurationSeconds = 4,
                FleeHealthRatio = 0.1f,
                LeashRange = 24,
                CourageOverride = 1.3f,
                PackLoyaltyOverride = 0.8f,
                MoveWhileAttackingOverride = true,
                NeverFleeOverride = false,
                SpecialAbility = "GroundSlam",
                AbilityCooldownTicks = 400
            },
            LootTable = new()
            {
                new LootTableEntry { ItemTemplateId = 900111, MinQuantity = 1, MaxQuantity = 3, Weight = 1 },
                new LootTableEntry { ItemTemplateId = 900135, MinQuantity = 1, MaxQuantity = 1, Weight = 0.35f }
            },
            MinWave = 99,
            MaxWave = 99,
            SpawnWeight = 0,
            CreatureSpecId = "sample_spec_full",
            CollisionRadiusFactor = 0.8f,
            HitHeightMeters = 1.2f
        }
    };

    private static IEnumerable<object> QuestsSimple() => new object[]
    {
        new QuestDefinition
        {
            // The ReachLevel objective carries the level in TargetId, here 2, matching the
            // description, and leaves Count unset.
            Id = 900400,
            Title = "Sample Errand",
            Description = "Reach level 2. Simple sample: one objective, one reward.",
            Objectives = new()
            {
                new QuestObjectiveDefinition { Type = QuestObjectiveType.ReachLevel, TargetId = 2 }
            },
            Rewards = new QuestRewardDefinition { Experience = 50 }
        }
    };

    private static IEnumerable<object> QuestsNormal() => new object[]
    {
        new QuestDefinition
        {
            // RequiredQuestIds chains this quest after 900400. The merchant NPC lists both quests,
            // and decision point 901110 grants this one once 900400's quest-state fact reaches the
            // value its condition tests.
            Id = 900410,
            Title = "Sample Bounty",
            Description = "Cull three sample bandits near the sample camp.",
            RequiredQuestIds = new[] { 900400 },
            Objectives = new()
            {
                new QuestObjectiveDefinition
                {
                    // TargetId is the bandit creature id and Count 3 the number of kills, matching
                    // "three sample bandits" in the description.
                    Type = QuestObjectiveType.KillCreature,
                    TargetId = 900210,
                    Count = 3
                }
            },
            Rewards = new QuestRewardDefinition
            {
                Experience = 200,
                Money = 75,
                Items = new() { new QuestRewardItem { ItemTemplateId = 900110, Quantity = 1 } }
            },
            Category = QuestCategory.Combat
        }
    };

    /// <summary>
    /// Continues the chain 900400 → 900410 → 900430 and is listed by the artisan NPC 900530. The
    /// CompleteWave objective uses TargetId 0 instead of a row id, and the boolean flags set to
    /// false stay in the output because full rows are not stripped.
    /// </summary>
    private static IEnumerable<object> QuestsFull() => new object[]
    {
        new QuestDefinition
        {
            // Each objective points at a row of another table: creature 900230, item 900111,
            // character 900510, recipe 900810, decision point 901130 and build piece 900930.
            Id = 900430,
            Title = "Sample Grand Tour",
            Description = "One objective of every kind: hunt the alpha, gather hides, meet the merchant, "
                + "forge a blade, clear a wave, answer a decision, and raise the sample sentry tower.",
            RequiredLevel = 2,
            IsAuto = false,
            IsRepeatable = false,
            AutoStartWaveOnAccept = false,
            RequiredQuestIds = new[] { 900410 },
            Objectives = new()
            {
                new QuestObjectiveDefinition { Type = QuestObjectiveType.KillCreature, TargetId = 900230, Count = 1 },
                new QuestObjectiveDefinition { Type = QuestObjectiveType.CollectItem, TargetId = 900111, Count = 2 },
                new QuestObjectiveDefinition { Type = QuestObjectiveType.InteractNpc, TargetId = 900510, Count = 1 },
                new QuestObjectiveDefinition { Type = QuestObjectiveType.CraftRecipe, TargetId = 900810, Count = 1 },
                new QuestObjectiveDefinition { Type = QuestObjectiveType.CompleteWave, TargetId = 0, Count = 1 },
                new QuestObjectiveDefinition { Type = QuestObjectiveType.DecisionPoint, TargetId = 901130, Count = 1 },
                new QuestObjectiveDefinition { Type = QuestObjectiveType.PlaceBuildPiece, TargetId = 900930, Count = 1 }
            },
            Rewards = new QuestRewardDefinition
            {
                Experience = 500,
                Money = 250,
                Items = new()
                {
                    new QuestRewardItem { ItemTemplateId = 900130, Quantity = 1 },
                    new QuestRewardItem { ItemTemplateId = 900135, Quantity = 3 }
                }
            },
            Category = QuestCategory.Prestige
        }
    };

    private static IEnumerable<object> ConversationsSimple() => new object[]
    {
        new DecisionPointDefinition
        {
            // Opens when the greeter NPC 900500 is interacted with. Its one option has Kind Leave
            // and no effects, the smallest complete dialog.
            Id = 901100,
            Name = "sample_greeting",
            Trigger = new ScenarioTrigger { Kind = ScenarioTriggerKind.NpcInteract, NpcId = 900500 },
            Dialog = new ScenarioDialog
            {
                Speaker = "Sample Greeter",
                SpeakerNpcId = 900500,
                Text = "Welcome to the sample camp. The merchant has work and the artisan can explain your journal.",
                Options = new()
                {
                    new ScenarioDialogOption { Id = 1, Label = "Goodbye", Kind = ScenarioDialogOptionKind.Leave }
                }
            }
        }
    };

    private static IEnumerable<object> ConversationsNormal() => new object[]
    {
        new DecisionPointDefinition
        {
            // Both fact conditions must hold, since they are wrapped in ScenarioAllCondition. The
            // fact names follow a "questState:" prefix plus a quest id, naming the simple and
            // normal quests.
            Id = 901110,
            Name = "sample_bounty_offer",
            OncePerPlayer = false,
            CooldownSeconds = 1,
            Trigger = new ScenarioTrigger { Kind = ScenarioTriggerKind.NpcInteract, NpcId = 900510 },
            Conditions = new ScenarioAllCondition(new[]
            {
                new ScenarioFactCondition("questState:900400", ScenarioConditionOp.Eq, 3),
                new ScenarioFactCondition("questState:900410", ScenarioConditionOp.Eq, 0)
            }),
            Dialog = new ScenarioDialog
            {
                Speaker = "Sample Merchant",
                SpeakerNpcId = 900510,
                Text = "Your first errand is complete. Will you deal with the bandits near our camp?",
                Options = new()
                {
                    new ScenarioDialogOption
                    {
                        // Option ids are numbered from 1 within each dialog. Option 1 here carries
                        // the effect; option 2 (Wait) has none.
                        Id = 1,
                        Label = "Accept the bounty",
                        Kind = ScenarioDialogOptionKind.Accept,
                        Effects = new() { new ScenarioEffect
                        {
                            // GrantQuest names the same quest 900410 whose state the second
                            // condition requires to be 0, so after accepting, that condition no
                            // longer matches.
                            Type = ScenarioEffectType.GrantQuest,
                            QuestId = 900410
                        } }
                    },
                    new ScenarioDialogOption { Id = 2, Label = "Later", Kind = ScenarioDialogOptionKind.Wait }
                }
            }
        }
    };

    private static IEnumerable<object> ConversationsFull() => new object[]
    {
        new DecisionPointDefinition
        {
            // Id 901130 is also the full quest's DecisionPoint objective target and the id of the
            // journal entry below. Locking, AutoOpen and Priority appear only in this sample.
            Id = 901130,
            Name = "sample_field_notes",
            OncePerPlayer = false,
            CooldownSeconds = 1,
            Trigger = new ScenarioTrigger { Kind = ScenarioTriggerKind.NpcInteract, NpcId = 900530 },
            Locking = true,
            AutoOpen = true,
            Priority = 1,
            Dialog = new ScenarioDialog
            {
                Speaker = "Sample Artisan",
                SpeakerNpcId = 900530,
                Text = "Your journal keeps confirmed facts. Would you like a note about this camp?",
                Options = new()
                {
                    new ScenarioDialogOption
                    {
                        // NextDialogId 901131 points at the second decision point returned by this
                        // same method.
                        Id = 1,
                        Label = "Show me",
                        Kind = ScenarioDialogOptionKind.Info,
                        Effects = new() { new ScenarioEffect
                        {
                            // The journal entry's UnlockWhen reads the same flag through the fact
                            // name "flag:sample_camp_known", linking this effect to that entry.
                            Type = ScenarioEffectType.SetFlag,
                            Flag = "sample_camp_known"
                        } },
                        NextDialogId = 901131
                    },
                    new ScenarioDialogOption { Id = 2, Label = "Goodbye", Kind = ScenarioDialogOptionKind.Leave }
                }
            },
            JournalEntries = new()
            {
                new ScenarioJournalEntry
                {
                    // UnlockWhen tests that fact for equality with 1, and Order 1 makes it the
                    // only ordered entry in this sample.
                    Id = 901130,
                    Title = "The sample camp",
                    Summary = "The greeter, merchant and artisan share this camp.",
                    Order = 1,
                    UnlockWhen = new ScenarioFactCondition(
                        "flag:sample_camp_known",
                        ScenarioConditionOp.Eq,
                        1)
                }
            }
        },
        new DecisionPointDefinition
        {
            Id = 901131,
            Name = "sample_field_notes_detail",
            OncePerPlayer = false,
            Dialog = new ScenarioDialog
            {
                Speaker = "Sample Artisan",
                SpeakerNpcId = 900530,
                Text = "The note follows a saved fact. Reopening this page does not grant items or repeat a reward.",
                Options = new()
                {
                    new ScenarioDialogOption { Id = 1, Label = "Understood", Kind = ScenarioDialogOptionKind.Leave }
                }
            }
        }
    };

    private static IEnumerable<object> NpcsSimple() => new object[]
    {
        new NpcDefinition
        {
            // The three sample NPCs stand in arena 0 along the same Z of 4, at X 4, 6 and 8.
            Id = 900500,
            Name = "Sample Greeter",
            X = 4,
            Z = 4,
            ArenaIndex = 0
        }
    };

    private static IEnumerable<object> NpcsNormal() => new object[]
    {
        new NpcDefinition
        {
            // ShopId 900610 is the ShopsNormal row, and QuestIds lists the simple and normal
            // quests this merchant offers.
            Id = 900510,
            Name = "Sample Merchant",
            X = 6,
            Z = 4,
            ArenaIndex = 0,
            ShopId = 900610,
            QuestIds = new[] { 900400, 900410 }
        }
    };

    private static IEnumerable<object> NpcsFull() => new object[]
    {
        new NpcDefinition
        {
            // Ties the full rows together: shop 900630, station 900730 and quest 900430. Each
            // costume slot holds the item whose EquipSlots matches it, from the blade 900110 as
            // Weapon to the charm 900133 as Offhand.
            Id = 900530,
            Name = "Sample Artisan",
            X = 8,
            Z = 4,
            ArenaIndex = 0,
            ShopId = 900630,
            CraftingStationId = 900730,
            QuestIds = new[] { 900430 },
            Costume = new NpcCostumeDefinition
            {
                Weapon = 900110,
                Armor = 900130,
                Helmet = 900131,
                Boots = 900132,
                Offhand = 900133
            }
        }
    };

    private static IEnumerable<object> ShopsSimple() => new object[]
    {
        new ShopDefinition
        {
            // One stock entry for the tonic 900100 and no price multipliers, so after stripping
            // only these keys plus any that differ from defaults remain.
            Id = 900600,
            Name = "Sample Stall",
            Items = new() { new ShopItemDefinition { ItemTemplateId = 900100, Stock = 5 } }
        }
    };

    private static IEnumerable<object> ShopsNormal() => new object[]
    {
        new ShopDefinition
        {
            // Buy at 1.1 and sell at 0.5 are the multipliers; all three entries are items from the
            // simple and normal item samples.
            Id = 900610,
            Name = "Sample Outfitter",
            BuyPriceMultiplier = 1.1f,
            SellPriceMultiplier = 0.5f,
            Items = new()
            {
                new ShopItemDefinition { ItemTemplateId = 900100, Stock = 10 },
                new ShopItemDefinition { ItemTemplateId = 900110, Stock = 1 },
                new ShopItemDefinition { ItemTemplateId = 900111, Stock = 20 }
            }
        }
    };

    private static IEnumerable<object> ShopsFull() => new object[]
    {
        new ShopDefinition
        {
            // Stocks the four armor pieces, the ore and the skill manual 900136. The manual's
            // Stock is -1, unlike the positive counts on the other rows.
            Id = 900630,
            Name = "Sample Emporium",
            BuyPriceMultiplier = 1.25f,
            SellPriceMultiplier = 0.6f,
            Items = new()
            {
                new ShopItemDefinition { ItemTemplateId = 900130, Stock = 1 },
                new ShopItemDefinition { ItemTemplateId = 900131, Stock = 1 },
                new ShopItemDefinition { ItemTemplateId = 900132, Stock = 1 },
                new ShopItemDefinition { ItemTemplateId = 900133, Stock = 1 },
                new ShopItemDefinition { ItemTemplateId = 900135, Stock = 12 },
                new ShopItemDefinition { ItemTemplateId = 900136, Stock = -1 }
            }
        }
    };

    /// <summary>
    /// Station and recipe point at each other: station 900700 lists recipe 900800, and that
    /// recipe's StationId is 900700. The normal (900710 ↔ 900810) and full (900730 ↔ 900830) pairs
    /// follow the same pattern.
    /// </summary>
    private static IEnumerable<object> StationsSimple() => new object[]
    {
        new CraftingStationDefinition { Id = 900700, Name = "Sample Bench", RecipeIds = new[] { 900800 } }
    };

    private static IEnumerable<object> StationsNormal() => new object[]
    {
        new CraftingStationDefinition { Id = 900710, Name = "Sample Forge", RecipeIds = new[] { 900810 } }
    };

    private static IEnumerable<object> StationsFull() => new object[]
    {
        new CraftingStationDefinition { Id = 900730, Name = "Sample Arcane Forge", RecipeIds = new[] { 900830 } }
    };

    private static IEnumerable<object> RecipesSimple() => new object[]
    {
        new CraftingRecipeDefinition
        {
            // Two pebbles (900101) in, one tonic (900100) out. OutputQuantity is left unset, so
            // its default value is used.
            Id = 900800,
            StationId = 900700,
            Name = "Sample Tonic Brew",
            Ingredients = new() { new CraftingIngredientDefinition { ItemTemplateId = 900101, Quantity = 2 } },
            OutputItemTemplateId = 900100
        }
    };

    private static IEnumerable<object> RecipesNormal() => new object[]
    {
        new CraftingRecipeDefinition
        {
            // Consumes two hides and one pebble to make the blade 900110. Id 900810 is the full
            // quest's CraftRecipe target.
            Id = 900810,
            StationId = 900710,
            Name = "Sample Blade Forging",
            Description = "Hammer sample hides and pebble grit into a dependable blade.",
            Ingredients = new()
            {
                new CraftingIngredientDefinition { ItemTemplateId = 900111, Quantity = 2 },
                new CraftingIngredientDefinition { ItemTemplateId = 900101, Quantity = 1 }
            },
            Profession = ProfessionType.Smithing,
            RequiredProfessionLevel = 1,
            CraftExperienceReward = 12,
            OutputItemTemplateId = 900110
        }
    };

    private static IEnumerable<object> RecipesFull() => new object[]
    {
        new CraftingRecipeDefinition
        {
            // The only recipe with IsRefine and an explicit OutputQuantity. Its output is the
            // plate 900130, which is also the full quest's reward item and the full class's
            // starting armor.
            Id = 900830,
            StationId = 900730,
            Name = "Sample Aegis Refinement",
            Description = "Refine sample ore and hide into ceremonial plate. Full sample: every recipe key.",
            Ingredients = new()
            {
                new CraftingIngredientDefinition { ItemTemplateId = 900135, Quantity = 3 },
                new CraftingIngredientDefinition { ItemTemplateId = 900111, Quantity = 2 }
            },
            IsRefine = true,
            Profession = ProfessionType.Enchanting,
            RequiredProfessionLevel = 3,
            CraftExperienceReward = 40,
            OutputItemTemplateId = 900130,
            OutputQuantity = 1
        }
    };

    private static IEnumerable<object> BuildPiecesSimple() => new object[]
    {
        new BuildPieceDefinition
        {
            // A wall costing two pebbles, with every other key left at its default.
            Id = 900900,
            Kind = BuildPieceKind.Wall,
            Name = "Sample Fence",
            Materials = new() { new BuildPieceMaterialDefinition { ItemTemplateId = 900101, Quantity = 2 } }
        }
    };

    private static IEnumerable<object> BuildPiecesNormal() => new object[]
    {
        new BuildPieceDefinition
        {
            // A defensive tower with MaxHealth 400 that attacks every 45 ticks within range 8 for
            // 6 damage, built from two hides.
            Id = 900910,
            Kind = BuildPieceKind.DefensiveTower,
            Name = "Sample Watch Post",
            Description = "A modest lookout that pelts nearby enemies.",
            Materials = new() { new BuildPieceMaterialDefinition { ItemTemplateId = 900111, Quantity = 2 } },
            MaxHealth = 400,
            AttackRange = 8,
            AttackDamage = 6,
            AttackCooldownTicks = 45
        }
    };

    private static IEnumerable<object> BuildPiecesFull() => new object[]
    {
        new BuildPieceDefinition
        {
            // Shares id 900930 with the tower kit item and the full quest's PlaceBuildPiece
            // target. Compared with the normal tower, it has more health (600), range (10) and
            // damage (9) and a shorter cooldown (40 ticks).
            Id = 900930,
            Kind = BuildPieceKind.DefensiveTower,
            Name = "Sample Sentry Tower",
            Description = "A fortified tower raised from the sample tower kit. Full sample: every build-piece key.",
            Materials = new()
            {
                new BuildPieceMaterialDefinition { ItemTemplateId = 900135, Quantity = 2 },
                new BuildPieceMaterialDefinition { ItemTemplateId = 900111, Quantity = 1 }
            },
            VisualStyle = "stone",
            BuildMenuVisible = true,
            BuildMenuOrder = 90,
            WidthCells = 1f,
            DepthCells = 1f,
            MaxHealth = 600,
            BuildTicks = 100,
            MaxPerPlayer = 2,
            AttackRange = 10,
            AttackDamage = 9,
            AttackCooldownTicks = 40
        }
    };

    private static IEnumerable<object> PickupsSimple() => new object[]
    {
        new MaterialPickupDefinition
        {
            // Yields the pebble 900101 and sets only the required keys besides the wave range.
            Id = 901000,
            ItemTemplateId = 900101,
            MinWave = 99,
            MaxWave = 99
        }
    };

    private static IEnumerable<object> PickupsNormal() => new object[]
    {
        new MaterialPickupDefinition
        {
            // Yields two crystals (900112) per pickup, with at most two active at once and a
            // respawn after 600 ticks.
            Id = 901010,
            ItemTemplateId = 900112,
            Quantity = 2,
            MinWave = 99,
            MaxWave = 99,
            MaxActive = 2,
            RespawnTicks = 600
        }
    };

    private static IEnumerable<object> PickupsFull() => new object[]
    {
        new MaterialPickupDefinition
        {
            // Yields one ore (900135). The single cluster anchor at (10, 10) with radius 4 is the
            // only anchor in the samples.
            Id = 901030,
            ItemTemplateId = 900135,
            Quantity = 1,
            MinWave = 99,
            MaxWave = 99,
            MaxActive = 3,
            CollectionRadius = 2,
            SpawnRing = 4,
            RespawnTicks = 900,
            ClusterAnchors = new()
            {
                new MaterialPickupClusterAnchor { X = 10, Z = 10, Radius = 4, Weight = 1 }
            }
        }
    };

    private static IEnumerable<object> AreasSimple() => new object[]
    {
        new NeutralSpawnAreaDefinition
        {
            // Area ids are strings, unlike most other sample ids. The three areas sit at Z 20 with
            // X 20, 28 and 36, and each lists the creature sample of its own level.
            Id = "sample_area_simple",
            ArenaIndex = 0,
            X = 20,
            Z = 20,
            Creatures = new() { new NeutralSpawnCreatureWeight { CreatureId = 900200, Weight = 1 } }
        }
    };

    private static IEnumerable<object> AreasNormal() => new object[]
    {
        new NeutralSpawnAreaDefinition
        {
            // Radius 10, at most two active, MinPlayerDistance 20; the only creature entry is the
            // bandit 900210.
            Id = "sample_area_normal",
            ArenaIndex = 0,
            X = 28,
            Z = 20,
            Radius = 10,
            MaxActive = 2,
            MinPlayerDistance = 20,
            Creatures = new() { new NeutralSpawnCreatureWeight { CreatureId = 900210, Weight = 1 } }
        }
    };

    private static IEnumerable<object> AreasFull() => new object[]
    {
        new NeutralSpawnAreaDefinition
        {
            // The wolf 900230 has weight 1 and the bandit 900210 has weight 0.5, so the wolf
            // carries twice the bandit's weight. The variant weights fall from 1 (base) to 0.2,
            // 0.05 and 0.02 for the two elite tiers and the leader.
            Id = "sample_area_full",
            ArenaIndex = 0,
            X = 36,
            Z = 20,
            Radius = 14,
            MaxActive = 2,
            CheckIntervalTicks = 900,
            MinPlayerDistance = 26,
            Behavior = AIBehaviorType.Creature,
            Creatures = new()
            {
                new NeutralSpawnCreatureWeight { CreatureId = 900230, Weight = 1 },
                new NeutralSpawnCreatureWeight { CreatureId = 900210, Weight = 0.5f }
            },
            Variants = new NeutralSpawnVariantWeights
            {
                BaseWeight = 1,
                EliteIWeight = 0.2f,
                EliteIIWeight = 0.05f,
                LeaderWeight = 0.02f
            }
        }
    };

    private static IEnumerable<object> SpecsSimple() => new object[]
    {
        new CreatureSpecJson
        {
            // Size and Offset are three-float arrays; this part is a cone on the "head" bone.
            Id = "sample_spec_simple",
            Parts = new()
            {
                new PartSpecJson
                {
                    Id = "crest", Primitive = "cone", Bone = "head",
                    Size = new float[] { 0.12f, 0.2f, 0.12f },
                    Offset = new float[] { 0, 0.15f, 0 }
                }
            }
        }
    };

    private static IEnumerable<object> SpecsNormal() => new object[]
    {
        new CreatureSpecJson
        {
            // Seed 7 and MotionStyle "humanoid" join the parts list at this level; the full spec
            // uses Seed 42 and "creature".
            Id = "sample_spec_normal",
            Seed = 7,
            MotionStyle = "humanoid",
            Parts = new()
            {
                new PartSpecJson
                {
                    // The two pauldrons mirror each other: same size and color offset, with X
                    // offsets of -0.06 and 0.06 on the left and right clavicle bones.
                    Id = "l_pauldron", Primitive = "sphere", Bone = "l_clavicle",
                    Size = new float[] { 0.14f, 0.14f, 0.14f },
                    Offset = new float[] { -0.06f, 0.05f, 0 },
                    ColorOffset = -20
                },
                new PartSpecJson
                {
                    Id = "r_pauldron", Primitive = "sphere", Bone = "r_clavicle",
                    Size = new float[] { 0.14f, 0.14f, 0.14f },
                    Offset = new float[] { 0.06f, 0.05f, 0 },
                    ColorOffset = -20
                },
                new PartSpecJson
                {
                    Id = "belt", Primitive = "cube", Bone = "waist",
                    Size = new float[] { 0.3f, 0.08f, 0.2f },
                    ColorOffset = 30
                }
            }
        }
    };

    private static IEnumerable<object> SpecsFull() => new object[]
    {
        new CreatureSpecJson
        {
            // Id "sample_spec_full" is the CreatureSpecId named by the alpha wolf row in
            // CreaturesFull. SpecVersion and RigId appear only here.
            SpecVersion = 1,
            Id = "sample_spec_full",
            Seed = 42,
            MotionStyle = "creature",
            RigId = "wolf",
            Parts = new()
            {
                new PartSpecJson
                {
                    // RotationEuler, BobAmplitude, WiggleDegrees and WigglePhase are set only in
                    // this spec; the back ridge's all-zero rotation is kept because full rows are
                    // not stripped.
                    Id = "mane", Primitive = "capsule", Bone = "neck",
                    Size = new float[] { 0.22f, 0.3f, 0.22f },
                    Offset = new float[] { 0, 0.05f, 0 },
                    RotationEuler = new float[] { 15, 0, 0 },
                    ColorOffset = -40, BobAmplitude = 0.02f,
                    WiggleDegrees = 4, WigglePhase = 0.5f
                },
                new PartSpecJson
                {
                    Id = "back_ridge", Primitive = "cone", Bone = "body",
                    Size = new float[] { 0.1f, 0.18f, 0.1f },
                    Offset = new float[] { 0, 0.2f, 0 },
                    RotationEuler = new float[] { 0, 0, 0 },
                    ColorOffset = -60
                },
                new PartSpecJson
                {
                    Id = "tail_tuft", Primitive = "sphere", Bone = "tail",
                    Size = new float[] { 0.12f, 0.12f, 0.12f },
                    Offset = new float[] { 0, 0, -0.08f },
                    ColorOffset = 50, BobAmplitude = 0.03f,
                    WiggleDegrees = 10, WigglePhase = 1.2f
                }
            }
        }
    };

    private static IEnumerable<object> SettlementAreas(string level) => new object[]
    {
        new SettlementAreaDefinition
        {
            // For level "full" this gives id "sample_settlement_full", zone CivicProtected and
            // grid X 82 to 86. Simple uses 70 to 74 and normal 76 to 80, so the three rectangles
            // share Z 70 to 74 and do not overlap on X.
            Id = "sample_settlement_" + level,
            ArenaIndex = 0,
            Zone = level == LevelSimple
                ? SettlementZone.BuildableClaim
                : (level == LevelNormal ? SettlementZone.RequiredRoute : SettlementZone.CivicProtected),
            MinGridX = level == LevelSimple ? 70 : (level == LevelNormal ? 76 : 82),
            MaxGridX = level == LevelSimple ? 74 : (level == LevelNormal ? 80 : 86),
            MinGridZ = 70,
            MaxGridZ = 74
        }
    };

    private static IEnumerable<object> AgentArchetypes(string level) => new object[]
    {
        new AgentArchetype
        {
            // RolePackId, UtilityTuningId and PromptPackId are built from the same level suffix as
            // the ids in AgentRoles, AgentTunings and AgentPrompts, so each archetype points at
            // the packs of its own level.
            Id = "sample_agent_archetype_" + level,
            DisplayName = "Sample " + level + " guard",
            Description = "A deterministic guard profile; selecting a pack does not grant new actions.",
            RolePackId = "sample_agent_role_" + level,
            UtilityTuningId = "sample_agent_tuning_" + level,
            PromptPackId = "sample_agent_prompt_" + level
        }
    };

    private static IEnumerable<object> AgentRoles(string level) => new object[]
    {
        new AgentRolePack
        {
            // Simple gets one goal and one preferred action; normal and full add "defend_self" and
            // two movement actions. Only the full level gets a memorized strategy, and the others
            // get an empty array.
            Id = "sample_agent_role_" + level,
            DisplayName = "Sample " + level + " defense",
            Description = "Native-agent actions only; ordinary observation and runtime legality still apply.",
            Goals = level == LevelSimple
                ? new() { "survive" }
                : new() { "survive", "defend_self" },
            PreferredActions = level == LevelSimple
                ? new() { "combat.attack_target" }
                : new() { "combat.attack_target", "move.to_entity", "move.stop" },
            UtilityTuningId = "sample_agent_tuning_" + level,
            MemorizedStrategies = level == LevelFull
                ? new[] { new MemorizedStrategy {
                    // Triggers when "self.healthRatio" is at most 0.35, needs the "move.to_point"
                    // capability, runs a single Wait step of up to 1 second, and has a 2-second
                    // cooldown and a 3-second timeout.
                    Id = "sample_low_health_retreat", Survival = true, Priority = 100,
                    RequiredCapabilities = new[] { "move.to_point" },
                    Trigger = new StrategyCondition { Kind = StrategyConditionKind.NumericAtMost, Fact = "self.healthRatio", Value = 0.35 },
                    Steps = new[] { new StrategyStep { Kind = StrategyStepKind.Wait, MaxWaitSeconds = 1 } },
                    CooldownSeconds = 2, TimeoutSeconds = 3 } }
                : Array.Empty<MemorizedStrategy>()
        }
    };

    private static IEnumerable<object> AgentRules(string level) => new object[]
    {
        new AgentRulePack
        {
            // The simple pack has one rule; the normal and full packs repeat it and add a second.
            Id = "sample_agent_rules_" + level,
            DisplayName = "Sample " + level + " guidance",
            Rules = level == LevelSimple
                ? new() { "Use only actions advertised by the current observation." }
                : new()
                {
                    "Use only actions advertised by the current observation.",
                    "Reobserve after a refusal; written guidance never overrides engine legality."
                }
        }
    };

    private static IEnumerable<object> AgentPrompts(string level) => new object[]
    {
        new AgentPromptPack
        {
            // The System text is the same at every level; only Reminder varies, and the normal and
            // full levels share the same reminder sentence.
            Id = "sample_agent_prompt_" + level,
            System = "Defend yourself using the current observation and its allowed actions.",
            Reminder = level == LevelSimple ? "" : "Retreat when wounded; do not invent targets or completed outcomes."
        }
    };

    private static IEnumerable<object> AgentSkills(string level) => new object[]
    {
        new AgentSkillPack
        {
            // Each level names the skill samples of the same level: 900300 for simple, 900310 for
            // normal, and both full skills 900330 and 900331 for full.
            Id = "sample_agent_skills_" + level,
            DisplayName = "Sample " + level + " skill preferences",
            SkillTemplateIds = level == LevelSimple
                ? new() { 900300 }
                : (level == LevelNormal ? new() { 900310 } : new() { 900330, 900331 })
        }
    };

    private static IEnumerable<object> AgentReminders(string level) => new object[]
    {
        new AgentReminderPack
        {
            // The simple pack has one reminder; normal and full share two.
            Id = "sample_agent_reminders_" + level,
            Reminders = level == LevelSimple
                ? new() { "Check current health before engaging." }
                : new() { "Check current health before engaging.", "Reobserve after movement, interruption or refusal." }
        }
    };

    private static IEnumerable<object> AgentTunings(string level) => new object[]
    {
        new AgentUtilityTuning
        {
            // Simple uses 0.35, 1.0 and 1.2 for the retreat ratio, attack weight and heal weight;
            // normal and full use 0.45, 0.8 and 1.5. The full tuning differs from normal only in
            // PlanTtlSeconds (10 instead of 20) and the strategy timings (3 and 12 instead of 2
            // and 30).
            Id = "sample_agent_tuning_" + level,
            LowHpRetreatRatio = level == LevelSimple ? 0.35 : 0.45,
            AttackWeight = level == LevelSimple ? 1.0 : 0.8,
            HealWeight = level == LevelSimple ? 1.2 : 1.5,
            PlanTtlSeconds = level == LevelFull ? 10 : 20,
            StrategyExecution = new StrategyTuning
            {
                MinimumReviewSeconds = level == LevelFull ? 3 : 2,
                MaximumSurgeSeconds = level == LevelFull ? 12 : 30
            }
        }
    };
}
