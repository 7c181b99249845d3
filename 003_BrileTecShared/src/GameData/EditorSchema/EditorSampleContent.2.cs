/*
 * Builds and serializes a JSON document of example rows for each game-data table the editor
 * authors, with three example levels per table. Build calls AddRows once per table and level.
 * AddRows turns each typed row into a JsonObject with camelCase names and enum names as strings.
 * For the simple and normal levels it also deletes every key whose value matches a
 * default-constructed instance of the same type. Serialize then writes the whole document
 * indented, with '\n' line breaks and a trailing newline. The sample rows use ids from 900000 up
 * that point at each other across tables, so changing one id usually means updating every row that
 * refers to it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using BrileTec.Shared.AI;
using BrileTec.Shared.Building;
using BrileTec.Shared.Creatures;
using BrileTec.Shared.Items;
using BrileTec.Shared.NPCs;
using BrileTec.Shared.Population;
using BrileTec.Shared.Procedural;
using BrileTec.Shared.Quests;
using BrileTec.Shared.Shops;
using BrileTec.Shared.Skills;
using BrileTec.Shared.Professions.Tradeskills;
using BrileTec.Shared.World;
using CombatCore.Animation;
using CombatCore.Attacks;
using CombatCore.Damage;
using CombatCore.Skills;

namespace BrileTec.Shared.GameData.EditorSchema;

/// <summary>A readable example of one table, one row per level (Simple/Normal/Full).</summary>
public static class EditorSampleContent
{
    /// <summary>
    /// Stamped into every document by Build as its SamplesFormatVersion, so a reader can tell which
    /// layout of the samples file it is looking at.
    /// </summary>
    public const int SamplesFormatVersion = 1;
    public const string SamplesFileName = "editor-samples.json";
    /// <summary>
    /// The three level keys are the inner dictionary keys of each table, and AddRows stores one
    /// list of rows under each. They are compared ordinally, so the case matters.
    /// </summary>
    public const string LevelSimple = "simple";
    public const string LevelNormal = "normal";
    public const string LevelFull = "full";

    /// <summary>
    /// Two option sets are kept apart on purpose: s_rowOptions shapes each row into a JsonObject,
    /// and s_documentOptions only formats the finished document.
    /// </summary>
    private static readonly JsonSerializerOptions s_rowOptions = CreateRowOptions();
    private static readonly JsonSerializerOptions s_documentOptions = CreateDocumentOptions();

    /// <summary>
    /// Rows are written with camelCase property names, and null properties are left out entirely.
    /// Because of that, an unset nullable member never shows up in a row, at any level.
    /// </summary>
    private static JsonSerializerOptions CreateRowOptions()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
        // System.Text.Json checks converters in the order they were added and uses the first one
        // that can handle a type. Adding WeaponTypeJsonConverter before the generic string-enum
        // converter therefore makes WeaponType values go through it rather than through
        // JsonStringEnumConverter.
        options.Converters.Add(new WeaponTypeJsonConverter());
        // Enums are written as their names, not as numbers, so the default-stripping in AddRows
        // compares enum names such as "OneHandSword" rather than integer values.
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    /// <summary>
    /// The document options have no enum converter because rows reach this stage already turned
    /// into JsonObject nodes. The fixed "\n" NewLine makes the output identical on every platform,
    /// whatever Environment.NewLine is.
    /// </summary>
    private static JsonSerializerOptions CreateDocumentOptions()
        => new()
        {
            WriteIndented = true,
            NewLine = "\n",
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

    /// <summary>Build the full samples document: every authorable list, one example per level,
    /// with the Simple and Normal examples carrying only the keys that differ from the defaults.</summary>
    public static EditorSamplesDocument Build()
    {
        // Tables and levels are filled in the order of the calls below. Each table gets its
        // simple, normal and full lists. Only the full level keeps keys equal to their defaults,
        // so it shows an author every key the type writes.
        var doc = new EditorSamplesDocument { SamplesFormatVersion = SamplesFormatVersion };
        AddRows(doc, "items", LevelSimple, ItemsSimple(), strip: true);
        AddRows(doc, "items", LevelNormal, ItemsNormal(), strip: true);
        // With strip false, values such as Stackable = false or WeaponType.None in the full items
        // survive even when they match the defaults.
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
        return doc;
    }

    /// <summary>Canonical serialized form of the document (multi-line, '\n'), as
    /// written to the samples file.</summary>
    public static string Serialize(EditorSamplesDocument document)
        => JsonSerializer.Serialize(document, s_documentOptions) + "\n";

    /// <summary>
    /// Turns a sequence of typed rows into JSON objects and files them under table and level in the
    /// document. The level dictionary for a table is created on first use. Calling it again for the
    /// same table and level replaces the earlier list rather than appending to it.
    /// </summary>
    private static void AddRows(EditorSamplesDocument doc, string table, string level,
        IEnumerable<object> rows, bool strip)
    {
        // The first level added for a table creates that table's level dictionary, and later
        // levels for the same table reuse it.
        if (!doc.Tables.TryGetValue(table, out var levels))
        {
            levels = new Dictionary<string, List<object>>(StringComparer.Ordinal);
            doc.Tables[table] = levels;
        }
        // The list holds JsonObject nodes rather than the original rows, so the document
        // serializer writes exactly the shape built here.
        var list = new List<object>();
        foreach (var row in rows)
        {
            // Passing row.GetType() instead of object makes the serializer write the row's real
            // members. AsObject throws if a row serializes to something other than a JSON object,
            // such as an array or a scalar.
            var full = JsonSerializer.SerializeToNode(row, row.GetType(), s_rowOptions)!.AsObject();
            // Stripping builds a fresh default instance for every row. Activator.CreateInstance
            // needs a public parameterless constructor, and it throws for a row type without one.
            // The defaults are serialized with the same options, so both sides use the same naming
            // and the same enum strings.
            if (strip)
            {
                // drop every key whose value equals the one of a default-constructed row
                var defaults = JsonSerializer.SerializeToNode(
                    Activator.CreateInstance(row.GetType()), row.GetType(), s_rowOptions)!.AsObject();
                // The keys are copied into a new list before removal, because removing from a
                // JsonObject while looping over it directly would throw. A key that is missing
                // from the defaults, because its default was null and so was omitted, is always
                // kept. Example: if a type's default MaxStack were 1, the sample blade's MaxStack
                // = 1 would be dropped from the normal level even though its initializer sets it.
                foreach (var key in new List<string>(full.Select(pair => pair.Key)))
                    if (defaults.TryGetPropertyValue(key, out var defaultValue) &&
                        JsonNode.DeepEquals(full[key], defaultValue))
                        full.Remove(key);
            }
            // The row is added after any stripping, so a simple or normal row can end up with only
            // the keys its initializer set to non-default values.
            list.Add(full);
        }
        // Assigning by index overwrites any list already stored for this level.
        levels[level] = list;
    }

    // ===== items.json examples ==============================================================

    private static IEnumerable<object> ItemsSimple() => new object[]
    {
        new ItemTemplateDatabase.ItemTemplateJson
        {
            // Sample rows use ids from the 900000 block.
            TemplateId = 900100, Name = "Sample Tonic", Description = "A restorative draught. Simple sample: only the keys a consumable needs.",
            Rarity = "Common", Stackable = true, MaxStack = 10, Category = "Consumable",
            Stats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["Heal"] = 25 },
            BaseValue = 10
        },
        new ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900101, Name = "Sample Pebble", Description = "A smooth pebble. Gathered from the sample pickup; builds the sample fence.",
            Rarity = "Common", Stackable = true, MaxStack = 50, Category = "Material", BaseValue = 2
        }
    };

    /// <summary>
    /// Normal items show a typical piece of equipment with visuals, plus two materials. The blade
    /// 900110 is referred to by the starting items, a quest reward, two shops, the forging recipe's
    /// output and the artisan's costume.
    /// </summary>
    private static IEnumerable<object> ItemsNormal() => new object[]
    {
        new ItemTemplateDatabase.ItemTemplateJson
        {
            // The dictionary's case-insensitive comparer only affects lookups in memory. The JSON
            // keeps "Attack" as written, because PropertyNamingPolicy does not rename dictionary
            // keys.
            TemplateId = 900110, Name = "Sample Blade", Description = "A dependable sword. Normal sample: a typical equipment entry with visuals.",
            Rarity = "Uncommon", MaxStack = 1, MaxDurability = 100, Category = "Equipment",
            Stats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["Attack"] = 12 },
            EquipSlots = EquipmentSlotMask.Weapon, WeaponType = WeaponType.OneHandSword, BaseValue = 120,
            Visual = new ItemTemplateDatabase.ItemVisualSpecJson
            {
                WeaponTint = "#8B9DC3", BladeTint = "#D8DEE9", ShapeKind = WeaponShapeKind.Straight
            }
        },
        new ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900111, Name = "Sample Hide", Description = "Tough hide dropped by sample bandits; forged into the sample blade.",
            Rarity = "Common", Stackable = true, MaxStack = 50, Category = "Material", BaseValue = 6
        },
        new ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900112, Name = "Sample Crystal", Description = "A softly glowing crystal from the sample crystal outcrop.",
            Rarity = "Uncommon", Stackable = true, MaxStack = 20, Category = "Material", BaseValue = 14
        }
    };

    /// <summary>
    /// The full items feed the rest of the samples. The aegis set 900130–900133 dresses the artisan
    /// NPC, ore 900135 is dropped, gathered, refined and built with, and the manual 900136 teaches
    /// skill 900331.
    /// </summary>
    private static IEnumerable<object> ItemsFull() => new object[]
    {
        new ItemTemplateDatabase.ItemTemplateJson
        {
            // Being unstripped, the full level writes neutral values too, such as the scale
            // factors of 1 and WeaponType.None. A reader can then see every key a visual spec
            // takes, even for armor.
            TemplateId = 900130, Name = "Sample Aegis Plate", Description = "Ceremonial plate armor. Full sample: every item key and every visual key exercised.",
            Rarity = "Rare", Stackable = false, MaxStack = 1, MaxDurability = 180, Category = "Equipment",
            Stats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["Defense"] = 18, ["MaxHealth"] = 40, ["MagicResistance"] = 8 },
            EquipSlots = EquipmentSlotMask.Armor, WeaponType = WeaponType.None, BaseValue = 420,
            Visual = new ItemTemplateDatabase.ItemVisualSpecJson
            {
                WeaponTint = "#7A8699", BladeTint = "#AEB8C8", BladeLengthScale = 1f, BladeWidthScale = 1f,
                ShapeKind = WeaponShapeKind.Straight, GuardStyle = GuardStyle.Straight,
                PommelStyle = PommelStyle.Round, GripLengthScale = 1f, GuardTint = "#5C6678",
                IconAsset = "", ArmorStyle = ArmorStyle.Plate, TrimTint = "#C9A227",
                IconGlyph = "shield", PrimaryTint = "#7A8699", SecondaryTint = "#AEB8C8"
            }
        },
        new ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900131, Name = "Sample Helm", Description = "Scaled helm matching the sample aegis.",
            Rarity = "Rare", MaxStack = 1, MaxDurability = 140, Category = "Equipment",
            Stats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["Defense"] = 8 },
            EquipSlots = EquipmentSlotMask.Helmet, BaseValue = 210,
            Visual = new ItemTemplateDatabase.ItemVisualSpecJson
                { ArmorStyle = ArmorStyle.Scale, PrimaryTint = "#6E7B8F", IconGlyph = "helm" }
        },
        new ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900132, Name = "Sample Boots", Description = "Leather boots matching the sample aegis.",
            Rarity = "Uncommon", MaxStack = 1, MaxDurability = 120, Category = "Equipment",
            Stats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["MoveSpeed"] = 1 },
            EquipSlots = EquipmentSlotMask.Boots, BaseValue = 150,
            Visual = new ItemTemplateDatabase.ItemVisualSpecJson
                { ArmorStyle = ArmorStyle.Leather, PrimaryTint = "#6B4F3A", IconGlyph = "boots" }
        },
        new ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900133, Name = "Sample Ward Charm", Description = "Offhand charm humming with protective magic.",
            Rarity = "Rare", MaxStack = 1, MaxDurability = 90, Category = "Equipment",
            Stats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase) { ["MagicResistance"] = 12 },
            EquipSlots = EquipmentSlotMask.Offhand, BaseValue = 240, PassiveSkillId = 900331,
            Visual = new ItemTemplateDatabase.ItemVisualSpecJson
                { ArmorStyle = ArmorStyle.Totem, PrimaryTint = "#7FB4D9", IconGlyph = "charm" }
        },
        new ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900135, Name = "Sample Ore", Description = "Dense ore from the sample vein; refines the sample aegis and builds the sample sentry tower.",
            Rarity = "Uncommon", Stackable = true, MaxStack = 30, Category = "Material", BaseValue = 18
        },
        new ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900136, Name = "Sample Arcane Echo Manual", Description = "Unlocks the sample passive and grants Mastery from permanent Magic Power.",
            Rarity = "Rare", Stackable = true, MaxStack = 20, Category = "Consumable", BaseValue = 300,
            SkillBook = new SkillBookSpec
            {
                SkillId = 900331, BaseMastery = 10,
                RequirementStat = SkillLearningStat.MagicPower,
                Tier1Threshold = 14, Tier2Threshold = 28, Tier3Threshold = 43
            },
            Visual = new ItemTemplateDatabase.ItemVisualSpecJson { IconGlyph = "book", PrimaryTint = "#55D7FF", SecondaryTint = "#223C66" }
        },
        new ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = 900930, Name = "Sample Tower Kit", Description = "Fabricated kit for the sample sentry tower. Field placement consumes the raw materials.",
            Rarity = "Rare", MaxStack = 1, MaxDurability = 200, Category = "Build Kit", BaseValue = 260
        }
    };

    // ===== classes.json examples ============================================================

    private static IEnumerable<object> ClassesSimple() => new object[]
    {
        new ClassDefinition { Id = "sample_class_simple", DisplayName = "Sample Wanderer" }
    };

    /// <summary>
    /// Starts the new class with the tonic 900100 and blade 900110 and with the rush skill 900310.
    /// Every id here must exist in the item and skill samples.
    /// </summary>
    private static IEnumerable<object> ClassesNormal() => new object[]
    {
        new ClassDefinition
        {
            // Base stats, growth stats and regen use string keys that stay PascalCase in the
            // output, for the same dictionary-key reason as the item stats.
            Id = "sample_class_normal", DisplayName = "Sample Duelist",
            BaseStats = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
                { ["MaxHealth"] = 120, ["Attack"] = 12 },
            GrowthStats = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
                { ["MaxHealth"] = 12 },
            ResourceRegen = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
                { ["EnergyRegen"] = 1.5f },
            StartingMoney = 100,
            StartingItems = [900100, 900110],
            StartingSkills = [900310]
        }
    };

    /// <summary>
    /// Links the full class to three other sample tables: its items, its equipped slots and its
    /// skills 900300 and 900330.
    /// </summary>
    private static IEnumerable<object> ClassesFull() => new object[]
    {
        new ClassDefinition
        {
            // StartingEquipment maps slot names to item ids: Weapon takes the blade 900110 and
            // Armor the aegis 900130. The aegis is also listed in StartingItems.
            Id = "sample_class_full", DisplayName = "Sample Arcanist",
            BaseStats = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
                { ["MaxHealth"] = 95, ["MaxMana"] = 140, ["MagicPower"] = 16, ["Defense"] = 4 },
            GrowthStats = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
                { ["MaxHealth"] = 8, ["MagicPower"] = 3 },
            ResourceRegen = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
                { ["ManaRegen"] = 2.5f, ["EnergyRegen"] = 1f },
            StartingMoney = 250,
            StartingItems = [900100, 900130],
            StartingEquipment = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
                { ["Weapon"] = 900110, ["Armor"] = 900130 },
            StartingSkills = [900300, 900330]
        }
    };

    // ===== skills.json examples =============================================================

    private static IEnumerable<object> SkillsSimple() => new object[]
    {
        new SkillDefinition
        {
            // The simple skill keeps only cooldown, range, radius and damage next to its effect
            // and target mode. After stripping, any of those equal to the defaults would vanish
            // from the output.
            Id = 900300, Name = "Sample Jolt", Description = "A small burst of force. Simple sample: only the combat basics.",
            EffectType = SkillEffectType.Explosion, TargetMode = SkillTargetMode.Point,
            CooldownSeconds = 4, Range = 6, Radius = 2, Damage = 10
        }
    };

    /// <summary>
    /// A self-targeted speed buff with an energy cost. It is the skill the normal class starts
    /// with.
    /// </summary>
    private static IEnumerable<object> SkillsNormal() => new object[]
    {
        new SkillDefinition
        {
            // DurationSeconds 4 and SpeedMultiplier 1.5 give the buff's length and strength. The
            // cooldown of 10 is longer than the buff itself.
            Id = 900310, Name = "Sample Rush", Description = "A short burst of speed — a typical self-buff.",
            EffectType = SkillEffectType.Speed, TargetMode = SkillTargetMode.Self,
            CooldownSeconds = 10, EnergyCost = 20, DurationSeconds = 4, SpeedMultiplier = 1.5f
        }
    };

    /// <summary>
    /// The two full skills are an active one with a nested StormLink spec and presentation effect
    /// ids, and the passive 900331. The ward charm's PassiveSkillId and the manual's SkillBook both
    /// point at 900331.
    /// </summary>
    private static IEnumerable<object> SkillsFull() => new object[]
    {
        new SkillDefinition
        {
            // The presentation effect ids are plain strings and pass through unchanged. Several
            // slots share the same id here.
            Id = 900330, Name = "Sample Storm Link", Description = "Marks two hostiles, then pulses through a server-ordered relay path.",
            Discipline = SkillDiscipline.Assassin, Kind = SkillKind.Active,
            WeaponRequirement = SkillWeaponRequirement.Ranged, EffectType = SkillEffectType.StormLink, TargetMode = SkillTargetMode.Direction,
            CastTimeSeconds = 0.35f, CooldownSeconds = 8, EnergyCost = 15,
            Range = 24, Radius = 1, Damage = 12, DamageType = DamageType.Magic,
            DurationSeconds = 4, EffectMagnitude = 8, MaxLevel = 4, LevelProfile = SkillLevelProfile.OffensiveT1T4,
            AnimationPreset = CombatAnimationPreset.RangedArchetypeCast,
            VisualTheme = SkillVisualTheme.Lightning,
            StormLink = new StormLinkSpec
            {
                RecastWindowSeconds = 5, MaxRelays = 4, PulseIntervalSeconds = 1f,
                StunSeconds = 0.1f, BreakDistance = 30f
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
            Id = 900331, Name = "Sample Arcane Echo", Description = "Every third damaging Mage cast schedules one status-free echo.",
            Discipline = SkillDiscipline.Mage, Kind = SkillKind.Passive,
            PassiveEffect = PassiveEffectType.ArcaneEcho, EffectType = SkillEffectType.None,
            TargetMode = SkillTargetMode.Self, Radius = 2.5f, Damage = 16, DamageType = DamageType.Fire,
            DurationSeconds = 6, MaxLevel = 4, LevelProfile = SkillLevelProfile.OffensiveT1T4,
            VisualTheme = SkillVisualTheme.Arcane
        }
    };

    // ===== creatures.json examples ==========================================================

    private static IEnumerable<object> CreaturesSimple() => new object[]
    {
        new CreatureDefinition
        {
            // The same MinWave 99, MaxWave 99 and SpawnWeight 0 values appear on every sample
            // creature. The pickups use the same wave pair, so keep them the same when adding
            // rows.
            Id = 900200, Name = "Sample Slime", Level = 1, MaxHealth = 30, AttackDamage = 4,
            MinWave = 99, MaxWave = 99, SpawnWeight = 0
        }
    };

    /// <summary>
    /// The bandit drops hide 900111, one to two per loot entry. The normal quest asks for three
    /// bandit kills, and both spawn areas list it.
    /// </summary>
    private static IEnumerable<object> CreaturesNormal() => new object[]
    {
        new CreatureDefinition
        {
            // Its single loot entry has Weight 1 and points at the hide item, which the forging
            // recipe, the watch post and the shops also use.
            Id = 900210, Name = "Sample Bandit", Level = 3, MaxHealth = 85, AttackDamage = 10,
            AttackRange = 1.8f, MoveSpeed = 3.4f, WeaponType = WeaponType.OneHandSword,
            LootTable = [new LootTableEntry { ItemTemplateId = 900111, MinQuantity = 1, MaxQuantity = 2, Weight = 1f }],
            XpReward = 18,
            MinWave = 99, MaxWave = 99, SpawnWeight = 0
        }
    };

    /// <summary>
    /// The alpha wolf brings together loot, AI tuning, creature class and the appearance spec. It
    /// is the kill target of the full quest.
    /// </summary>
    private static IEnumerable<object> CreaturesFull() => new object[]
    {
        new CreatureDefinition
        {
            // CreatureSpecId "sample_spec_full" must match the id in SpecsFull, and that spec's
            // RigId "wolf" goes with Class = Wolf. The loot lists hide at weight 1 and ore at
            // weight 0.35.
            Id = 900230, Name = "Sample Alpha Wolf", Level = 6, MaxHealth = 220, AttackDamage = 16,
            AttackRange = 1.6f, MoveSpeed = 4.2f, DamageType = DamageType.Physical,
            LootTable =
            [
                new LootTableEntry { ItemTemplateId = 900111, MinQuantity = 1, MaxQuantity = 3, Weight = 1f },
                new LootTableEntry { ItemTemplateId = 900135, MinQuantity = 1, MaxQuantity = 1, Weight = 0.35f }
            ],
            XpReward = 60,
            MinWave = 99, MaxWave = 99, SpawnWeight = 0,
            WeaponType = WeaponType.Unarmed,
            Ai = new CreatureAiDefinition
            {
                Goal = AIGoal.Kill, VisionRange = 11, VisionAngleDegrees = 140, AlertRange = 15,
                SearchDurationSeconds = 4, FleeHealthRatio = 0.10f, LeashRange = 24,
                CourageOverride = 1.3f, PackLoyaltyOverride = 0.8f, MoveWhileAttackingOverride = true,
                NeverFleeOverride = false, SpecialAbility = "GroundSlam", AbilityCooldownTicks = 400
            },
            Class = CreatureClass.Wolf,
            CreatureSpecId = "sample_spec_full",
            CollisionRadiusFactor = 0.8f,
            HitHeightMeters = 1.2f
        }
    };

    // ===== quests.json examples =============================================================

    private static IEnumerable<object> QuestsSimple() => new object[]
    {
        new QuestDefinition
        {
            // For a ReachLevel objective the level goes into TargetId, so 2 here means reaching
            // level 2, not an entity id.
            Id = 900400, Title = "Sample Errand", Description = "Reach level 2. Simple sample: one objective, one reward.",
            Objectives = [new QuestObjectiveDefinition { Type = QuestObjectiveType.ReachLevel, TargetId = 2 }],
            Rewards = new QuestRewardDefinition { Experience = 50 }
        }
    };

    /// <summary>
    /// The quests form a chain through RequiredQuestIds: 900400, then 900410, then 900430.
    /// Renumbering one quest means updating the next one's list.
    /// </summary>
    private static IEnumerable<object> QuestsNormal() => new object[]
    {
        new QuestDefinition
        {
            // Kills creature 900210, the bandit, three times. The reward items also hand out the
            // sample blade.
            Id = 900410, Title = "Sample Bounty", Description = "Cull three sample bandits near the sample camp.",
            RequiredQuestIds = [900400],
            Objectives = [new QuestObjectiveDefinition { Type = QuestObjectiveType.KillCreature, TargetId = 900210, Count = 3 }],
            Rewards = new QuestRewardDefinition
            {
                Experience = 200, Money = 75,
                Items = [new QuestRewardItem { ItemTemplateId = 900110, Quantity = 1 }]
            },
            Category = QuestCategory.Combat
        }
    };

    /// <summary>
    /// One objective of each listed type, each TargetId pointing at another sample. The targets are
    /// the wolf 900230, hide 900111, merchant NPC 900510, forging recipe 900810 and build piece
    /// 900930.
    /// </summary>
    private static IEnumerable<object> QuestsFull() => new object[]
    {
        new QuestDefinition
        {
            // The CompleteWave objective uses TargetId 0 and Count 1. The rewards give the aegis
            // and three ores, both defined in the full items.
            Id = 900430, Title = "Sample Grand Tour", Description = "One objective of every kind: hunt the alpha, gather hides, meet the merchant, forge a blade, clear a wave, answer a decision, and raise the sample sentry tower.",
            RequiredLevel = 2, IsAuto = false, IsRepeatable = false, AutoStartWaveOnAccept = false,
            RequiredQuestIds = [900410],
            Objectives =
            [
                new QuestObjectiveDefinition { Type = QuestObjectiveType.KillCreature, TargetId = 900230, Count = 1 },
                new QuestObjectiveDefinition { Type = QuestObjectiveType.CollectItem, TargetId = 900111, Count = 2 },
                new QuestObjectiveDefinition { Type = QuestObjectiveType.InteractNpc, TargetId = 900510, Count = 1 },
                new QuestObjectiveDefinition { Type = QuestObjectiveType.CraftRecipe, TargetId = 900810, Count = 1 },
                new QuestObjectiveDefinition { Type = QuestObjectiveType.CompleteWave, TargetId = 0, Count = 1 },
                new QuestObjectiveDefinition { Type = QuestObjectiveType.DecisionPoint, TargetId = 900620, Count = 1 },
                new QuestObjectiveDefinition { Type = QuestObjectiveType.PlaceBuildPiece, TargetId = 900930, Count = 1 }
            ],
            Rewards = new QuestRewardDefinition
            {
                Experience = 500, Money = 250,
                Items =
                [
                    new QuestRewardItem { ItemTemplateId = 900130, Quantity = 1 },
                    new QuestRewardItem { ItemTemplateId = 900135, Quantity = 3 }
                ]
            },
            Category = QuestCategory.Prestige
        }
    };

    // ===== npcs.json examples ===============================================================

    private static IEnumerable<object> NpcsSimple() => new object[]
    {
        new NpcDefinition { Id = 900500, Name = "Sample Greeter", X = 4, Z = 4, ArenaIndex = 0 }
    };

    /// <summary>
    /// The merchant sells from shop 900610 and offers the first two quests. It is also the NPC the
    /// full quest's InteractNpc objective targets.
    /// </summary>
    private static IEnumerable<object> NpcsNormal() => new object[]
    {
        new NpcDefinition
        {
            // Stands two units along X from the greeter, on the same arena index 0.
            Id = 900510, Name = "Sample Merchant", X = 6, Z = 4, ArenaIndex = 0,
            ShopId = 900610, QuestIds = [900400, 900410]
        }
    };

    /// <summary>
    /// The artisan links a shop, a crafting station and the full quest. Its costume fills every
    /// listed slot with the full items and the blade.
    /// </summary>
    private static IEnumerable<object> NpcsFull() => new object[]
    {
        new NpcDefinition
        {
            // The costume ids must be items whose EquipSlots fit each slot. For example, 900131 is
            // a Helmet item and 900133 an Offhand item.
            Id = 900530, Name = "Sample Artisan", X = 8, Z = 4, ArenaIndex = 0,
            ShopId = 900630, CraftingStationId = 900730, QuestIds = [900430],
            Costume = new NpcCostumeDefinition { Weapon = 900110, Armor = 900130, Helmet = 900131, Boots = 900132, Offhand = 900133 }
        }
    };

    // ===== shops.json examples ==============================================================

    private static IEnumerable<object> ShopsSimple() => new object[]
    {
        new ShopDefinition
        {
            // Sells only the tonic, with a stock of 5 and no price multipliers. Whatever the
            // defaults for those are, they apply.
            Id = 900600, Name = "Sample Stall",
            Items = [new ShopItemDefinition { ItemTemplateId = 900100, Stock = 5 }]
        }
    };

    /// <summary>
    /// The outfitter shows the buy and sell multipliers. With 1.1 and 0.5, the blade's BaseValue of
    /// 120 would scale to 132 and 60 if the multipliers apply directly to BaseValue.
    /// </summary>
    private static IEnumerable<object> ShopsNormal() => new object[]
    {
        new ShopDefinition
        {
            Id = 900610, Name = "Sample Outfitter", BuyPriceMultiplier = 1.1f, SellPriceMultiplier = 0.5f,
            Items =
            [
                new ShopItemDefinition { ItemTemplateId = 900100, Stock = 10 },
                new ShopItemDefinition { ItemTemplateId = 900110, Stock = 1 },
                new ShopItemDefinition { ItemTemplateId = 900111, Stock = 20 }
            ]
        }
    };

    /// <summary>
    /// Stocks the whole aegis set, the ore and the manual.
    /// </summary>
    private static IEnumerable<object> ShopsFull() => new object[]
    {
        new ShopDefinition
        {
            // The per-item Stock values differ, from 1 for each armor piece to 12 for ore and -1
            // for the manual.
            Id = 900630, Name = "Sample Emporium", BuyPriceMultiplier = 1.25f, SellPriceMultiplier = 0.6f,
            Items =
            [
                new ShopItemDefinition { ItemTemplateId = 900130, Stock = 1 },
                new ShopItemDefinition { ItemTemplateId = 900131, Stock = 1 },
                new ShopItemDefinition { ItemTemplateId = 900132, Stock = 1 },
                new ShopItemDefinition { ItemTemplateId = 900133, Stock = 1 },
                new ShopItemDefinition { ItemTemplateId = 900135, Stock = 12 },
                new ShopItemDefinition { ItemTemplateId = 900136, Stock = -1 }
            ]
        }
    };

    // ===== craftingStations.json examples ===================================================

    private static IEnumerable<object> StationsSimple() => new object[]
    {
        new CraftingStationDefinition { Id = 900700, Name = "Sample Bench", RecipeIds = [900800] }
    };

    /// <summary>
    /// Each station lists exactly one recipe, and that recipe's StationId points back to it. The
    /// two must be changed together.
    /// </summary>
    private static IEnumerable<object> StationsNormal() => new object[]
    {
        new CraftingStationDefinition { Id = 900710, Name = "Sample Forge", RecipeIds = [900810] }
    };

    /// <summary>
    /// The arcane forge 900730 is the station the artisan NPC uses, and it holds the refinement
    /// recipe 900830.
    /// </summary>
    private static IEnumerable<object> StationsFull() => new object[]
    {
        new CraftingStationDefinition { Id = 900730, Name = "Sample Arcane Forge", RecipeIds = [900830] }
    };

    // ===== craftingRecipes.json examples ====================================================

    private static IEnumerable<object> RecipesSimple() => new object[]
    {
        new CraftingRecipeDefinition
        {
            // Brews one tonic 900100 from two pebbles 900101 at the sample bench 900700.
            Id = 900800, StationId = 900700, Name = "Sample Tonic Brew", OutputItemTemplateId = 900100,
            Ingredients = [new CraftingIngredientDefinition { ItemTemplateId = 900101, Quantity = 2 }]
        }
    };

    private static IEnumerable<object> RecipesNormal() => new object[]
    {
        new CraftingRecipeDefinition
        {
            // Forges the blade 900110 from two hides and one pebble at forge 900710. It needs
            // Smithing level 1 and grants 12 craft experience.
            Id = 900810, StationId = 900710, Name = "Sample Blade Forging",
            Description = "Hammer sample hides and pebble grit into a dependable blade.",
            Profession = ProfessionType.Smithing, RequiredProfessionLevel = 1, CraftExperienceReward = 12,
            OutputItemTemplateId = 900110,
            Ingredients =
            [
                new CraftingIngredientDefinition { ItemTemplateId = 900111, Quantity = 2 },
                new CraftingIngredientDefinition { ItemTemplateId = 900101, Quantity = 1 }
            ]
        }
    };

    /// <summary>
    /// The full recipe sets IsRefine and an explicit OutputQuantity, so every recipe key shows up.
    /// </summary>
    private static IEnumerable<object> RecipesFull() => new object[]
    {
        new CraftingRecipeDefinition
        {
            // Three ores and two hides make one aegis 900130. It needs Enchanting level 3 and
            // grants 40 craft experience.
            Id = 900830, StationId = 900730, Name = "Sample Aegis Refinement",
            Description = "Refine sample ore and hide into ceremonial plate. Full sample: every recipe key.",
            IsRefine = true, Profession = ProfessionType.Enchanting,
            RequiredProfessionLevel = 3, CraftExperienceReward = 40,
            OutputItemTemplateId = 900130, OutputQuantity = 1,
            Ingredients =
            [
                new CraftingIngredientDefinition { ItemTemplateId = 900135, Quantity = 3 },
                new CraftingIngredientDefinition { ItemTemplateId = 900111, Quantity = 2 }
            ]
        }
    };

    // ===== buildPieces.json examples ========================================================

    private static IEnumerable<object> BuildPiecesSimple() => new object[]
    {
        new BuildPieceDefinition
        {
            // A wall that costs two pebbles 900101, the same material the tonic recipe uses.
            Id = 900900, Kind = BuildPieceKind.Wall, Name = "Sample Fence",
            Materials = [new BuildPieceMaterialDefinition { ItemTemplateId = 900101, Quantity = 2 }]
        }
    };

    /// <summary>
    /// A defensive tower with health, materials and attack stats, leaving layout and build-menu
    /// keys to their defaults.
    /// </summary>
    private static IEnumerable<object> BuildPiecesNormal() => new object[]
    {
        new BuildPieceDefinition
        {
            // Attack stats are range 8, damage 6 and a cooldown of 45 ticks. The piece costs two
            // hides.
            Id = 900910, Kind = BuildPieceKind.DefensiveTower, Name = "Sample Watch Post",
            Description = "A modest lookout that pelts nearby enemies.",
            MaxHealth = 400, Materials = [new BuildPieceMaterialDefinition { ItemTemplateId = 900111, Quantity = 2 }],
            AttackRange = 8, AttackDamage = 6, AttackCooldownTicks = 45
        }
    };

    /// <summary>
    /// The sentry tower's id 900930 is the same number as the tower kit item and the full quest's
    /// PlaceBuildPiece target.
    /// </summary>
    private static IEnumerable<object> BuildPiecesFull() => new object[]
    {
        new BuildPieceDefinition
        {
            // Takes a 1×1 footprint, builds in 100 ticks and costs two ores plus one hide.
            // MaxPerPlayer is 2, with build-menu order 90.
            Id = 900930, Kind = BuildPieceKind.DefensiveTower, Name = "Sample Sentry Tower",
            Description = "A fortified tower raised from the sample tower kit. Full sample: every build-piece key.",
            VisualStyle = "stone", BuildMenuVisible = true, BuildMenuOrder = 90,
            WidthCells = 1, DepthCells = 1, MaxHealth = 600,
            Materials =
            [
                new BuildPieceMaterialDefinition { ItemTemplateId = 900135, Quantity = 2 },
                new BuildPieceMaterialDefinition { ItemTemplateId = 900111, Quantity = 1 }
            ],
            BuildTicks = 100, AttackRange = 10, AttackDamage = 9, AttackCooldownTicks = 40, MaxPerPlayer = 2
        }
    };

    // ===== materialPickups.json examples ====================================================

    private static IEnumerable<object> PickupsSimple() => new object[]
    {
        new MaterialPickupDefinition { Id = 901000, ItemTemplateId = 900101, MinWave = 99, MaxWave = 99 }
    };

    /// <summary>
    /// The crystal pickup gives two crystals 900112 each time, with up to two active at once and a
    /// 600-tick respawn.
    /// </summary>
    private static IEnumerable<object> PickupsNormal() => new object[]
    {
        new MaterialPickupDefinition
        {
            Id = 901010, ItemTemplateId = 900112, Quantity = 2, MinWave = 99, MaxWave = 99,
            MaxActive = 2, RespawnTicks = 600
        }
    };

    /// <summary>
    /// The ore pickup adds a collection radius, a spawn ring and one weighted cluster anchor.
    /// </summary>
    private static IEnumerable<object> PickupsFull() => new object[]
    {
        new MaterialPickupDefinition
        {
            // The single anchor sits at X 10, Z 10 with radius 4 and weight 1.
            Id = 901030, ItemTemplateId = 900135, Quantity = 1, MinWave = 99, MaxWave = 99,
            MaxActive = 3, CollectionRadius = 2, SpawnRing = 4, RespawnTicks = 900,
            ClusterAnchors = [new MaterialPickupClusterAnchor { X = 10, Z = 10, Radius = 4, Weight = 1f }]
        }
    };

    // ===== neutralSpawnAreas.json examples ==================================================

    private static IEnumerable<object> AreasSimple() => new object[]
    {
        new NeutralSpawnAreaDefinition
        {
            Id = "sample_area_simple", ArenaIndex = 0, X = 20, Z = 20,
            Creatures = [new NeutralSpawnCreatureWeight { CreatureId = 900200, Weight = 1f }]
        }
    };

    /// <summary>
    /// Adds a radius, an active cap and a minimum player distance around the bandit spawn.
    /// </summary>
    private static IEnumerable<object> AreasNormal() => new object[]
    {
        new NeutralSpawnAreaDefinition
        {
            Id = "sample_area_normal", ArenaIndex = 0, X = 28, Z = 20, Radius = 10,
            MaxActive = 2, MinPlayerDistance = 20,
            Creatures = [new NeutralSpawnCreatureWeight { CreatureId = 900210, Weight = 1f }]
        }
    };

    /// <summary>
    /// The full area mixes the wolf and the bandit and sets variant weights for base, two elite
    /// tiers and leader spawns.
    /// </summary>
    private static IEnumerable<object> AreasFull() => new object[]
    {
        new NeutralSpawnAreaDefinition
        {
            // This spawn area sits at X 36, Z 20 with radius 14. It is checked every 900 ticks and
            // keeps at least 26 units from players.
            Id = "sample_area_full", ArenaIndex = 0, X = 36, Z = 20, Radius = 14,
            MaxActive = 2, CheckIntervalTicks = 900, MinPlayerDistance = 26,
            Behavior = BrileTec.Shared.AI.AIBehaviorType.Creature,
            Creatures =
            [
                new NeutralSpawnCreatureWeight { CreatureId = 900230, Weight = 1f },
                new NeutralSpawnCreatureWeight { CreatureId = 900210, Weight = 0.5f }
            ],
            Variants = new NeutralSpawnVariantWeights
            {
                BaseWeight = 1f, EliteIWeight = 0.2f, EliteIIWeight = 0.05f, LeaderWeight = 0.02f
            }
        }
    };

    // ===== creatureSpecs.json examples ======================================================

    private static IEnumerable<object> SpecsSimple() => new object[]
    {
        new CreatureSpecJson
        {
            // Size and Offset are three-element arrays, one float per axis. A part with no Offset,
            // like the belt below, just leaves that key out.
            Id = "sample_spec_simple",
            Parts = [new PartSpecJson { Id = "crest", Primitive = "cone", Bone = "head", Size = [0.12f, 0.2f, 0.12f], Offset = [0, 0.15f, 0] }]
        }
    };

    /// <summary>
    /// Two mirrored pauldrons and a belt on a humanoid motion style. The left and right parts
    /// differ only in bone name and the sign of the X offset.
    /// </summary>
    private static IEnumerable<object> SpecsNormal() => new object[]
    {
        new CreatureSpecJson
        {
            Id = "sample_spec_normal", Seed = 7, MotionStyle = "humanoid",
            Parts =
            [
                new PartSpecJson
                {
                    // ColorOffset -20 darkens both pauldrons equally, and the belt's 30 moves the
                    // other way.
                    Id = "l_pauldron", Primitive = "sphere", Bone = "l_clavicle",
                    Size = [0.14f, 0.14f, 0.14f], Offset = [-0.06f, 0.05f, 0], ColorOffset = -20
                },
                new PartSpecJson
                {
                    Id = "r_pauldron", Primitive = "sphere", Bone = "r_clavicle",
                    Size = [0.14f, 0.14f, 0.14f], Offset = [0.06f, 0.05f, 0], ColorOffset = -20
                },
                new PartSpecJson { Id = "belt", Primitive = "cube", Bone = "waist", Size = [0.3f, 0.08f, 0.2f], ColorOffset = 30 }
            ]
        }
    };

    /// <summary>
    /// This is the spec the alpha wolf points at through CreatureSpecId. It sets SpecVersion, Seed,
    /// RigId and the animation keys on each part.
    /// </summary>
    private static IEnumerable<object> SpecsFull() => new object[]
    {
        new CreatureSpecJson
        {
            // Seed 42 and RigId "wolf" go with the wolf creature class. The parts attach to the
            // neck, body and tail bones.
            SpecVersion = 1, Id = "sample_spec_full", Seed = 42, MotionStyle = "creature", RigId = "wolf",
            Parts =
            [
                new PartSpecJson
                {
                    // The mane uses every per-part key, including rotation, bob and wiggle. The
                    // back ridge writes an all-zero rotation, and the tail tuft leaves rotation
                    // out.
                    Id = "mane", Primitive = "capsule", Bone = "neck",
                    Size = [0.22f, 0.30f, 0.22f], Offset = [0, 0.05f, 0], RotationEuler = [15, 0, 0], ColorOffset = -40,
                    BobAmplitude = 0.02f, WiggleDegrees = 4f, WigglePhase = 0.5f
                },
                new PartSpecJson
                {
                    Id = "back_ridge", Primitive = "cone", Bone = "body",
                    Size = [0.1f, 0.18f, 0.1f], Offset = [0, 0.2f, 0], RotationEuler = [0, 0, 0], ColorOffset = -60
                },
                new PartSpecJson
                {
                    Id = "tail_tuft", Primitive = "sphere", Bone = "tail",
                    Size = [0.12f, 0.12f, 0.12f], Offset = [0, 0, -0.08f], ColorOffset = 50,
                    BobAmplitude = 0.03f, WiggleDegrees = 10f, WigglePhase = 1.2f
                }
            ]
        }
    };
}
