/*
 * Defines parameter schemas and values and binds one against the other. A definition gives a name,
 * type, default and optional range, while a value is a tagged union in which only the field
 * matching Type carries data. Bind walks the schema, takes each override or else the default,
 * rejects type mismatches, clamps Float and Int values to the definition's range, and wraps the
 * result in a case-insensitive VfxParameterBinding.
 */
namespace StrideVfxForge.Core;

public sealed class VfxParameterDefinition
{
    public required string Name { get; init; }
    public VfxParameterType Type { get; init; }
    /// <summary>
    /// The default is a Float value, so a definition of any other type needs an explicit
    /// DefaultValue, or an override of its type, or Bind throws on the type check.
    /// </summary>
    public VfxParameterValue DefaultValue { get; init; } = VfxParameterValue.Float(0f);
    public float? Min { get; init; }
    public float? Max { get; init; }
    public string? Description { get; init; }
}

public sealed class VfxParameterValue
{
    public VfxParameterType Type { get; init; }
    public float FloatValue { get; init; }
    public int IntValue { get; init; }
    public bool BoolValue { get; init; }
    public VfxVec2 Vector2Value { get; init; }
    public VfxVec3 Vector3Value { get; init; }
    public VfxColor ColorValue { get; init; }
    public string? StringValue { get; init; }

    public static VfxParameterValue Float(float value) => new() { Type = VfxParameterType.Float, FloatValue = value };
    public static VfxParameterValue Int(int value) => new() { Type = VfxParameterType.Int, IntValue = value };
    public static VfxParameterValue Bool(bool value) => new() { Type = VfxParameterType.Bool, BoolValue = value };
    public static VfxParameterValue Vector2(VfxVec2 value) => new() { Type = VfxParameterType.Vector2, Vector2Value = value };
    public static VfxParameterValue Vector3(VfxVec3 value) => new() { Type = VfxParameterType.Vector3, Vector3Value = value };
    /// <summary>
    /// Color values are passed through Clamp on creation, while the other factories store their
    /// input as given.
    /// </summary>
    public static VfxParameterValue Color(VfxColor value) => new() { Type = VfxParameterType.Color, ColorValue = value.Clamp() };
    public static VfxParameterValue String(string value) => new() { Type = VfxParameterType.String, StringValue = value };
}

public sealed class VfxParameterBinding
{
    /// <summary>
    /// The dictionary passed to the constructor is kept by reference, not copied.
    /// </summary>
    private readonly Dictionary<string, VfxParameterValue> _values;

    public VfxParameterBinding(Dictionary<string, VfxParameterValue> values)
    {
        _values = values;
    }

    public IReadOnlyDictionary<string, VfxParameterValue> Values => _values;

    /// <summary>
    /// Throws KeyNotFoundException for a name not in the binding; TryGetValue is the non-throwing
    /// form.
    /// </summary>
    public VfxParameterValue this[string name] => _values[name];

    public bool TryGetValue(string name, out VfxParameterValue value) => _values.TryGetValue(name, out value!);
}

public static class VfxParameterBinder
{
    public static VfxParameterBinding Bind(
        IEnumerable<VfxParameterDefinition> schema,
        IReadOnlyDictionary<string, VfxParameterValue>? overrides = null)
    {
        ArgumentNullException.ThrowIfNull(schema);
        var output = new Dictionary<string, VfxParameterValue>(StringComparer.OrdinalIgnoreCase);

        foreach (var definition in schema)
        {
            if (string.IsNullOrWhiteSpace(definition.Name))
                throw new VfxSpecException("Parameter names cannot be empty.");

            // Override keys absent from the schema are ignored; whether this lookup ignores case
            // depends on the dictionary the caller passes.
            var value = overrides is not null && overrides.TryGetValue(definition.Name, out var overridden)
                ? overridden
                : definition.DefaultValue;

            // Types must match exactly: an Int override for a Float parameter throws rather than
            // being converted.
            if (value.Type != definition.Type)
                throw new VfxSpecException($"Parameter '{definition.Name}' expected {definition.Type} but got {value.Type}.");

            // A later definition whose name equals an earlier one ignoring case overwrites it.
            output[definition.Name] = ClampScalarIfNeeded(definition, value);
        }

        return new VfxParameterBinding(output);
    }

    private static VfxParameterValue ClampScalarIfNeeded(VfxParameterDefinition definition, VfxParameterValue value)
    {
        switch (definition.Type)
        {
            case VfxParameterType.Float:
            {
                float min = definition.Min ?? float.NegativeInfinity;
                float max = definition.Max ?? float.PositiveInfinity;
                float clamped = Math.Clamp(value.FloatValue, min, max);
                // The original instance is returned when nothing changed; 7 with Max 5 becomes a
                // new Float(5).
                return clamped == value.FloatValue ? value : VfxParameterValue.Float(clamped);
            }
            case VfxParameterType.Int:
            {
                // Float bounds are rounded to the nearest integer with ties to even, so Min 0.6
                // becomes 1 and Max 2.5 becomes 2. Math.Clamp throws if the rounded min exceeds
                // the rounded max.
                int min = definition.Min.HasValue ? (int)MathF.Round(definition.Min.Value) : int.MinValue;
                int max = definition.Max.HasValue ? (int)MathF.Round(definition.Max.Value) : int.MaxValue;
                int clamped = Math.Clamp(value.IntValue, min, max);
                return clamped == value.IntValue ? value : VfxParameterValue.Int(clamped);
            }
            default:
                return value;
        }
    }
}

/// <summary>
/// Raised by Bind for bad parameters and by Closure for missing or invalid pack dependencies.
/// </summary>
public sealed class VfxSpecException : Exception
{
    public VfxSpecException(string message) : base(message)
    {
    }
}
