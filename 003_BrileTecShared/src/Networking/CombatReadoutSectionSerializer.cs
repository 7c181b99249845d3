/*
 * Encodes an ActorCombatReadout as a one-byte version tag followed by its System.Text.Json UTF-8
 * form, and decodes it back. Both directions run the same Validate checks, so a readout that the
 * reader would reject is refused before it is sent.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using BrileTec.Shared.UI;

namespace BrileTec.Shared.Networking;

public static class CombatReadoutSectionSerializer
{
    public const byte Version = 1;
    public const int MaximumPayloadBytes = 64 * 1024;

    public static byte[] ToBytes(ActorCombatReadout readout)
    {
        Validate(readout);
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(readout);
        // The version byte adds one to the length, so rejecting json of MaximumPayloadBytes or
        // more keeps the whole payload within the limit FromBytes accepts; 65535 JSON bytes give a
        // 65536-byte payload, which still passes.
        if (json.Length >= MaximumPayloadBytes)
            throw new InvalidDataException("Combat readout is too large.");
        var result = new byte[json.Length + 1];
        result[0] = Version;
        json.CopyTo(result, 1);
        return result;
    }

    public static ActorCombatReadout FromBytes(System.ReadOnlySpan<byte> payload)
    {
        // Two bytes is the floor: one version byte plus at least one JSON byte.
        if (payload.Length < 2 || payload.Length > MaximumPayloadBytes || payload[0] != Version)
            throw new InvalidDataException("Unsupported combat readout payload.");
        var readout = JsonSerializer.Deserialize<ActorCombatReadout>(payload[1..])
            ?? throw new InvalidDataException("Unsupported combat readout payload.");
        Validate(readout);
        return readout!;
    }

    private static void Validate(ActorCombatReadout? r)
    {
        if (r == null) return;
        // Skills are capped at five, each with a hotbar slot from 0 to 4 and the readout's own
        // Tick. Targets are capped at 256. Distances must be finite and non-negative, while
        // HealthRatio need only be finite.
        if (r.ActorId <= 0 || r.TicksPerSecond <= 0 || r.RuleRevision < 0
            || !float.IsFinite(r.MoveSpeed) || r.MoveSpeed < 0f || r.Skills.Count > 5
            || r.Targets.Count > 256
            || r.Skills.Any(s => s.Tick != r.Tick || s.HotbarSlot < 0 || s.HotbarSlot >= 5)
            || r.Targets.Any(t => t.EntityId <= 0 || !float.IsFinite(t.Distance) || t.Distance < 0f || !float.IsFinite(t.HealthRatio)))
            throw new InvalidDataException("Invalid combat readout values.");
    }
}
