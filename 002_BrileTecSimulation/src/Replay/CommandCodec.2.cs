using System;
using System.Collections.Generic;
using System.Text.Json;
using BrileTec.Simulation.Input;

namespace BrileTec.Simulation.Replay;

/// <summary>
/// Serializes commands for replay logs. The discriminator is the command's short type
/// name, which must be unique among the concrete ICommand types of the assembly, so a
/// new concrete ICommand round-trips without further registration.
/// </summary>
public sealed class CommandCodec
{
    private static readonly JsonSerializerOptions SerializerOptions = new();

    private readonly Dictionary<string, Type> _typesByName;

    public CommandCodec()
    {
        _typesByName = new Dictionary<string, Type>(StringComparer.Ordinal);
        // Only types in ICommand's own assembly are scanned, so commands defined elsewhere are
        // never registered.
        foreach (var type in typeof(ICommand).Assembly.GetTypes())
        {
            if (type.IsAbstract || type.IsInterface || !typeof(ICommand).IsAssignableFrom(type))
            {
                continue;
            }
            // A duplicate short name fails at construction rather than silently decoding to the
            // wrong type.
            if (!_typesByName.TryAdd(type.Name, type))
            {
                throw new InvalidOperationException(
                    $"Duplicate command type name '{type.Name}' ({type.FullName} vs " +
                    $"{_typesByName[type.Name].FullName}); the replay log discriminator requires unique short names.");
            }
        }
    }

    public IReadOnlyCollection<Type> RegisteredTypes => _typesByName.Values;

    public string GetTypeName(ICommand command)
    {
        string name = command.GetType().Name;
        if (!_typesByName.ContainsKey(name))
        {
            throw new InvalidOperationException($"Command type '{command.GetType().FullName}' is not registered (not in the Simulation assembly?).");
        }
        return name;
    }

    /// <summary>
    /// Serializing with the runtime type keeps the concrete fields. Serializing as ICommand would
    /// drop them.
    /// </summary>
    public JsonElement EncodePayload(ICommand command) => JsonSerializer.SerializeToElement(command, command.GetType(), SerializerOptions);

    /// <exception cref="InvalidOperationException">Unknown type name or malformed payload -- a replay log is contract data, not best-effort input.</exception>
    public ICommand Decode(string typeName, JsonElement payload)
    {
        if (!_typesByName.TryGetValue(typeName, out var type))
        {
            throw new InvalidOperationException($"Unknown command type '{typeName}' in replay log.");
        }
        // A JSON null payload throws rather than returning a null command.
        return (ICommand)(JsonSerializer.Deserialize(payload, type, SerializerOptions)
            ?? throw new InvalidOperationException($"Command payload for '{typeName}' deserialized to null."));
    }
}
