/*
 * Builds an editor-schema document by reflecting over each table's DTO type, and serializes it as
 * indented camelCase JSON with a trailing newline. Build walks the table list in order. For each
 * property, BuildFields and BuildField map the .NET type to an editor type, recurse into nested
 * objects, lists and string-keyed maps, attach foreign-key references from GameDataForeignKeys and
 * capture defaults from a freshly constructed instance. Nested types and Vector3/Quaternion become
 * shapes registered once by type name, and enum name lists are gathered in a per-build context.
 * Hand-written constraints, help text and reserved sample id ranges are added only after every
 * table is reflected, because those steps look up fields and shapes that reflection must already
 * have produced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using CombatCore.Attacks;
using BrileTec.Shared.Combat;
using GameAgent.Abstractions;
using BrileTec.Shared.Items;
using BrileTec.Shared.GameData.Scenario;
using BrileTec.Shared.Procedural;
using BrileTec.Shared.WorldObjects;

namespace BrileTec.Shared.GameData.EditorSchema;

/// <summary>
/// Derives the committed editor contract from the real serialization DTOs.
///
/// The result is written to <c>editor-schema.json</c>. Because the DTOs are
/// reflected, a new DTO field is advertised automatically.
/// <see cref="GameDataForeignKeys"/> owns reference semantics; this file adds
/// only editor-specific presentation fields and constraints.
/// </summary>
public static class EditorSchemaBuilder
{
    /// <summary>
    /// Written into every document built by Build.
    /// </summary>
    public const int SchemaFormatVersion = 1;
    public const string SchemaFileName = "editor-schema.json";

    /// <summary>
    /// Bind each importable DTO to its table key. Some DTOs back more than one
    /// table (<c>AuthoredObjectDefinition</c>).
    /// </summary>
    private static readonly (string Table, Type Dto)[] TableDtos =
    {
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
        ("worldObjects", typeof(AuthoredObjectDefinition)),
        ("npcObjects", typeof(AuthoredObjectDefinition)),
        ("scenePlacements", typeof(AuthoredObjectPlacement)),
        ("arenaScenes", typeof(ArenaSceneDefinition)),
        ("decisionPoints", typeof(DecisionPointDefinition)),
        ("scenarios", typeof(WorldStartScenarioDefinition)),
        ("agentArchetypes", typeof(AgentArchetype)),
        ("agentRolePacks", typeof(AgentRolePack)),
        ("agentRulePacks", typeof(AgentRulePack)),
        ("agentPromptPacks", typeof(AgentPromptPack)),
        ("agentSkillPacks", typeof(AgentSkillPack)),
        ("agentReminderPacks", typeof(AgentReminderPack)),
        ("agentUtilityTuning", typeof(AgentUtilityTuning)),
    };

    /// <summary>The JSON field that names each row, or null where a table has none.</summary>
    private static readonly Dictionary<string, string?> DisplayNameFields = new(StringComparer.Ordinal)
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
        ["worldObjects"] = null,
        ["npcObjects"] = null,
        ["scenePlacements"] = null,
        ["arenaScenes"] = null,
        ["decisionPoints"] = "name",
        ["scenarios"] = "name",
        ["agentArchetypes"] = "displayName",
        ["agentRolePacks"] = "displayName",
        ["agentRulePacks"] = "displayName",
        ["agentPromptPacks"] = null,
        ["agentSkillPacks"] = "displayName",
        ["agentReminderPacks"] = null,
        ["agentUtilityTuning"] = null,
    };

    /// <summary>
    /// Used only for scalar defaults in CaptureDefault. WeaponTypeJsonConverter is added before the
    /// general enum converter, and System.Text.Json takes the first converter that can handle a
    /// type. So WeaponType defaults go through their own converter, and every other enum is written
    /// as its member name.
    /// </summary>
    private static readonly JsonSerializerOptions s_valueOptions = CreateValueOptions();

    /// <summary>
    /// Options for the whole document. LF newlines keep the output identical across platforms. Null
    /// members are omitted, which is why optional schema flags are set to null rather than false
    /// when they do not apply.
    /// </summary>
    private static readonly JsonSerializerOptions s_documentOptions = new()
    {
        WriteIndented = true,
        NewLine = "\n",
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Copies the document options and adds string enums for capability manifests. It must stay
    /// declared after s_documentOptions, because static fields initialize in textual order;
    /// otherwise the copy constructor would receive null and throw.
    /// </summary>
    private static readonly JsonSerializerOptions s_capabilityOptions = new(s_documentOptions)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    private static JsonSerializerOptions CreateValueOptions()
    {
        var opts = new JsonSerializerOptions();
        opts.Converters.Add(new WeaponTypeJsonConverter());
        opts.Converters.Add(new JsonStringEnumConverter());
        return opts;
    }

    public static EditorSchemaDocument Build()
    {
        // The protocol and content schema versions are fixed literals here, not values read from
        // the DTOs.
        var doc = new EditorSchemaDocument
        {
            SchemaFormatVersion = SchemaFormatVersion,
            ContentProtocolVersion = 1,
            ContentSchemaVersion = 9,
        };
        // One context per build holds the enum lists and the nullability reader shared by every
        // recursive call.
        var ctx = new BuildContext(doc);
        // Tables are reflected in TableDtos order. A nested shape is built only once, by the first
        // table whose DTO reaches that type, so that table's key and path prefix are the ones used
        // for the shape's foreign-key lookups. worldObjects and npcObjects share a DTO and
        // therefore get the same field list.
        foreach (var (tableKey, dtoType) in TableDtos)
        {
            // First throws if the content contract lacks the key, and the DisplayNameFields
            // indexer throws for a missing key, so every TableDtos entry needs a match in both.
            var contract = GameDataContentContract.Tables.First(t => t.Key == tableKey);
            var table = new EditorTableSchema
            {
                IdField = contract.IdField,
                DisplayNameField = DisplayNameFields[tableKey],
            };
            table.Fields.AddRange(BuildFields(dtoType, tableKey, pathPrefix: string.Empty, ctx));
            // A repeated table key would overwrite the earlier table instead of failing.
            doc.Tables[tableKey] = table;
        }
        // Both passes must follow the loop, because FindField and the Shapes and Tables indexers
        // throw when a named table, shape or field was not produced by reflection; renaming a DTO
        // property or type breaks them at build time. Help text runs second and can replace a
        // Range set by the constraints pass.
        ApplyManualConstraints(doc);
        ApplyFieldHelp(doc);
        doc.ReservedSampleIdRanges = BuildReservedSampleIdRanges();
        // Enums are copied in ordinal key order so the serialized file does not depend on which
        // table first met each enum.
        foreach (var pair in ctx.Enums.OrderBy(p => p.Key, StringComparer.Ordinal))
            doc.Enums[pair.Key] = pair.Value;
        return doc;
    }

    public static string Serialize(EditorSchemaDocument document)
    {
        // The trailing newline ends the file with LF, matching the LF line endings used inside the
        // indented output.
        return JsonSerializer.Serialize(document, s_documentOptions) + "\n";
    }

    private static List<EditorFieldSchema> BuildFields(
        Type dtoType, string tableKey, string pathPrefix, BuildContext context)
    {
        // Activator.CreateInstance below needs a public parameterless constructor and throws
        // otherwise. Abstract types never reach this method, because DescribeType turns them into
        // json fields before recursing.
        var fields = new List<EditorFieldSchema>();
        // A default instance supplies each field's default value.
        object? instance = Activator.CreateInstance(dtoType);
        // Only public, readable and writable, non-indexed instance properties become fields.
        // Ordering by metadata token gives a fixed order between runs instead of the unspecified
        // order GetProperties returns.
        var properties = dtoType
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
            .OrderBy(p => p.MetadataToken)
            .ToArray();
        // Looked up on every call, including nested ones, because nested shapes are built with the
        // owning table's key.
        var contract = GameDataContentContract.Tables.First(t => t.Key == tableKey);
        string? displayName = DisplayNameFields[tableKey];

        foreach (var property in properties)
        {
            string jsonName = ResolveJsonName(property);
            // Names are joined with dots under the prefix. Inside a creatureSpecs part element the
            // prefix is "parts[]", so the size property gets the path "parts[].size". FindEdge
            // compares these paths exactly with each edge's JsonPath.
            string path = pathPrefix.Length == 0 ? jsonName : pathPrefix + "." + jsonName;
            var field = BuildField(property, jsonName, tableKey, path, context);

            // Marking these fields nullable makes CaptureDefault write a null default as explicit
            // JSON null instead of dropping it.
            if (dtoType == typeof(ArenaSceneDefinition) && property.Name is nameof(ArenaSceneDefinition.Walls) or nameof(ArenaSceneDefinition.SpawnPoints))
            {
                field.Nullable = true;
            }
            // Route surface and road class are given closed value lists with leniency switched
            // off; both overrides happen after BuildField, so they replace whatever reflection
            // produced.
            if (dtoType == typeof(ArenaRouteDefinition) && property.Name == nameof(ArenaRouteDefinition.Surface))
            {
                field.Values = ["TroddenPath", "CobbledRoad"];
                field.Lenient = false;
            }
            if (dtoType == typeof(ArenaRouteDefinition) && property.Name == nameof(ArenaRouteDefinition.RoadClass))
            {
                field.Values = ["Main", "Trail"];
                field.Lenient = false;
            }

            // Only the table root's identity field and display-name field are
            // marked required as anchors.
            bool anchor = pathPrefix.Length == 0
                          && (jsonName == contract.IdField || jsonName == displayName);

            // A non-null FK is required unless its edge declares itself optional.
            var edge = FindEdge(tableKey, path);
            // An FK is required only when an edge exists for this exact table and path, the edge
            // is not optional, and the property does not accept null. For example, an int?
            // reference is never forced to be required, even when its edge is mandatory.
            bool fkRequired = edge is { Optional: false } && !IsNullable(property, context);

            if (anchor || fkRequired)
                field.Required = true;

            // The property is read from the default instance, so a value set by an initializer or
            // constructor is what the schema advertises.
            object? defaults = instance is not null ? property.GetValue(instance) : null;
            // This runs after the nullable override above, which decides whether a null default
            // becomes JSON null.
            field.Default = CaptureDefault(field, defaults);
            fields.Add(field);
        }
        return fields;
    }

    /// <summary>
    /// Describes one property by its .NET type and attaches its reference.
    /// </summary>
    private static EditorFieldSchema BuildField(
        PropertyInfo property, string jsonName, string tableKey, string path,
        BuildContext context)
    {
        var field = new EditorFieldSchema { Name = jsonName };
        Type type = property.PropertyType;

        // Nullable<T> is unwrapped, so int? is described as int. Nullability is not recorded on
        // the field here; it is consulted only for the required rule in BuildFields.
        Type? nullableInner = Nullable.GetUnderlyingType(type);
        if (nullableInner is not null)
            type = nullableInner;

        DescribeType(field, type, tableKey, path, context);
        // The reference is attached after the type is described. For a collection, the outer field
        // and its item or value field can then each carry their own edge, matched by the path with
        // or without the [] or {} suffix.
        ApplyReference(field, tableKey, path);
        return field;
    }

    private static void DescribeType(
        EditorFieldSchema field, Type type, string tableKey, string path, BuildContext context)
    {
        // Vector3 and Quaternion get fixed shapes instead of reflection. Every axis is a required
        // float defaulting to 0, and w defaults to 1, which gives the identity quaternion.
        if (type == typeof(Vector3) || type == typeof(Quaternion))
        {
            field.Type = "object";
            field.Shape = type.Name;
            // The shape is built only on the first encounter; later fields just point at it by
            // name.
            if (!context.Document.Shapes.ContainsKey(type.Name))
            {
                var shape = new EditorShapeSchema();
                var axes = type == typeof(Quaternion)
                    ? new[] { "x", "y", "z", "w" }
                    : new[] { "x", "y", "z" };
                foreach (var axis in axes)
                {
                    shape.Fields.Add(new EditorFieldSchema
                    {
                        Name = axis,
                        Type = "float",
                        Required = true,
                        Default = JsonSerializer.SerializeToElement(axis == "w" ? 1f : 0f),
                    });
                }
                context.Document.Shapes[type.Name] = shape;
            }
            return;
        }

        // Scalars map directly. Every listed integer width is advertised as int, and float, double
        // and decimal all as float, so the editor type does not keep the width.
        if (type == typeof(string)) { field.Type = "string"; return; }
        if (type == typeof(bool)) { field.Type = "bool"; return; }
        if (type == typeof(int) || type == typeof(long) || type == typeof(short)
            || type == typeof(byte) || type == typeof(sbyte) || type == typeof(uint)
            || type == typeof(ushort))
        {
            field.Type = "int";
            return;
        }
        if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
        {
            field.Type = "float";
            return;
        }

        // Enum fields reference a shared list keyed by the bare type name, and TryAdd keeps the
        // first list registered for that name. WorldDropPresentation advertises only its three
        // named members rather than every declared name.
        if (type.IsEnum)
        {
            field.Type = "enum";
            field.Enum = type.Name;
            // Enums are listed by their member names.
            context.Enums.TryAdd(type.Name, type == typeof(WorldDropPresentation)
                ? [nameof(WorldDropPresentation.Auto), nameof(WorldDropPresentation.SmallItem),
                   nameof(WorldDropPresentation.CarriedBag)]
                : Enum.GetNames(type));
            // Flags is set only when the enum type carries FlagsAttribute, and WeaponType is the
            // only enum marked lenient here.
            if (type.GetCustomAttribute<FlagsAttribute>() is not null)
                field.Flags = true;
            if (type == typeof(WeaponType))
                field.Lenient = true;
            return;
        }

        // Only string-keyed Dictionary, IDictionary and IReadOnlyDictionary become maps. The value
        // is described as a child field named "{}", so an edge on the values of a map at path p is
        // declared at p{}.
        if (TryGetDictionaryValueType(type, out Type? valueType))
        {
            field.Type = "map";
            var valueField = new EditorFieldSchema { Name = "{}" };
            DescribeType(valueField, Nullable.GetUnderlyingType(valueType!) ?? valueType!, tableKey, path + "{}", context);
            ApplyReference(valueField, tableKey, path + "{}");
            field.ValueType = valueField;
            return;
        }

        // Arrays, List and IReadOnlyList become arrays with an item field named "[]". A nullable
        // element such as int? is unwrapped, and an object element recurses with the "[]"-suffixed
        // path as its prefix.
        if (TryGetElementType(type, out Type? elementType))
        {
            field.Type = "array";
            var itemField = new EditorFieldSchema { Name = "[]" };
            DescribeType(itemField, Nullable.GetUnderlyingType(elementType!) ?? elementType!, tableKey, path + "[]", context);
            ApplyReference(itemField, tableKey, path + "[]");
            field.Items = itemField;
            return;
        }

        // Abstract polymorphic types are described as freeform JSON.
        if (type.IsAbstract)
        {
            // The shape name is recorded, but no shape is registered, so the editor gets no field
            // list for this type.
            field.Type = "json";
            field.Shape = type.Name;
            return;
        }

        // Plain nested object: discovered, while the shape is still unregistered.
        field.Type = "object";
        field.Shape = type.Name;
        if (!context.Document.Shapes.ContainsKey(type.Name))
        {
            // A placeholder is registered before recursing. A type that contains itself, directly
            // or through a list, then finds its name already present and stops instead of
            // recursing without end. The placeholder is replaced by the filled shape afterwards.
            context.Document.Shapes[type.Name] = new EditorShapeSchema();
            var shape = new EditorShapeSchema();
            // Nested fields keep the current path as their prefix, so their FK edges see the full
            // path. The prefix is never empty here, so none of them becomes an anchor.
            shape.Fields.AddRange(BuildFields(type, tableKey, path, context));
            context.Document.Shapes[type.Name] = shape;
        }
    }

    private static void ApplyReference(EditorFieldSchema field, string tableKey, string path)
    {
        // Map values and array items also come through here, with their suffixed paths.
        var edge = FindEdge(tableKey, path);
        if (edge is null)
            return;
        // A switch edge is used only when both its switch field and its cases are set, and it
        // takes precedence over a plain target. Each case key is mapped to its own reference
        // schema, compared ordinally.
        if (edge.SwitchField is not null && edge.SwitchCases is not null)
        {
            field.RefSwitch = new EditorRefSwitchSchema
            {
                On = edge.SwitchField,
                Cases = edge.SwitchCases.ToDictionary(
                    c => c.Key, c => ToRefSchema(c.Value), StringComparer.Ordinal),
            };
            return;
        }
        // An edge with neither a usable switch nor a target leaves the field without a reference.
        if (edge.Target is not null)
            field.Ref = ToRefSchema(edge.Target);
    }

    /// <summary>
    /// Flags that do not apply become null rather than false, so WhenWritingNull drops them and the
    /// JSON carries only the ones that apply. The range tuple becomes a two-element [low, high]
    /// array.
    /// </summary>
    private static EditorRefSchema ToRefSchema(ForeignKeyTarget target) => new()
    {
        Table = target.Table,
        Range = target.Range is { } range ? [range.Item1, range.Item2] : null,
        PlainNumber = target.PlainNumber ? true : null,
        ZeroMeansNone = target.ZeroMeansNone ? true : null,
        // `true` is the default the editor assumes for an omitted `enforced`.
        Enforced = target.EnforcedByValidator ? null : false,
    };

    /// <summary>
    /// Scans every edge on each lookup. The first edge whose source table and path match by ordinal
    /// string equality wins, and any later duplicates are ignored.
    /// </summary>
    private static ForeignKeyEdge? FindEdge(string tableKey, string path)
    {
        foreach (var edge in GameDataForeignKeys.All)
        {
            if (edge.SourceTable == tableKey && edge.JsonPath == path)
                return edge;
        }
        return null;
    }

    /// <summary>
    /// Defaults are captured from a serialized instance of the DTO, so the
    /// schema carries the exact JSON value the serializer will substitute when
    /// it omits a field. Writing them out by hand would be a second place to
    /// keep in step with every DTO edit.
    /// </summary>
    private static JsonElement? CaptureDefault(EditorFieldSchema field, object? value)
    {
        // A null default is written as explicit JSON null only when the field was marked nullable;
        // otherwise the field simply has no default.
        if (value is null)
            return field.Nullable is true ? JsonSerializer.SerializeToElement<object?>(null) : null;

        // Vectors are written as lowercase x/y/z(/w) objects matching the registered shapes.
        // Default System.Text.Json options do not serialize public fields, so Vector3 and
        // Quaternion would otherwise come out as empty objects.
        if (value is Vector3 v)
            return JsonSerializer.SerializeToElement(new { x = v.X, y = v.Y, z = v.Z });
        if (value is Quaternion q)
            return JsonSerializer.SerializeToElement(new { x = q.X, y = q.Y, z = q.Z, w = q.W });

        // Only scalar and enum defaults are captured; arrays, maps, nested objects and json fields
        // get none, even when the instance holds a value. Enums go through s_valueOptions, so they
        // appear as names.
        return field.Type is "string" or "int" or "float" or "bool" or "enum"
            ? JsonSerializer.SerializeToElement(value, value.GetType(), s_valueOptions)
            : null;
    }

    private static string ResolveJsonName(PropertyInfo property)
    {
        // An explicit JsonPropertyName wins; otherwise the camelCase policy applies, so MaxHealth
        // becomes "maxHealth". Paths built from these names are what FindEdge compares with each
        // edge's JsonPath.
        var attribute = property.GetCustomAttribute<JsonPropertyNameAttribute>();
        if (attribute is not null)
            return attribute.Name;
        return JsonNamingPolicy.CamelCase.ConvertName(property.Name);
    }

    /// <summary>
    /// Whether <c>null</c> is an acceptable value for this property, per the
    /// DTO's own declaration: <c>int?</c> or <c>SkillEffectParamJson?</c>.
    /// </summary>
    private static bool IsNullable(PropertyInfo property, BuildContext context)
    {
        // Checks run in order. Nullable<T> counts as nullable, and any other value type does not.
        // Only reference types consult the nullable annotations through WriteState; an unannotated
        // context reports Unknown, which counts as not nullable here.
        if (Nullable.GetUnderlyingType(property.PropertyType) is not null)
            return true;
        if (property.PropertyType.IsValueType)
            return false;
        return context.Nullability.Create(property).WriteState == NullabilityState.Nullable;
    }

    /// <summary>
    /// For example, Dictionary&lt;string, int?&gt; yields int?, which the caller unwraps. Any other
    /// key type or dictionary kind returns false and falls through to the later checks in
    /// DescribeType.
    /// </summary>
    private static bool TryGetDictionaryValueType(Type type, out Type? valueType)
    {
        valueType = null;
        if (!type.IsGenericType)
            return false;
        var generic = type.GetGenericTypeDefinition();
        if (generic != typeof(Dictionary<,>) && generic != typeof(IReadOnlyDictionary<,>)
            && generic != typeof(IDictionary<,>))
            return false;
        var args = type.GetGenericArguments();
        if (args[0] != typeof(string))
            return false;
        valueType = args[1];
        return true;
    }

    /// <summary>
    /// Only arrays, List&lt;T&gt; and IReadOnlyList&lt;T&gt; qualify, so other collections such as
    /// HashSet&lt;T&gt; or IEnumerable&lt;T&gt; are not described as arrays.
    /// </summary>
    private static bool TryGetElementType(Type type, out Type? elementType)
    {
        elementType = null;
        if (type.IsArray)
        {
            elementType = type.GetElementType();
            return elementType is not null;
        }
        if (type.IsGenericType)
        {
            var generic = type.GetGenericTypeDefinition();
            if (generic == typeof(List<>) || generic == typeof(IReadOnlyList<>))
            {
                elementType = type.GetGenericArguments()[0];
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Constraints that the reflected DTOs cannot express, serialized once so
    /// the editor applies the same limits.
    /// </summary>
    private static void ApplyManualConstraints(EditorSchemaDocument doc)
    {
        // The navigation pattern is two uppercase letters followed by two digits, flagged to match
        // case-insensitively. These constraint objects are serialized with default options, so the
        // anonymous members keep their names exactly as written.
        doc.Tables["quests"].Constraints = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["navigation"] = JsonSerializer.SerializeToElement(new
            {
                pattern = @"^[A-Z]{2}[0-9]{2}$",
                patternInsensitive = true,
                description = "arena-local x/z",
                halfExtentsInclusive = 0,
                waypointStep = 1.5f,
            }),
        };

        // This and the other Shapes lookups below depend on some reflected table having reached
        // that type; the indexer throws if none did.
        var hint = doc.Shapes["QuestLocationHint"].Fields;
        // Ranges are [min, max] pairs of doubles.
        FindField(hint, "farHighlightScale").Range = new[] { 1d, 3d };

        // Arena indices run from 0 to 9.
        foreach (var tableKey in new[] { "npcs", "neutralSpawnAreas", "settlementAreas" })
        {
            // Each listed table must declare an arenaIndex field at its root, or FindField throws.
            var fields = doc.Tables[tableKey].Fields;
            FindField(fields, "arenaIndex").Range = new[] { 0d, 9d };
        }

        // Rig ids and motion styles are closed sets.
        var creatureSpecs = doc.Tables["creatureSpecs"];
        // The allowed values are read from the rig capability list at build time, so a rig added
        // there extends the set without a change here. Leniency is switched off for both rigId and
        // motionStyle.
        var rigId = FindField(creatureSpecs.Fields, "rigId");
        rigId.Values = CreatureRigCapabilities.All.Select(rig => rig.Id).ToArray();
        rigId.Lenient = false;
        var motionStyle = FindField(creatureSpecs.Fields, "motionStyle");
        motionStyle.Values = [CreatureMotionStyle.Humanoid.ToString(),
            CreatureMotionStyle.Creature.ToString()];
        motionStyle.Lenient = false;

        FindField(creatureSpecs.Fields, "parts").MaxItems = 16;
        // Two views of the same rig list are stored. One is a map from rig id to its bones,
        // serialized with default options. The other is the full rig records, serialized with the
        // document's camelCase options.
        creatureSpecs.Constraints = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["boneWhitelistByRig"] = JsonSerializer.SerializeToElement(
                CreatureRigCapabilities.All.ToDictionary(
                    rig => rig.Id, rig => rig.Bones)),
            ["supportedRigs"] = JsonSerializer.SerializeToElement(
                CreatureRigCapabilities.All, s_documentOptions),
        };

        var creatures = doc.Tables["creatures"];
        FindField(creatures.Fields, "skills").MaxItems = 4;
        // The trait tiers cover every TraitTier value, in the order Enum.GetValues returns them.
        // Each tier carries the text computed by CreatureTraitRules, so the editor shows what
        // those rules produce. The enemy skill manifest uses the capability options, which write
        // its enums as names.
        creatures.Constraints = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["enemySkills"] =
                JsonSerializer.SerializeToElement(EnemySkillCapabilities.Manifest, s_capabilityOptions),
            ["combatTraits"] = JsonSerializer.SerializeToElement(
                new
                {
                    tiers = System.Enum.GetValues<TraitTier>().Select(tier => new
                    {
                        roman = CreatureTraitRules.Roman(tier),
                        strength = CreatureTraitRules.DescribeStrength(tier),
                        defence = CreatureTraitRules.DescribeDefence(tier),
                        agility = CreatureTraitRules.DescribeAgility(tier),
                        magic = CreatureTraitRules.DescribeMagic(tier),
                        tracking = CreatureTraitRules.Tracking(tier),
                    }),
                    deterministicRule = "Elite/boss: Agility III tracking, protected weapon limbs, 50% cutting resistance.",
                    bossAgilityMultiplier = 0.2,
                    bossAgilityTier = 3,
                    bossCuttingDamageMultiplier = 0.5,
                    bossRequiredClickCrystals = new[] { 3, 8 },
                    bossBonusApollonium = 3.5,
                    bossRageComboStep = 30,
                    bossRageDamageBonusPerStepPercent = 16,
                    basicCrystalMaxTier = 4,
                    eliteCrystalMaxTier = 8,
                    bossCrystalMaxTier = 30,
                    lounpaceSelectionChance = 0.7,
                    eliteCrystalDropChance = 0.5,
                }, s_documentOptions),
        };

        // Shape fields are adjusted in place. One shape object serves every table that references
        // the type, so a limit set here applies wherever the type appears.
        var cutting = FindField(
            doc.Shapes["CuttingProfile"].Fields,
            "baseChance");
        cutting.Range = new[] { 0.08, 0.12 };

        var mana = doc.Shapes["CreatureManaProfile"].Fields;
        FindField(mana, "maximum").Range =
            new[] { 0d, 100000d };
        FindField(mana, "regenerationPerSecond").Range =
            new[] { 0d, 10000d };

        // PartSpecJson is the element shape of the creatureSpecs parts array. The size, offset and
        // rotationEuler fields are fixed at three elements each. Unlike rigId and motionStyle,
        // primitive stays lenient.
        var partShape = doc.Shapes["PartSpecJson"];
        var primitive = FindField(partShape.Fields, "primitive");
        primitive.Values = ["capsule", "sphere", "cube", "cylinder", "cone"];
        primitive.Lenient = true;
        var size = FindField(partShape.Fields, "size");
        size.FixedLength = 3;
        // The exact current minimum component. Rounding avoids transporting
        // float artifacts such as 0.009999999776482582 as the editor limit.
        size.Range = [Math.Round(0.01f, 6), 1.5];
        var offset = FindField(partShape.Fields, "offset");
        offset.FixedLength = 3;
        offset.Range = [-1.5, 1.5];
        var rotation = FindField(partShape.Fields, "rotationEuler");
        rotation.FixedLength = 3;
        rotation.Range = [-360, 360];
        FindField(partShape.Fields, "colorOffset").Range = [-120d, 120d];
        FindField(partShape.Fields, "bobAmplitude").Range = [0d, 0.25];
        FindField(partShape.Fields, "wiggleDegrees").Range = [0d, 30d];
        FindField(partShape.Fields, "wigglePhase").Range = [0d, 1d];

        // The pairing constraint is advertised only as a bare true value.
        var build = doc.Tables["buildPieces"];
        build.Constraints = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["buildKitItemIdPairing"] = JsonSerializer.SerializeToElement(true),
        };
    }

    /// <summary>
    /// First throws InvalidOperationException when no field has that exact name, so a renamed DTO
    /// property fails the build here instead of silently losing its constraint or help text.
    /// </summary>
    private static EditorFieldSchema FindField(List<EditorFieldSchema> fields, string name)
    {
        return fields.First(f => f.Name == name);
    }

    private static void ApplyFieldHelp(EditorSchemaDocument doc)
    {
        // Runs after ApplyManualConstraints. Open-ended ranges use int.MaxValue, the largest int,
        // converted to double as the upper bound.
        var objective = doc.Shapes["QuestObjectiveDefinition"].Fields;
        var count = FindField(objective, "count");
        count.Range = [1d, int.MaxValue];
        count.HelpText = "Required number of matching events or items, according to the objective type. Must be positive. Activating this content changes the requirement without inventing recorded progress.";

        var reward = doc.Shapes["QuestRewardDefinition"].Fields;
        var money = FindField(reward, "money");
        money.Range = [0d, int.MaxValue];
        money.HelpText = "Gold credited on a successful quest claim; 0 grants no gold. Activated changes affect future claims, including each newly completed repeatable quest, without retroactive grants.";
        var experience = FindField(reward, "experience");
        experience.Range = [0d, int.MaxValue];
        experience.HelpText = "Experience points granted to the claiming character on a successful quest claim; 0 grants no XP. Activated changes affect future claims, not experience already earned.";

        var creatures = doc.Tables["creatures"];
        var creatureFields = creatures.Fields;
        FindField(creatureFields, "maxHealth").HelpText =
            "Base health points before the spawning system's modifiers. Activated changes affect newly spawned creatures; they do not refill or rewrite an existing creature's health.";
        FindField(creatureFields, "attackDamage").HelpText =
            "Base attack damage before combat, spawn and target-defence modifiers. Final damage can differ. Activated changes affect newly spawned creatures, not attacks already in progress.";
        var carrierChance = FindField(creatureFields, "lootCarrierChance");
        carrierChance.Range = [0, 1];
        carrierChance.HelpText =
            "Chance from 0 to 1 that a newly spawned ordinary creature carries table loot (0.5 = 50%). Each loot entry then rolls independently. Activated changes do not reroll existing creatures; summons and companions do not carry table loot.";
        // LootTableEntry is a shape, so this help text appears wherever that type is used.
        FindField(doc.Shapes["LootTableEntry"].Fields, "weight").HelpText =
            "Independent item chance after the creature's carrier roll, not a relative share of the table (0.25 = 25%). Values above 1 act as 100%; nonpositive or non-finite values are skipped. Activated changes affect newly assigned loot plans, not existing ones.";

        // These two tuning fields get help text only, with no range or value list.
        var tuning = doc.Tables["gameplayTuning"].Fields;
        FindField(tuning, "ordinaryLootContainerRate").HelpText =
            "Compatibility-inactive for current creature loot. Changing this retained value does not change ordinary creature drop chances; use each creature's lootCarrierChance and independent loot-table chances.";
        FindField(tuning, "creatureMaterialAutoCredit").HelpText =
            "Compatibility-inactive for current creature loot. Changing this retained flag does not enable automatic material credit; current creature loot follows its planned item and carried-bag drops.";
    }

    /// <summary>
    /// Each listed table reserves an integer block given as a low/high pair spanning 100 values;
    /// for example, items run from 900100 to 900199. The blocks do not overlap, and tables that are
    /// not listed get no integer block.
    /// </summary>
    private static EditorSampleIdRanges BuildReservedSampleIdRanges() => new()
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
            ["decisionPoints"] = [901100, 901199],
        },
    };

    /// <summary>
    /// Mutable state for a single Build call. It holds the document being filled, whose Shapes
    /// dictionary also serves as the visited set for recursion, the enum lists collected by bare
    /// type name, and one NullabilityInfoContext reused for every property. A new context is
    /// created for each build, so separate builds do not share this state.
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
}
