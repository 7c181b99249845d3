/*
 * Converts simulation commands to and from a short type name plus a JSON payload for the replay
 * log. A static name-to-type dictionary, built once from SimulationCommandCatalog.Types and keyed
 * by unqualified type name, is shared by all instances. Encoding pairs GetTypeName with
 * EncodePayload, and Decode reverses the pair, so a name is only resolved if it is in the
 * catalogue. ConversationGuardedInputCommand is handled specially: its inner command is stored as
 * a nested payload with its own type name, and on decode it is rebuilt recursively and passed to
 * the constructor.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BrileTec.Simulation.Input;

namespace BrileTec.Simulation.Replay;

/// <summary>Round-trips command objects through the fixed catalogue without type-name based attacker-controlled construction.</summary>
public sealed class CommandCodec
{
    private static readonly JsonSerializerOptions SerializerOptions = new();
    /// <summary>
    /// Built during static initialisation, so a duplicate name in the catalogue throws on first use
    /// of the class and leaves it unusable.
    /// </summary>
    private static readonly Dictionary<string, Type> s_typesByName = IndexCatalog();

    public IReadOnlyCollection<Type> RegisteredTypes => s_typesByName.Values;

    public string GetTypeName(ICommand command)
    {
        string name = command.GetType().Name;
        // The identity check rejects a type whose short name matches a catalogued type but which
        // lives elsewhere, such as a same-named class in another namespace.
        if (!s_typesByName.TryGetValue(name, out Type registered) || registered != command.GetType())
            throw new InvalidOperationException($"Command type '{command.GetType().FullName}' is not listed in SimulationCommandCatalog.");
        return name;
    }

    private static Dictionary<string,Type> IndexCatalog()
    {
        // Ordinal comparison makes lookups case-sensitive and independent of culture.
        var result = new Dictionary<string,Type>(StringComparer.Ordinal);
        foreach (Type type in SimulationCommandCatalog.Types)
            if (!result.TryAdd(type.Name,type))
                throw new InvalidOperationException($"Duplicate command type name '{type.Name}' ({type.FullName} vs {result[type.Name].FullName}).");
        return result;
    }

    public JsonElement EncodePayload(ICommand command)
    {
        if (command is ConversationGuardedInputCommand guarded)
        {
            // The inner command is written as its own payload under its short type name so Decode
            // can resolve it through the catalogue; a null inner gives null for both fields.
            return JsonSerializer.SerializeToElement(new
            {
                guarded.ActorId,
                guarded.AgentKey,
                guarded.Generation,
                guarded.MessageId,
                InnerType = guarded.Inner?.GetType().Name,
                Inner = guarded.Inner is null ? (JsonElement?)null : EncodePayload(guarded.Inner)
            }, SerializerOptions);
        }
        // Passing the runtime type makes the serializer write the concrete command's properties
        // rather than only those of ICommand.
        return JsonSerializer.SerializeToElement(command, command.GetType(), SerializerOptions);
    }

    public ICommand Decode(string typeName, JsonElement payload)
    {
        if (!s_typesByName.TryGetValue(typeName, out Type type))
            throw new InvalidOperationException($"Unknown command type '{typeName}' in replay log.");
        if (type == typeof(ConversationGuardedInputCommand))
        {
            // A missing property makes GetProperty throw; a JSON null InnerType yields a guard
            // with a null inner command.
            string innerType = payload.GetProperty("InnerType").GetString();
            // Rejecting a guard inside a guard limits the recursion to one level.
            if (innerType == nameof(ConversationGuardedInputCommand)) throw new InvalidOperationException("Nested conversation guard.");
            ICommand inner = innerType is null ? null : Decode(innerType, payload.GetProperty("Inner"));
            return new ConversationGuardedInputCommand(inner, payload.GetProperty("ActorId").GetInt32(),
                payload.GetProperty("AgentKey").GetString(), payload.GetProperty("Generation").GetInt64(), payload.GetProperty("MessageId").GetString());
        }
        // A payload that is JSON null deserializes to null and is rejected.
        object command = JsonSerializer.Deserialize(payload, type, SerializerOptions)
                         ?? throw new InvalidOperationException($"Command payload for '{typeName}' deserialized to null.");
        return (ICommand)command;
    }
}
