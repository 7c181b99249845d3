using System.Text.Json;

namespace BrileTec.Shared.GameData.EditorSchema;

/// <summary>
/// Exportable editor schema contract: tables, their fields, shared object shapes and enum
/// vocabularies, so a data editor can work without hardcoded game tables or fields.
/// </summary>
public sealed class EditorSchemaDocument
{
    public int SchemaFormatVersion { get; set; }
    public int ContentProtocolVersion { get; set; }
    public int ContentSchemaVersion { get; set; }
    /// <summary>
    /// Build always assigns this; a document created any other way starts with null here.
    /// </summary>
    public EditorSampleIdRanges ReservedSampleIdRanges { get; set; } = null!;
    public Dictionary<string, EditorTableSchema> Tables { get; } =
        new(StringComparer.Ordinal);
    public Dictionary<string, EditorShapeSchema> Shapes { get; } =
        new(StringComparer.Ordinal);
    public Dictionary<string, string[]> Enums { get; } =
        new(StringComparer.Ordinal);
}

public sealed class EditorTableSchema
{
    /// <summary>
    /// Build overwrites this default with the id field from the content contract.
    /// </summary>
    public string IdField { get; set; } = "id";

    /// <summary>Editor display-name field (null = none).</summary>
    public string? DisplayNameField { get; set; }

    public List<EditorFieldSchema> Fields { get; } = [];

    /// <summary>Extra rules without a field home.</summary>
    public Dictionary<string, JsonElement>? Constraints { get; set; }
}

public sealed class EditorShapeSchema
{
    public List<EditorFieldSchema> Fields { get; } = [];
}

/// <summary>Structured type descriptor for one exposed record field (recursive for arrays/maps).</summary>
public sealed class EditorFieldSchema
{
    public string Name { get; set; } = string.Empty;

    /// <summary>string | int | float | bool | enum | array | map | json | object</summary>
    public string Type { get; set; } = "string";

    /// <summary>True = the key is required; unset = optional.</summary>
    public bool? Required { get; set; }

    /// <summary>Default value of the field.</summary>
    public JsonElement? Default { get; set; }

    /// <summary>Enum name for type enum.</summary>
    public string? Enum { get; set; }

    /// <summary>Explicit value vocabulary.</summary>
    public string[]? Values { get; set; }

    /// <summary>Whether unknown values are tolerated.</summary>
    public bool? Lenient { get; set; }

    /// <summary>Flags enum.</summary>
    public bool? Flags { get; set; }

    /// <summary>
    /// Set only for type "array"; the item descriptor is named "[]".
    /// </summary>
    public EditorFieldSchema? Items { get; set; }
    /// <summary>
    /// Set only for type "map"; keys are always strings, and the value descriptor is named "{}".
    /// </summary>
    public EditorFieldSchema? ValueType { get; set; }

    /// <summary>Shape name (type object/json) – Shapes lookup key.</summary>
    public string? Shape { get; set; }

    /// <summary>Reference target of an id-bearing value (derived from the foreign-key contract).</summary>
    public EditorRefSchema? Ref { get; set; }

    /// <summary>Switched reference: resolves by a sibling switch field.</summary>
    public EditorRefSwitchSchema? RefSwitch { get; set; }

    /// <summary>Required array length.</summary>
    public int? FixedLength { get; set; }

    /// <summary>Maximum array length.</summary>
    public int? MaxItems { get; set; }

    /// <summary>Inclusive numeric domain [min, max].</summary>
    public double[]? Range { get; set; }
}

/// <summary>Generic reference attribute: value must resolve to an id of the target table.</summary>
public sealed class EditorRefSchema
{
    public string? Table { get; set; }

    /// <summary>Numeric domain [min, max] of the reference.</summary>
    public int[]? Range { get; set; }

    /// <summary>Plain numeric value.</summary>
    public bool? PlainNumber { get; set; }

    /// <summary>0 means no reference.</summary>
    public bool? ZeroMeansNone { get; set; }

    /// <summary>False when the validator does not enforce the reference; absent otherwise.</summary>
    public bool? Enforced { get; set; }
}

/// <summary>Switched reference: the target is chosen by a case of the switch field.</summary>
public sealed class EditorRefSwitchSchema
{
    /// <summary>Discriminator field name.</summary>
    public string On { get; set; } = string.Empty;

    /// <summary>Discriminator value -> reference target.</summary>
    public Dictionary<string, EditorRefSchema> Cases { get; set; } =
        new(StringComparer.Ordinal);
}

/// <summary>Id ranges reserved for sample records.</summary>
public sealed class EditorSampleIdRanges
{
    /// <summary>Prefix of sample string ids.</summary>
    public string StringIdPrefix { get; set; } = "sample_";

    /// <summary>Inclusive [min, max] numeric id range per table.</summary>
    public Dictionary<string, int[]> IntRanges { get; set; } =
        new(StringComparer.Ordinal);
}
