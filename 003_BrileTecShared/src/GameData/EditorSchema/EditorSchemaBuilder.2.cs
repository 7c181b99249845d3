/*
 * Builds the editor schema document by reflecting over a fixed list of record types, one per table
 * key. Build walks that list. For each table it takes the id field from GameDataContentContract,
 * and BuildFields reads the public read/write properties. BuildField and DescribeType map each
 * property's type to a type name, recursing through maps, arrays and nested object shapes.
 * ApplyReference attaches reference targets from the GameDataForeignKeys edge whose table key and
 * json path match exactly. A single BuildContext carries the document, the enum vocabularies and a
 * nullability reader through the whole recursion. Once all tables exist, hand-written constraints,
 * reserved sample id ranges and the sorted enums are added, and Serialize writes the result as
 * indented camelCase json.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using CombatCore.Attacks;
using GameAgent.Abstractions;
using BrileTec.Shared.GameData.Scenario;
using BrileTec.Shared.Items;
using BrileTec.Shared.Procedural;

namespace BrileTec.Shared.GameData.EditorSchema;

/// <summary>
/// Derives the editor schema contract from the runtime record types and the shared game-data
/// contract. Every field of the record types is enumerated by reflection (value type, json name,
/// nullability, reference target). Reference targets are derived from the GameDataForeignKeys
/// edges, switched-target fields declare their switch, and a set of manual constraints (ranges,
/// vocabularies, array limits, table-level rules) is applied on top.
/// </summary>
public static class EditorSchemaBuilder
{
    /// <summary>
    /// Copied into the document's SchemaFormatVersion by Build.
    /// </summary>
    public const int SchemaFormatVersion = 1;
    public const string SchemaFileName = "editor-schema.json";

    /// <summary>Record-type contracts per table.</summary>
    private static readonly (string TableKey, Type DtoType)[] TableDtos =
    [
        ("items", typeof(ItemTemplateDatabase.ItemTemplateJson)),
        ("classes", typeof(ClassDefinition)),
        ("skills", typeof(SkillDefinition)),
        ("creatures", typeof(CreatureDefinition)),
        ("quests", typeof(QuestDefinition)),
        ("npcs", typeof(NpcDefinition)),
        ("shops", typeof(ShopDefinition)),
        ("craftingStations", typeof(CraftingStationDefinition)),
        ("craftingRecipes", typeof(CraftingRecipeDefinition)),
        ("buildPieces", typeof(BuildPieceDefinition)),
        ("materialPickups", typeof(MaterialPickupDefinition)),
        ("neutralSpawnAreas", typeof(NeutralSpawnAreaDefinition)),
        ("creatureSpecs", typeof(CreatureSpecJson)),
        ("gameplayTuning", typeof(GameplayTuningDefinition)),
        ("arenaThemes", typeof(ArenaThemeDefinition)),
        ("settlementAreas", typeof(SettlementAreaDefinition)),
        ("decisionPoints", typeof(DecisionPointDefinition)),
        ("agentArchetypes", typeof(AgentArchetype)),
        ("agentRolePacks", typeof(AgentRolePack)),
        ("agentRulePacks", typeof(AgentRulePack)),
        ("agentPromptPacks", typeof(AgentPromptPack)),
        ("agentSkillPacks", typeof(AgentSkillPack)),
        ("agentReminderPacks", typeof(AgentReminderPack)),
        ("agentUtilityTuning", typeof(AgentUtilityTuning)),
    ];

    /// <summary>Editor display-name field per table.</summary>
    private static readonly Dictionary<string, string?> DisplayNameFields =
        new(StringComparer.Ordinal)
        {
            ["items"] = "name",
            ["classes"] = "displayName",
            ["skills"] = "name",
            ["creatures"] = "name",
            ["quests"] = "title",
            ["npcs"] = "name",
            ["shops"] = "name",
            ["craftingStations"] = "name",
            ["craftingRecipes"] = "name",
            ["buildPieces"] = "name",
            ["materialPickups"] = null,
            ["neutralSpawnAreas"] = null,
            ["creatureSpecs"] = null,
            ["gameplayTuning"] = null,
            ["arenaThemes"] = "name",
            ["settlementAreas"] = null,
            ["decisionPoints"] = "name",
            ["agentArchetypes"] = "displayName",
            ["agentRolePacks"] = "displayName",
            ["agentRulePacks"] = "displayName",
            ["agentPromptPacks"] = null,
            ["agentSkillPacks"] = "displayName",
            ["agentReminderPacks"] = null,
            ["agentUtilityTuning"] = null,
        };

    /// <summary>
    /// Used only by CaptureDefault for scalar defaults. System.Text.Json uses the first converter
    /// whose CanConvert matches, so WeaponType values go through WeaponTypeJsonConverter and every
    /// other enum is written as its name.
    /// </summary>
    private static readonly JsonSerializerOptions s_valueOptions = CreateValueOptions();

    /// <summary>
    /// Null-valued properties are omitted, so the many bool? flags on the schema classes appear in
    /// the output only when set; this is why builders here store null rather than false for "not
    /// set".
    /// </summary>
    private static readonly JsonSerializerOptions s_documentOptions = new()
    {
        WriteIndented = true,
        NewLine = "\n",
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Static field initializers run in textual order, so this must stay below s_documentOptions;
    /// CreateCapabilityOptions copies that field and would see null if the declarations were
    /// swapped.
    /// </summary>
    private static readonly JsonSerializerOptions s_capabilityOptions = CreateCapabilityOptions();

    private static JsonSerializerOptions CreateValueOptions()
    {
        var options = new JsonSerializerOptions();
        options.Converters.Add(new WeaponTypeJsonConverter());
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    private static JsonSerializerOptions CreateCapabilityOptions()
    {
        // The copy keeps the indentation, newline and camelCase naming of the document options and
        // adds enum-as-name writing, for capability manifests embedded in table constraints.
        var options = new JsonSerializerOptions(s_documentOptions);
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    /// <summary>
    /// The order of steps matters. Tables must all be built before ApplyManualConstraints, because
    /// it looks up fields and the PartSpecJson shape by name. Enums are filled in last because they
    /// are only complete after every table has been walked.
    /// </summary>
    public static EditorSchemaDocument Build()
    {
        var document = new EditorSchemaDocument
        {
            SchemaFormatVersion = SchemaFormatVersion,
            ContentProtocolVersion = 1,
            ContentSchemaVersion = 7,
        };

        // One context serves all tables. A shape type reached from several tables is therefore
        // built once, using the table key and path of the first table that reaches it, and
        // references inside it come from that table's edges.
        var context = new BuildContext(document);
        foreach (var (tableKey, dtoType) in TableDtos)
        {
            // First throws if the shared contract lacks a table with this key, so every entry in
            // TableDtos must have a matching contract table.
            var contract = GameDataContentContract.Tables.First(t => t.Key == tableKey);
            var table = new EditorTableSchema
            {
                IdField = contract.IdField,
                DisplayNameField = DisplayNameFields[tableKey],
            };

            // An empty prefix marks top-level fields; BuildFields relies on it to decide which
            // fields are identity fields.
            table.Fields.AddRange(BuildFields(dtoType, tableKey, string.Empty, context));
            document.Tables[tableKey] = table;
        }

        ApplyManualConstraints(document);
        // Int ranges are inclusive [min, max] pairs of 100 ids per table, with string sample ids
        // marked by the "sample_" prefix.
        document.ReservedSampleIdRanges = BuildReservedSampleIdRanges();

        // Enums accumulate in discovery order during recursion; sort for a byte-stable snapshot.
        var enums = context.Enums.OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
        foreach (var e in enums) document.Enums[e.Key] = e.Value;

        return document;
    }

    /// <summary>
    /// A trailing newline is appended so the written file ends with a line break.
    /// </summary>
    public static string Serialize(EditorSchemaDocument document) =>
        JsonSerializer.Serialize(document, s_documentOptions) + "\n";

    /// <summary>
    /// Mutable state shared across the recursive build; Enums collects vocabularies keyed by enum
    /// type name until Build copies them sorted.
    /// </summary>
    private sealed class BuildContext
    {
        public BuildContext(EditorSchemaDocument doc)
        {
            Document = doc;
            Enums = new Dictionary<string, string[]>(StringComparer.Ordinal);
            Nullability = new NullabilityInfoContext();
        }

        public EditorSchemaDocument Document { get; }
        public Dictionary<string, string[]> Enums { get; }
        public NullabilityInfoContext Nullability { get; }
    }

    private static List<EditorFieldSchema> BuildFields(
        Type dtoType,
        string tableKey,
        string pathPrefix,
        BuildContext context)
    {
        var fields = new List<EditorFieldSchema>();
        // Creating an instance needs a parameterless constructor for every record and shape type
        // reached. Its property values become the field defaults.
        var defaults = Activator.CreateInstance(dtoType);
        // GetProperties order is unspecified, so the properties are sorted by metadata token to
        // keep a fixed order; read-only, write-only and indexer properties are left out.
        var editorProperties = dtoType
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0)
            .OrderBy(property => property.MetadataToken)
            .ToArray();
        // Also looked up for nested shapes, but only used when the prefix is empty.
        string idField = GameDataContentContract.Tables.First(t => t.Key == tableKey).IdField;
        string? displayNameField = DisplayNameFields[tableKey];

        foreach (var property in editorProperties)
        {
            string jsonName = ResolveJsonName(property);
            // Paths concatenate with dots, and arrays and maps add "[]" or "{}" first. A "size"
            // property in a shape held by list "parts" gets the path "parts[].size", which is the
            // form FindEdge matches against.
            string path = pathPrefix.Length == 0 ? jsonName : pathPrefix + "." + jsonName;
            var field = BuildField(property, jsonName, tableKey, path, context);

            // Only top-level id and display-name fields count as identity; a nested property named
            // "id" is not forced required.
            bool identity = pathPrefix.Length == 0 && (jsonName == idField || jsonName == displayNameField);
            var edge = FindEdge(tableKey, path);
            // A reference key is required only if its edge is not optional and the property itself
            // is not nullable (int?, or a string? annotated reference).
            bool requiredKey = edge is not null && !edge.Optional && !IsNullable(property, context);
            // Required is otherwise left null, so the key is omitted from the json and the field
            // reads as optional.
            if (identity || requiredKey) field.Required = true;

            object? baseline = defaults is null ? null : property.GetValue(defaults);
            // A null baseline, or any non-scalar type, produces no default.
            field.Default = CaptureDefault(field, baseline);

            fields.Add(field);
        }

        return fields;
    }

    private static EditorFieldSchema BuildField(
        PropertyInfo property,
        string jsonName,
        string tableKey,
        string path,
        BuildContext context)
    {
        var field = new EditorFieldSchema { Name = jsonName };
        var type = property.PropertyType;
        // Nullable<T> is unwrapped, so an int? property is described as "int"; nullability of the
        // value is not recorded in the field.
        var underlying = Nullable.GetUnderlyingType(type) ?? type;

        DescribeType(field, underlying, tableKey, path, context);
        ApplyReference(field, tableKey, path);
        return field;
    }

    private static void DescribeType(EditorFieldSchema field, Type type, string tableKey, string path, BuildContext context)
    {
        if (type == typeof(string))
        {
            field.Type = "string";
            return;
        }

        if (type == typeof(bool))
        {
            field.Type = "bool";
            return;
        }

        // Each listed integral type maps to the single "int" type name; the editor does not see
        // the width.
        if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte) ||
            type == typeof(sbyte) || type == typeof(uint) || type == typeof(ushort))
        {
            field.Type = "int";
            return;
        }

        if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
        {
            field.Type = "float";
            return;
        }

        if (type.IsEnum)
        {
            field.Type = "enum";
            field.Enum = type.Name;
            // Vocabularies are keyed by the simple type name and TryAdd keeps the first one seen,
            // so two enums with the same name in different namespaces share one entry.
            context.Enums.TryAdd(type.Name, Enum.GetNames(type));
            if (type.GetCustomAttribute<FlagsAttribute>() is not null) field.Flags = true;
            // WeaponType alone is marked lenient, which lets the editor accept values outside the
            // listed names.
            if (type == typeof(WeaponType)) field.Lenient = true;
            return;
        }

        // Only string-keyed maps qualify. The value is described as a child schema named "{}", and
        // its references are found under the path with "{}" appended.
        if (TryGetDictionaryValueType(type, out var valueType))
        {
            field.Type = "map";
            var value = new EditorFieldSchema { Name = "{}" };
            DescribeType(value, Nullable.GetUnderlyingType(valueType) ?? valueType, tableKey, path + "{}", context);
            ApplyReference(value, tableKey, path + "{}");
            field.ValueType = value;
            return;
        }

        if (TryGetElementType(type, out var elementType))
        {
            field.Type = "array";
            var item = new EditorFieldSchema { Name = "[]" };
            // Array elements work the same way under "[]", so a reference edge for a list of ids
            // is declared at a path such as "skills[]".
            DescribeType(item, Nullable.GetUnderlyingType(elementType) ?? elementType, tableKey, path + "[]", context);
            ApplyReference(item, tableKey, path + "[]");
            field.Items = item;
            return;
        }

        // Abstract (polymorphic) types are described as raw json with a shape name.
        if (type.IsAbstract)
        {
            field.Type = "json";
            field.Shape = type.Name;
            return;
        }

        // Shapes are keyed by the simple type name, so the field refers to the shared entry in
        // Document.Shapes rather than nesting fields inline.
        field.Type = "object";
        field.Shape = type.Name;
        if (!context.Document.Shapes.ContainsKey(type.Name))
        {
            // The placeholder is stored before recursing, so a type that contains itself finds the
            // key already present and stops; the real shape then replaces it.
            context.Document.Shapes[type.Name] = new EditorShapeSchema(); // placeholder breaks cycles
            var shape = new EditorShapeSchema();
            shape.Fields.AddRange(BuildFields(type, tableKey, path, context));
            context.Document.Shapes[type.Name] = shape;
        }
    }

    /// <summary>
    /// Fields without a matching edge are left with neither Ref nor RefSwitch.
    /// </summary>
    private static void ApplyReference(EditorFieldSchema field, string tableKey, string path)
    {
        var edge = FindEdge(tableKey, path);
        if (edge is null)
        {
            return;
        }

        // A switched edge takes precedence; with a switch present, the plain Target is not written
        // even if set.
        if (edge.SwitchField is not null && edge.SwitchCases is not null)
        {
            field.RefSwitch = new EditorRefSwitchSchema
            {
                On = edge.SwitchField,
                Cases = edge.SwitchCases.ToDictionary(
                    c => c.Key,
                    c => ToRefSchema(c.Value),
                    StringComparer.Ordinal),
            };
            return;
        }

        if (edge.Target is not null)
        {
            field.Ref = ToRefSchema(edge.Target);
        }
    }

    /// <summary>
    /// False flags become null so they drop out of the json. Enforced is inverted: it is written
    /// only as false, when the validator does not check the reference.
    /// </summary>
    private static EditorRefSchema ToRefSchema(ForeignKeyTarget target) =>
        new()
        {
            Table = target.Table,
            Range = target.Range is { } r ? new[] { r.Min, r.Max } : null,
            PlainNumber = target.PlainNumber ? true : null,
            ZeroMeansNone = target.ZeroMeansNone ? true : null,
            Enforced = target.EnforcedByValidator ? null : false,
        };

    /// <summary>
    /// A linear scan over all edges for each call; paths must match exactly, and the first matching
    /// edge wins.
    /// </summary>
    private static ForeignKeyEdge? FindEdge(string tableKey, string path) =>
        GameDataForeignKeys.All.FirstOrDefault(e => e.SourceTable == tableKey && e.JsonPath == path);

    private static JsonElement? CaptureDefault(EditorFieldSchema field, object? value)
    {
        if (value is null) return null;
        switch (field.Type)
        {
            case "string":
            case "int":
            case "float":
            case "bool":
            case "enum":
                // The runtime type picks the converter, so an enum default is written as its name
                // and a WeaponType default goes through its own converter.
                return JsonSerializer.SerializeToElement(value, value.GetType(), s_valueOptions);
            default:
                return null;
        }
    }

    private static string ResolveJsonName(PropertyInfo property)
    {
        var attribute = property.GetCustomAttribute<JsonPropertyNameAttribute>();
        // An explicit JsonPropertyName wins. Otherwise camelCase applies, so a property
        // "ArenaIndex" becomes "arenaIndex".
        return attribute is not null ? attribute.Name : JsonNamingPolicy.CamelCase.ConvertName(property.Name);
    }

    private static bool IsNullable(PropertyInfo property, BuildContext context)
    {
        // Nullable<T> value types are nullable; any other value type never is.
        if (Nullable.GetUnderlyingType(property.PropertyType) is not null) return true;
        if (property.PropertyType.IsValueType) return false;
        // For reference types this reads the nullable annotations; a property in an oblivious
        // context reports Unknown and is treated as not nullable.
        return context.Nullability.Create(property).WriteState == NullabilityState.Nullable;
    }

    /// <summary>
    /// Matches Dictionary, IDictionary and IReadOnlyDictionary with string keys; any other key type
    /// is not treated as a map here.
    /// </summary>
    private static bool TryGetDictionaryValueType(Type type, out Type valueType)
    {
        valueType = null!;
        if (!type.IsGenericType)
        {
            return false;
        }

        var definition = type.GetGenericTypeDefinition();
        if (definition != typeof(Dictionary<,>) &&
            definition != typeof(IReadOnlyDictionary<,>) &&
            definition != typeof(IDictionary<,>))
        {
            return false;
        }

        var arguments = type.GetGenericArguments();
        if (arguments[0] != typeof(string))
        {
            return false;
        }

        valueType = arguments[1];
        return true;
    }

    /// <summary>
    /// Recognises arrays, List&lt;T&gt; and IReadOnlyList&lt;T&gt;; other collection types are not
    /// treated as arrays by DescribeType.
    /// </summary>
    private static bool TryGetElementType(Type type, out Type elementType)
    {
        elementType = null!;
        if (type.IsArray)
        {
            elementType = type.GetElementType()!;
            return elementType is not null;
        }

        if (type.IsGenericType)
        {
            var definition = type.GetGenericTypeDefinition();
            if (definition == typeof(List<>) || definition == typeof(IReadOnlyList<>))
            {
                elementType = type.GetGenericArguments()[0];
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Runs after all tables and shapes are built. Each FindField and indexer lookup throws if a
    /// named table, shape or field is absent, so renaming a property breaks the build here.
    /// </summary>
    private static void ApplyManualConstraints(EditorSchemaDocument doc)
    {
        // The three per-table arena fields share one domain: 0..8.
        var npcs = doc.Tables["npcs"];
        FindField(npcs.Fields, "arenaIndex").Range = [0, 8];
        var neutralSpawnAreas = doc.Tables["neutralSpawnAreas"];
        FindField(neutralSpawnAreas.Fields, "arenaIndex").Range = [0, 8];
        var settlementAreas = doc.Tables["settlementAreas"];
        FindField(settlementAreas.Fields, "arenaIndex").Range = [0, 8];

        var creatureSpecs = doc.Tables["creatureSpecs"];
        var rigId = FindField(creatureSpecs.Fields, "rigId");
        // The rig id vocabulary comes from CreatureRigCapabilities and is strict: unknown rig ids
        // are not tolerated.
        rigId.Values = CreatureRigCapabilities.All.Select(rig => rig.Id).ToArray();
        rigId.Lenient = false;

        var motionStyle = FindField(creatureSpecs.Fields, "motionStyle");
        motionStyle.Values = ["Humanoid", "Creature"];
        motionStyle.Lenient = false;

        FindField(creatureSpecs.Fields, "parts").MaxItems = 16;
        // The bone whitelist is written with default serializer options, keyed by rig id. The
        // supported-rig list uses the document options, so its property names are camelCase.
        creatureSpecs.Constraints = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["boneWhitelistByRig"] = JsonSerializer.SerializeToElement(
                CreatureRigCapabilities.All.ToDictionary(rig => rig.Id, rig => rig.Bones)),
            ["supportedRigs"] = JsonSerializer.SerializeToElement(
                CreatureRigCapabilities.All, s_documentOptions),
        };

        var creatures = doc.Tables["creatures"];
        FindField(creatures.Fields, "skills").MaxItems = 4;
        // Capability options are used so that enum values inside the manifest appear as names.
        creatures.Constraints = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["enemySkills"] = JsonSerializer.SerializeToElement(
                EnemySkillCapabilities.Manifest, s_capabilityOptions),
        };

        // PartSpecJson exists only if some table field reached that type during the table build;
        // the indexer throws otherwise.
        var partSpec = doc.Shapes["PartSpecJson"];
        var primitive = FindField(partSpec.Fields, "primitive");
        primitive.Values = ["capsule", "sphere", "cube", "cylinder", "cone"];
        // Unlike rigId and motionStyle, primitive names outside this list are tolerated.
        primitive.Lenient = true;
        var size = FindField(partSpec.Fields, "size");
        size.FixedLength = 3;
        // 0.01f widened to double is about 0.0099999998. Rounding to 6 decimals gives 0.01, so the
        // lower bound serializes cleanly.
        size.Range = [Math.Round(0.01f, 6), 1.5];
        var offset = FindField(partSpec.Fields, "offset");
        offset.FixedLength = 3;
        offset.Range = [-1.5, 1.5];
        var rotationEuler = FindField(partSpec.Fields, "rotationEuler");
        rotationEuler.FixedLength = 3;
        rotationEuler.Range = [-360, 360];
        FindField(partSpec.Fields, "colorOffset").Range = [-120, 120];
        FindField(partSpec.Fields, "bobAmplitude").Range = [0, 0.25];
        FindField(partSpec.Fields, "wiggleDegrees").Range = [0, 30];
        FindField(partSpec.Fields, "wigglePhase").Range = [0, 1];

        var buildPieces = doc.Tables["buildPieces"];
        // A table-level flag with no field home; its value is always true.
        buildPieces.Constraints = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["buildKitItemIdPairing"] = JsonSerializer.SerializeToElement(true),
        };
    }

    /// <summary>
    /// First throws instead of returning null, so a missing field stops the build.
    /// </summary>
    private static EditorFieldSchema FindField(List<EditorFieldSchema> fields, string name) =>
        fields.First(f => f.Name == name);

    /// <summary>Id ranges reserved for sample records.</summary>
    private static EditorSampleIdRanges BuildReservedSampleIdRanges() =>
        new()
        {
            StringIdPrefix = "sample_",
            IntRanges = new Dictionary<string, int[]>(StringComparer.Ordinal)
            {
                ["items"] = [900100, 900199],
                ["creatures"] = [900200, 900299],
                ["skills"] = [900300, 900399],
                ["quests"] = [900400, 900499],
                ["npcs"] = [900500, 900599],
                ["shops"] = [900600, 900699],
                ["craftingStations"] = [900700, 900799],
                ["craftingRecipes"] = [900800, 900899],
                ["buildPieces"] = [900900, 900999],
                ["materialPickups"] = [901000, 901099],
            },
        };
}
