/*
 * Frames a combat readout as one version byte followed by its UTF-8 JSON. Fields are validated
 * both before encoding and after decoding, and out-of-range values throw InvalidDataException on
 * either side.
 */
using System;
using System.IO;
using BrileTec.Shared.UI;

namespace BrileTec.Shared.Networking;

/// <summary>Versioned, bounded combat readout section payload.</summary>
public static class CombatReadoutSectionSerializer
{
    public const byte Version = 1;
    /// <summary>Maximum encoded section payload bytes.</summary>
    public const int MaximumPayloadBytes = 65_536;

    public static byte[] ToBytes(ActorCombatReadout readout)
    {
        Validate(readout);
        byte[]? body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(readout);
        // Using >= leaves room for the version byte. A 65,535-byte body gives a 65,536-byte
        // payload that FromBytes still accepts, while a 65,536-byte body is refused.
        if (body.Length >= MaximumPayloadBytes)
            throw new InvalidDataException("Combat readout is too large.");
        var payload = new byte[body.Length + 1];
        payload[0] = Version;
        body.CopyTo(payload.AsSpan(1));
        return payload;
    }

    /// <summary>Validates the readout fields after decoding.</summary>
    public static ActorCombatReadout FromBytes(ReadOnlySpan<byte> payload)
    {
        // A version byte with an empty body holds no JSON value, so two bytes is the minimum.
        if (payload.Length < 2 || payload.Length > MaximumPayloadBytes
            || payload[0] != Version)
            throw new InvalidDataException("Unsupported combat readout payload.");
        // The JSON literal null deserializes to a null readout and is rejected here.
        ActorCombatReadout? readout = System.Text.Json.JsonSerializer
            .Deserialize<ActorCombatReadout>(payload[1..])
            ?? throw new InvalidDataException("Invalid combat readout values.");
        Validate(readout);
        return readout!;
    }

    private static void Validate(ActorCombatReadout? r)
    {
        // A null readout passes validation; FromBytes rejects a JSON null body before calling this.
        if (r == null) return;
        // Each skill must carry the readout's own Tick and use a hotbar slot from 0 to 4. Target
        // health ratios only need to be finite, so negative values pass.
        if (r.ActorId <= 0 || r.TicksPerSecond <= 0 || r.RuleRevision < 0
            || !float.IsFinite(r.MoveSpeed) || r.MoveSpeed < 0 || r.Skills.Count > 5
            || r.Targets.Count > 256
            || System.Linq.Enumerable.Any(r.Skills, s => s.Tick != r.Tick
                || s.HotbarSlot is < 0 or >= 5)
            || System.Linq.Enumerable.Any(r.Targets, t => t.EntityId <= 0
                || !float.IsFinite(t.Distance) || t.Distance < 0
                || !float.IsFinite(t.HealthRatio)))
            throw new InvalidDataException("Invalid combat readout values.");
    }
}
