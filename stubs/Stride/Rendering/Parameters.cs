// Stands in for Stride (Stride.Rendering): shader parameter keys and the collections that hold their values.
namespace Stride.Rendering;

/// <summary>Parameter values by key name, so keys made separately under one name reach the same value.</summary>
public sealed class ParameterCollection
{
    private readonly Dictionary<string, object?> _values = new(StringComparer.Ordinal);

    public void Set<T>(ValueParameterKey<T> parameter, T value) where T : struct => _values[parameter.Name] = value;

    public void Set<T>(ObjectParameterKey<T> parameter, T value) => _values[parameter.Name] = value;

    public T Get<T>(ValueParameterKey<T> parameter) where T : struct
        => _values.TryGetValue(parameter.Name, out var value) && value is T typed ? typed : parameter.DefaultValue;

    public T? Get<T>(ObjectParameterKey<T> parameter)
        => _values.TryGetValue(parameter.Name, out var value) && value is T typed ? typed : default;
}

public abstract class ParameterKey
{
    protected ParameterKey(string? name)
    {
        Name = name ?? string.Empty;
    }

    public string Name { get; internal set; }

    public Type? OwnerType { get; internal set; }
}

public sealed class ValueParameterKey<T> : ParameterKey where T : struct
{
    public ValueParameterKey(string? name)
        : this(name, default)
    {
    }

    internal ValueParameterKey(string? name, T defaultValue)
        : base(name)
    {
        DefaultValue = defaultValue;
    }

    public T DefaultValue { get; }
}

public sealed class ObjectParameterKey<T> : ParameterKey
{
    public ObjectParameterKey(string? name)
        : base(name)
    {
    }
}

public static class ParameterKeys
{
    public static ValueParameterKey<T> NewValue<T>(T defaultValue = default, string? name = null) where T : struct
        => new(name, defaultValue);

    /// <summary>Gives a key its owner, and the name when it has none yet; a named key keeps its own name.</summary>
    public static ParameterKey Merge(ParameterKey key, Type? ownerType, string name)
    {
        ArgumentNullException.ThrowIfNull(key);
        key.OwnerType ??= ownerType;
        if (string.IsNullOrEmpty(key.Name))
        {
            key.Name = name;
        }

        return key;
    }
}
