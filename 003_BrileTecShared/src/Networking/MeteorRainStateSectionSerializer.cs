/*
 * Encodes a list of meteor rain entries as a fixed-width little-endian section and decodes it
 * back. Both directions apply the same checks. ToBytes sorts and checks the entries, sizes the
 * buffer from the count, then writes each entry field by field. FromBytes checks the header count
 * and the exact total length before reading entries in the same field order. Both paths reject
 * repeated instance ids and call ValidateEntry on every entry. The read path rewraps those errors
 * as InvalidDataException, so callers of the decoder see one exception type for bad input.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrileTec.Shared.Networking;

public static class MeteorRainStateSectionSerializer
{
    /// <summary>
    /// Upper bound on entries in one section. It is enforced on write before any bytes are
    /// produced, and on read before the array is allocated.
    /// </summary>
    public const int MaxStates = 256;
    /// <summary>
    /// Largest radius ValidateEntry accepts. The lower bound at zero is exclusive, so valid radii
    /// lie in (0, 64].
    /// </summary>
    public const float MaxImpactRadius = 64f;
    private const int HeaderSize = sizeof(int);
    /// <summary>
    /// Five ints, three floats and one rank byte give 33 bytes per entry. Two entries therefore
    /// take 4 + 2 * 33 = 70 bytes including the header.
    /// </summary>
    private const int EntrySize = sizeof(int) * 5 + sizeof(float) * 3 + sizeof(byte);

    public static byte[] ToBytes(MeteorRainStateSnapshot snapshot)
    {
        // A null snapshot or a null state list encodes as zero entries. Sorting by caster, then by
        // instance id, makes the output depend only on the set of entries, not on the order they
        // were supplied in.
        MeteorRainStateEntrySnapshot[] states = (snapshot?.States ?? Array.Empty<MeteorRainStateEntrySnapshot>())
            .OrderBy(static state => state.CasterEntityId)
            .ThenBy(static state => state.InstanceId)
            .ToArray();
        if (states.Length > MaxStates)
        {
            throw new InvalidOperationException($"MeteorRainState cannot contain more than {MaxStates} entries.");
        }

        HashSet<int> instanceIds = new();
        for (int i = 0; i < states.Length; i++)
        {
            if (!instanceIds.Add(states[i].InstanceId))
            {
                throw new InvalidOperationException("MeteorRainState instance ids must be unique.");
            }

            ValidateEntry(states[i]);
        }

        // Every entry is fixed width, so the exact size is known from the count alone.
        byte[] bytes = new byte[HeaderSize + (states.Length * EntrySize)];
        Span<byte> data = bytes;
        int offset = 0;
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, sizeof(int)), states.Length);
        offset += sizeof(int);
        for (int i = 0; i < states.Length; i++)
        {
            MeteorRainStateEntrySnapshot state = states[i];
            WriteInt32(data, ref offset, state.InstanceId);
            WriteInt32(data, ref offset, state.CasterEntityId);
            WriteInt32(data, ref offset, state.SkillId);
            // Rank is written as a single byte between SkillId and ImpactTick. ValidateEntry has
            // already limited it to 1..4, so the checked cast cannot overflow here.
            data[offset++] = checked((byte)state.Rank);
            WriteInt32(data, ref offset, state.ImpactTick);
            WriteSingle(data, ref offset, state.ImpactX);
            WriteSingle(data, ref offset, state.ImpactZ);
            WriteSingle(data, ref offset, state.ImpactRadius);
            WriteInt32(data, ref offset, state.ExpiryTick);
        }
        return bytes;
    }

    public static MeteorRainStateSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
        {
            throw new InvalidDataException("MeteorRainState payload too short.");
        }

        int offset = 0;
        int count = ReadInt32(data, ref offset);
        if (count < 0 || count > MaxStates)
        {
            throw new InvalidDataException("MeteorRainState entry count is out of range.");
        }
        // The payload must be exactly the header plus count entries; extra and missing bytes are
        // both rejected. For example, count 1 needs exactly 37 bytes.
        if (data.Length != HeaderSize + (count * EntrySize))
        {
            throw new InvalidDataException("MeteorRainState payload length does not match its entry count.");
        }

        MeteorRainStateEntrySnapshot[] states = new MeteorRainStateEntrySnapshot[count];
        HashSet<int> instanceIds = new();
        for (int i = 0; i < count; i++)
        {
            int instanceId = ReadInt32(data, ref offset);
            int casterEntityId = ReadInt32(data, ref offset);
            int skillId = ReadInt32(data, ref offset);
            int rank = data[offset++];
            int impactTick = ReadInt32(data, ref offset);
            float impactX = ReadSingle(data, ref offset);
            float impactZ = ReadSingle(data, ref offset);
            float impactRadius = ReadSingle(data, ref offset);
            int expiryTick = ReadInt32(data, ref offset);
            MeteorRainStateEntrySnapshot state = new(
                instanceId,
                casterEntityId,
                skillId,
                rank,
                impactTick,
                impactX,
                impactZ,
                impactRadius,
                expiryTick);
            // Reuses the duplicate and range checks from the write path. Their
            // InvalidOperationException is rewrapped below, so decoding failures surface as
            // InvalidDataException with the original as the inner exception.
            try
            {
                if (!instanceIds.Add(instanceId))
                {
                    throw new InvalidOperationException("MeteorRainState instance ids must be unique.");
                }

                ValidateEntry(state);
            }
            catch (InvalidOperationException exception)
            {
                throw new InvalidDataException(exception.Message, exception);
            }
            states[i] = state;
        }

        // Zero entries return the shared Empty snapshot instead of a new one.
        return states.Length == 0 ? MeteorRainStateSnapshot.Empty : new MeteorRainStateSnapshot(states);
    }

    private static void ValidateEntry(MeteorRainStateEntrySnapshot state)
    {
        if (state.InstanceId <= 0 || state.CasterEntityId <= 0 || state.SkillId <= 0)
        {
            throw new InvalidOperationException("MeteorRainState instance, caster and skill ids must be positive.");
        }

        if (state.Rank is < 1 or > 4)
        {
            throw new InvalidOperationException("MeteorRainState rank must be between 1 and 4.");
        }

        // ImpactTick may equal ExpiryTick, but must not be negative or later than it. ExpiryTick
        // must be at least 1.
        if (state.ImpactTick < 0 || state.ExpiryTick <= 0 || state.ImpactTick > state.ExpiryTick)
        {
            throw new InvalidOperationException("MeteorRainState tick values are invalid.");
        }

        if (!float.IsFinite(state.ImpactX) || !float.IsFinite(state.ImpactZ))
        {
            throw new InvalidOperationException("MeteorRainState impact point is invalid.");
        }

        if (!float.IsFinite(state.ImpactRadius) || state.ImpactRadius <= 0f
            || state.ImpactRadius > MaxImpactRadius)
        {
            throw new InvalidOperationException("MeteorRainState impact radius is invalid.");
        }
    }

    private static void WriteInt32(Span<byte> data, ref int offset, int value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, sizeof(int)), value);
        offset += sizeof(int);
    }

    private static int ReadInt32(ReadOnlySpan<byte> data, ref int offset)
    {
        EnsureRemaining(data, offset, sizeof(int));
        int value = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        return value;
    }

    private static void WriteSingle(Span<byte> data, ref int offset, float value)
    {
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset, sizeof(float)), value);
        offset += sizeof(float);
    }

    private static float ReadSingle(ReadOnlySpan<byte> data, ref int offset)
    {
        EnsureRemaining(data, offset, sizeof(float));
        float value = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
        offset += sizeof(float);
        return value;
    }

    /// <summary>
    /// The check is written as offset &gt; length - required, rather than offset + required &gt;
    /// length, so the comparison cannot overflow for large offsets.
    /// </summary>
    private static void EnsureRemaining(ReadOnlySpan<byte> data, int offset, int required)
    {
        if (required < 0 || offset < 0 || offset > data.Length - required)
        {
            throw new InvalidDataException("MeteorRainState payload truncated.");
        }
    }
}
