/*
 * Mutable object model of a content editor's schema. A document holds version numbers, tables,
 * reusable shapes, enums and optional reserved sample ID ranges. Tables and shapes each hold a
 * list of field schemas. A field can nest another field schema as its items or value type, and it
 * can describe references through a fixed reference or a switch of cases.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BrileTec.Shared.GameData.EditorSchema;

public sealed class EditorSchemaDocument
{
    public int SchemaFormatVersion { get; set; }
    public int ContentProtocolVersion { get; set; }
    public int ContentSchemaVersion { get; set; }
    /// <summary>
    /// Tables, Shapes and Enums compare keys ordinally, so names are case-sensitive and do not
    /// depend on culture.
    /// </summary>
    public Dictionary<string, EditorTableSchema> Tables { get; } = new(System.StringComparer.Ordinal);
    public Dictionary<string, EditorShapeSchema> Shapes { get; } = new(System.StringComparer.Ordinal);
    public Dictionary<string, string[]> Enums { get; } = new(System.StringComparer.Ordinal);
    public EditorSampleIdRanges? ReservedSampleIdRanges { get; set; }
}

public sealed class EditorTableSchema
{
    /// <summary>
    /// When a schema does not set an ID field name, this defaults to "id".
    /// </summary>
    public string IdField { get; set; } = "id";
    public string? DisplayNameField { get; set; }
    public List<EditorFieldSchema> Fields { get; } = new();
    /// <summary>
    /// Constraints are kept as raw JsonElement values, so whoever reads them decides what they
    /// mean.
    /// </summary>
    public Dictionary<string, JsonElement>? Constraints { get; set; }
}

public sealed class EditorShapeSchema
{
    public List<EditorFieldSchema> Fields { get; } = new();
}

public sealed class EditorFieldSchema
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = "string";
    /// <summary>
    /// Each nullable bool here separates a setting that was never given (null) from an explicit
    /// false.
    /// </summary>
    public bool? Required { get; set; }
    public bool? Nullable { get; set; }
    public JsonElement? Default { get; set; }
    public string? HelpText { get; set; }
    public string? Enum { get; set; }
    public string[]? Values { get; set; }
    public bool? Lenient { get; set; }
    public bool? Flags { get; set; }
    /// <summary>
    /// Items and ValueType each hold a further field schema, so field definitions can nest to any
    /// depth.
    /// </summary>
    public EditorFieldSchema? Items { get; set; }
    public EditorFieldSchema? ValueType { get; set; }
    public string? Shape { get; set; }
    public EditorRefSchema? Ref { get; set; }
    public EditorRefSwitchSchema? RefSwitch { get; set; }
    public int? FixedLength { get; set; }
    public int? MaxItems { get; set; }
    public double[]? Range { get; set; }
}

public sealed class EditorRefSchema
{
    public string? Table { get; set; }
    public int[]? Range { get; set; }
    public bool? PlainNumber { get; set; }
    public bool? ZeroMeansNone { get; set; }
    public bool? Enforced { get; set; }
}

public sealed class EditorRefSwitchSchema
{
    public string On { get; set; } = string.Empty;
    public Dictionary<string, EditorRefSchema> Cases { get; set; } = new(System.StringComparer.Ordinal);
}

public sealed class EditorSampleIdRanges
{
    /// <summary>
    /// Sample string IDs default to the "sample_" prefix, and IntRanges keys are compared
    /// ordinally.
    /// </summary>
    public string StringIdPrefix { get; set; } = "sample_";
    public Dictionary<string, int[]> IntRanges { get; set; } = new(System.StringComparer.Ordinal);
}
