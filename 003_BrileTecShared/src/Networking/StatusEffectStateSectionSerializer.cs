using System.Buffers.Binary;
using BrileTec.Shared.Contracts.Snapshot;
using BrileTec.Shared.Networking;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Encodes a <see cref="StatusEffectStateSnapshot"/> as the little-endian bytes expected by
/// the <c>SnapshotSectionType.StatusEffectState</c> section.
///
/// Wire format:
///   int32             entryCount
///   For each entry:
///     int32           entityId
///     uint8           activeCount
///     uint8           effectCount (capped at 8)
///     For each effect: 5 bytes — type(u8), remainingTicks(u16), magnitudeCenti(u8), stacks(u8)
/// </summary>
public static class StatusEffectStateSectionSerializer
{
    private const int MaxEffectsPerEntity = 8;

    /// <summary>
    /// The payload is sized exactly in a first pass and then filled in a second pass. Every entry
    /// takes 6 bytes and every effect takes 5. For example, two entries with 3 and 10 effects (the
    /// second capped at 8) need 4 + (6 + 15) + (6 + 40) = 71 bytes. Effects beyond the eighth are
    /// dropped silently.
    /// </summary>
    public static byte[] ToBytes(StatusEffectStateSnapshot? snapshot)
    {
        var effective = snapshot ?? StatusEffectStateSnapshot.Empty;
        var entries = effective.Entries ?? Array.Empty<StatusEffectEntrySnapshot>();

        var size = sizeof(int);
        for (var i = 0; i < entries.Count; i++)
        {
            // Entries are assumed non-null here, and null Effects count as empty, as the write
            // loop below substitutes empty lists for them; both must agree on the count.
            var effectCount = Math.Min(entries[i].Effects?.Count ?? 0, MaxEffectsPerEntity);
            size += sizeof(int) + 2; // entityId + activeCount + effectCount
            size += effectCount * (sizeof(byte) + sizeof(ushort) + sizeof(byte) + sizeof(byte));
        }

        var payload = new byte[size];
        var span = payload.AsSpan();
        var offset = 0;
        // The count written is every entry in the list, even those whose effects were truncated.
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), entries.Count);
        offset += 4;

        for (var i = 0; i < entries.Count; i++)
        {
            var entry = entries[i];
            var effects = entry.Effects ?? Array.Empty<ActiveEffectSummary>();
            var effectCount = Math.Min(effects.Count, MaxEffectsPerEntity);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), entry.EntityId);
            offset += 4;
            // ActiveCount is written as given; it is not tied to the number of effect records that
            // follow.
            span[offset++] = entry.ActiveCount;
            span[offset++] = (byte)effectCount;

            for (var j = 0; j < effectCount; j++)
            {
                var effect = effects[j];
                span[offset++] = effect.Type;
                BinaryPrimitives.WriteUInt16LittleEndian(span.Slice(offset, 2), effect.RemainingTicks);
                offset += 2;
                span[offset++] = effect.MagnitudeCenti;
                // A stack count of 0 goes on the wire as 1. FromBytes does not reverse this, so a
                // round trip turns 0 into 1.
                span[offset++] = effect.StackCount == 0 ? (byte)1 : effect.StackCount;
            }
        }

        return payload;
    }

    /// <summary>
    /// Reverses ToBytes and rejects negative counts, declared sizes that exceed the data, more than
    /// 8 effects per entry, and trailing bytes. Stack counts are taken exactly as read.
    /// </summary>
    public static StatusEffectStateSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        var offset = 0;
        ProtocolBinaryIO.EnsureRemaining(data, offset, 4, "status-effect header");
        var count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;

        if (count < 0)
        {
            throw new InvalidDataException("StatusEffectState payload has negative entry count.");
        }

        // Every entry needs at least 6 bytes, so an impossible count is rejected before any array
        // is allocated. For example, 16 bytes of data leave 12 after the header and allow at most
        // 2 entries.
        if (count > (data.Length - offset) / (sizeof(int) + 2))
        {
            throw new InvalidDataException(
                $"StatusEffectState payload declares {count} entries, exceeding the remaining payload length.");
        }

        // An empty payload still has to end right after the 4-byte header. When it does, the
        // shared Empty instance is returned.
        if (count == 0)
        {
            if (offset != data.Length)
            {
                throw new InvalidDataException("StatusEffectState payload has trailing bytes.");
            }

            return StatusEffectStateSnapshot.Empty;
        }

        var entries = new StatusEffectEntrySnapshot[count];
        for (var i = 0; i < count; i++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, 4 + 2, $"statusEntry[{i}]");
            var entityId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var activeCount = data[offset++];
            var effectCount = data[offset++];
            // This mirrors the cap applied by ToBytes, so a well-formed payload never trips it.
            if (effectCount > MaxEffectsPerEntity)
            {
                throw new InvalidDataException(
                    $"StatusEffectState entry {i} declares {effectCount} effects, exceeding the wire cap.");
            }

            var effects = effectCount == 0
                ? Array.Empty<ActiveEffectSummary>()
                : new ActiveEffectSummary[effectCount];
            for (var j = 0; j < effectCount; j++)
            {
                ProtocolBinaryIO.EnsureRemaining(data, offset, 5, $"statusEffect[{i}:{j}]");
                var type = data[offset++];
                var remainingTicks = BinaryPrimitives.ReadUInt16LittleEndian(data.Slice(offset, 2));
                offset += 2;
                var magnitudeCenti = data[offset++];
                var stacks = data[offset++];
                effects[j] = new ActiveEffectSummary(type, remainingTicks, magnitudeCenti, stacks);
            }

            entries[i] = new StatusEffectEntrySnapshot(entityId, activeCount, effects);
        }

        // Effect records are not counted ahead of time, so leftover bytes can only be detected
        // once every entry has been read.
        if (offset != data.Length)
        {
            throw new InvalidDataException("StatusEffectState payload has trailing bytes.");
        }

        return new StatusEffectStateSnapshot(entries);
    }
}
