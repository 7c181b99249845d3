/*
 * Carries one runtime test command and its result. ToBytes serializes a command to UTF-8 JSON and
 * FromBytes parses it back, both with the shared compact options, so sender and receiver must use
 * the same options.
 */
using System;
using System.IO;
using System.Text.Json;

namespace BrileTec.Shared.Testing;

/// <summary>
/// Fields an operation does not use keep their defaults: Rank defaults to 1, every other numeric
/// field to 0.
/// </summary>
public sealed record RuntimeAuthorityCommand(
    int PlayerId,
    RuntimeAuthorityOperation Operation,
    int ArenaIndex = 0,
    float X = 0,
    float Z = 0,
    float FacingYaw = 0,
    bool RequiresAlive = false,
    int TargetCreatureTemplateId = 0,
    float TargetHealth = 0,
    int Count = 0,
    string? ReviewSessionId = null,
    int ReviewItemTemplateId = 0,
    bool ReviewInspect = false,
    int SkillId = 0,
    int Rank = 1,
    int HotbarSlot = 0,
    bool ReviewStationary = false,
    int ObservationTicks = 0,
    int QuestId = 0,
    int NpcId = 0)
{
    public byte[] ToBytes() => JsonSerializer.SerializeToUtf8Bytes(this, RuntimeTestJson.CompactSerializerOptions);

    public static RuntimeAuthorityCommand FromBytes(ReadOnlySpan<byte> payload)
    {
        try
        {
            // A JSON null literal deserializes to null and is reported as an empty payload.
            return JsonSerializer.Deserialize<RuntimeAuthorityCommand>(payload, RuntimeTestJson.CompactSerializerOptions)
                ?? throw new InvalidDataException("Runtime authority command payload is empty.");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // JSON and unsupported-type failures are rewrapped as InvalidDataException, with the
            // original kept as the inner exception.
            throw new InvalidDataException("Runtime authority command payload is invalid JSON.", ex);
        }
    }
}

public sealed record RuntimeAuthorityCommandResult(
    bool Accepted,
    string Message,
    int Tick,
    int PlayerId,
    int ArenaIndex,
    float X,
    float Z);
