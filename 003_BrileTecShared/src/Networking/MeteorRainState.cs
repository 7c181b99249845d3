/*
 * Turns lists of meteor impact entries into a fixed-width little-endian binary section and back.
 * ToBytes sorts the entries by caster id and then instance id. It checks the count, unique
 * instance ids and each entry's ranges, then writes a 4-byte count and one 33-byte record per
 * entry. FromBytes needs the payload length to match the count exactly and decodes the fields in
 * the same order. It then reruns the same checks, so bad input comes out as InvalidDataException.
 * The two snapshot classes are read-only holders; the constructors do no validation, which only
 * the serializer performs.
 */
using System;
using System.Linq;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Read-only holder for one impact; any values are accepted here, and range checks happen only when
/// the serializer's ValidateEntry runs.
/// </summary>
public sealed class MeteorRainStateEntrySnapshot
{
    public MeteorRainStateEntrySnapshot(
        int instanceId,
        int casterEntityId,
        int skillId,
        int rank,
        int impactTick,
        float impactX,
        float impactZ,
        float impactRadius,
        int expiryTick)
    {
        InstanceId = instanceId;
        CasterEntityId = casterEntityId;
        SkillId = skillId;
        Rank = rank;
        ImpactTick = impactTick;
        ImpactX = impactX;
        ImpactZ = impactZ;
        ImpactRadius = impactRadius;
        ExpiryTick = expiryTick;
    }

    public int InstanceId { get; }

    public int CasterEntityId { get; }

    public int SkillId { get; }

    public int Rank { get; }

    public int ImpactTick { get; }

    public float ImpactX { get; }

    public float ImpactZ { get; }

    public float ImpactRadius { get; }

    public int ExpiryTick { get; }
}

/// <summary>
/// Read-only list of entries; Empty is reused by FromBytes whenever the decoded count is zero.
/// </summary>
public sealed class MeteorRainStateSnapshot
{
    public static readonly MeteorRainStateSnapshot Empty = new MeteorRainStateSnapshot(
        System.Array.Empty<MeteorRainStateEntrySnapshot>());

    public MeteorRainStateSnapshot(
        System.Collections.Generic.IReadOnlyList<MeteorRainStateEntrySnapshot> states)
    {
        // ToArray gives the snapshot its own array, so later changes to the caller's list do not
        // show through; a null list becomes empty.
        States = states?.ToArray() ?? System.Array.Empty<MeteorRainStateEntrySnapshot>();
    }

    public System.Collections.Generic.IReadOnlyList<MeteorRainStateEntrySnapshot> States { get; }
}

public static class MeteorRainStateSectionSerializer
{
    /// <summary>
    /// Caps the entry count on both encode and decode; it also keeps 4 + count * 33 small, at most
    /// 8452 bytes.
    /// </summary>
    public const int MaxStates = 256;
    public const float MaxImpactRadius = 64f;

    private const int HeaderSize = sizeof(int);
    /// <summary>
    /// 33 bytes per record: eight 4-byte fields plus a 1-byte rank. The order of terms mirrors the
    /// write and read sequences below, and all three must change together.
    /// </summary>
    private const int EntrySize =
        sizeof(int) +
        sizeof(int) +
        sizeof(int) +
        sizeof(byte) +
        sizeof(int) +
        sizeof(float) +
        sizeof(float) +
        sizeof(float) +
        sizeof(int);

    public static byte[] ToBytes(MeteorRainStateSnapshot snapshot)
    {
        // Sorting makes the output depend only on the set of entries, not their input order, so
        // equal snapshots give identical bytes.
        var states = (snapshot?.States ?? System.Array.Empty<MeteorRainStateEntrySnapshot>())
            .OrderBy(state => state.CasterEntityId)
            .ThenBy(state => state.InstanceId)
            .ToArray();
        if (states.Length > MaxStates)
            throw new System.InvalidOperationException(
                $"MeteorRainState cannot contain more than {MaxStates} entries.");

        // Rejects a repeated instance id even when the other fields differ.
        var instanceIds = new System.Collections.Generic.HashSet<int>();
        foreach (var state in states)
        {
            if (!instanceIds.Add(state.InstanceId))
                throw new System.InvalidOperationException(
                    "MeteorRainState instance ids must be unique.");
            ValidateEntry(state);
        }

        // Size is fixed by the count, e.g. 2 entries give 4 + 2 * 33 = 70 bytes; the writes below
        // do no bounds checks of their own and rely on this.
        var buffer = new byte[HeaderSize + states.Length * EntrySize];
        var data = buffer.AsSpan();
        var offset = 0;
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(
            data.Slice(offset, sizeof(int)),
            states.Length);
        offset += sizeof(int);

        for (var i = 0; i < states.Length; i++)
        {
            var state = states[i];
            WriteInt32(data, ref offset, state.InstanceId);
            WriteInt32(data, ref offset, state.CasterEntityId);
            WriteInt32(data, ref offset, state.SkillId);
            // ValidateEntry has already limited rank to 1..4, so this checked narrowing cannot
            // overflow here.
            data[offset++] = checked((byte)state.Rank);
            WriteInt32(data, ref offset, state.ImpactTick);
            WriteSingle(data, ref offset, state.ImpactX);
            WriteSingle(data, ref offset, state.ImpactZ);
            WriteSingle(data, ref offset, state.ImpactRadius);
            WriteInt32(data, ref offset, state.ExpiryTick);
        }

        return buffer;
    }

    public static MeteorRainStateSnapshot FromBytes(
        System.ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
            throw new System.IO.InvalidDataException(
                "MeteorRainState payload too short.");

        var offset = 0;
        var count = ReadInt32(data, ref offset);
        // A negative or oversized count is rejected before it is used in the length product below.
        if (count < 0 || count > MaxStates)
            throw new System.IO.InvalidDataException(
                "MeteorRainState entry count is out of range.");
        // Exact match, so both missing and trailing bytes fail, e.g. a count of 1 needs exactly 37
        // bytes.
        if (data.Length != HeaderSize + count * EntrySize)
            throw new System.IO.InvalidDataException(
                "MeteorRainState payload length does not match its entry count.");

        var states = new MeteorRainStateEntrySnapshot[count];
        var instanceIds = new System.Collections.Generic.HashSet<int>();
        for (var i = 0; i < count; i++)
        {
            var instanceId = ReadInt32(data, ref offset);
            var casterEntityId = ReadInt32(data, ref offset);
            var skillId = ReadInt32(data, ref offset);
            // The raw byte can be 0..255; ValidateEntry below narrows it to 1..4.
            var rank = data[offset++];
            var impactTick = ReadInt32(data, ref offset);
            var impactX = ReadSingle(data, ref offset);
            var impactZ = ReadSingle(data, ref offset);
            var impactRadius = ReadSingle(data, ref offset);
            var expiryTick = ReadInt32(data, ref offset);

            var state = new MeteorRainStateEntrySnapshot(
                instanceId,
                casterEntityId,
                skillId,
                rank,
                impactTick,
                impactX,
                impactZ,
                impactRadius,
                expiryTick);
            // Shares the encoder's checks but wraps their InvalidOperationException in
            // InvalidDataException, so every malformed-payload error has one type; the original is
            // kept as the inner exception.
            try
            {
                // Only uniqueness is checked on decode; the caster and instance sort order written
                // by ToBytes is not required.
                if (!instanceIds.Add(instanceId))
                    throw new System.InvalidOperationException(
                        "MeteorRainState instance ids must be unique.");
                ValidateEntry(state);
            }
            catch (System.InvalidOperationException exception)
            {
                throw new System.IO.InvalidDataException(
                    exception.Message,
                    exception);
            }

            states[i] = state;
        }

        return states.Length == 0
            ? MeteorRainStateSnapshot.Empty
            : new MeteorRainStateSnapshot(states);
    }

    /// <summary>
    /// Rules: all three ids positive, rank 1..4, impact tick at least 0, expiry tick above 0 and
    /// not before the impact tick, finite impact coordinates, and a radius above 0 and no more than
    /// MaxImpactRadius.
    /// </summary>
    private static void ValidateEntry(MeteorRainStateEntrySnapshot state)
    {
        if (state.InstanceId <= 0 ||
            state.CasterEntityId <= 0 ||
            state.SkillId <= 0)
            throw new System.InvalidOperationException(
                "MeteorRainState instance, caster and skill ids must be positive.");
        if (state.Rank is < 1 or > 4)
            throw new System.InvalidOperationException(
                "MeteorRainState rank must be between 1 and 4.");
        if (state.ImpactTick < 0 ||
            state.ExpiryTick <= 0 ||
            state.ImpactTick > state.ExpiryTick)
            throw new System.InvalidOperationException(
                "MeteorRainState tick values are invalid.");
        if (!float.IsFinite(state.ImpactX) || !float.IsFinite(state.ImpactZ))
            throw new System.InvalidOperationException(
                "MeteorRainState impact point is invalid.");
        if (!float.IsFinite(state.ImpactRadius) ||
            state.ImpactRadius <= 0f ||
            state.ImpactRadius > MaxImpactRadius)
            throw new System.InvalidOperationException(
                "MeteorRainState impact radius is invalid.");
    }

    /// <summary>
    /// Writes with no bounds check of its own; callers size the buffer from EntrySize first.
    /// </summary>
    private static void WriteInt32(
        System.Span<byte> data,
        ref int offset,
        int value)
    {
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(
            data.Slice(offset, sizeof(int)),
            value);
        offset += sizeof(int);
    }

    /// <summary>
    /// Checks bounds before slicing, so a short payload gives InvalidDataException rather than the
    /// exception Slice would raise.
    /// </summary>
    private static int ReadInt32(
        System.ReadOnlySpan<byte> data,
        ref int offset)
    {
        EnsureRemaining(data, offset, sizeof(int));
        var value = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(
            data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        return value;
    }

    private static void WriteSingle(
        System.Span<byte> data,
        ref int offset,
        float value)
    {
        System.Buffers.Binary.BinaryPrimitives.WriteSingleLittleEndian(
            data.Slice(offset, sizeof(float)),
            value);
        offset += sizeof(float);
    }

    private static float ReadSingle(
        System.ReadOnlySpan<byte> data,
        ref int offset)
    {
        EnsureRemaining(data, offset, sizeof(float));
        var value = System.Buffers.Binary.BinaryPrimitives.ReadSingleLittleEndian(
            data.Slice(offset, sizeof(float)));
        offset += sizeof(float);
        return value;
    }

    private static void EnsureRemaining(
        System.ReadOnlySpan<byte> data,
        int offset,
        int required)
    {
        // Comparing offset against data.Length - required avoids computing offset + required,
        // which could overflow for large offsets.
        if (required < 0 || offset < 0 || offset > data.Length - required)
            throw new System.IO.InvalidDataException(
                "MeteorRainState payload truncated.");
    }
}
