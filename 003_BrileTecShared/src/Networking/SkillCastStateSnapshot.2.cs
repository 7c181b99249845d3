/*
 * Defines the per-cast record of a skill-cast state section and converts a whole section to and
 * from a fixed little-endian byte layout. ToBytes writes a 4-byte cast count followed by one
 * 57-byte entry per cast. FromBytes checks that count against the exact payload length before
 * decoding any entry, then rebuilds the entries in the same field order. The two methods must stay
 * in lockstep: adding, removing or reordering a field means changing EntrySize, the write sequence
 * and the read sequence together.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using BrileTec.Shared.GameData;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Immutable view of one active cast, with every property mapped to one slot of the serializer's
/// fixed entry layout.
/// </summary>
public readonly struct SkillCastStateEntrySnapshot
{
    /// <summary>
    /// Stores every argument as given except level, which is clamped so that a default or
    /// out-of-range value still yields a usable level.
    /// </summary>
    public SkillCastStateEntrySnapshot(
        int castId,
        int casterEntityId,
        int casterTeamId,
        int skillId,
        SkillVisualTheme theme,
        SkillTargetMode targetMode,
        SkillCastVisualState state,
        SkillCastVisualFlags flags,
        float targetX,
        float targetZ,
        float directionX,
        float directionZ,
        float radius,
        float range,
        int startTick,
        int hitTick,
        int endTick,
        byte level = 1)
    {
        CastId = castId;
        CasterEntityId = casterEntityId;
        CasterTeamId = casterTeamId;
        SkillId = skillId;
        Theme = theme;
        TargetMode = targetMode;
        State = state;
        Flags = flags;
        TargetX = targetX;
        TargetZ = targetZ;
        DirectionX = directionX;
        DirectionZ = directionZ;
        Radius = radius;
        Range = range;
        StartTick = startTick;
        HitTick = hitTick;
        EndTick = endTick;
        // Example: level 0 becomes 1, level 9 becomes 4, and values 1 to 4 pass through unchanged.
        Level = (byte)Math.Clamp((int)level, 1, 4);
    }

    public int CastId { get; }
    public int CasterEntityId { get; }
    public int CasterTeamId { get; }
    public int SkillId { get; }
    public SkillVisualTheme Theme { get; }
    public SkillTargetMode TargetMode { get; }
    public SkillCastVisualState State { get; }
    public SkillCastVisualFlags Flags { get; }
    public float TargetX { get; }
    public float TargetZ { get; }
    public float DirectionX { get; }
    public float DirectionZ { get; }
    public float Radius { get; }
    public float Range { get; }
    public int StartTick { get; }
    public int HitTick { get; }
    public int EndTick { get; }
    public byte Level { get; }
}

public static class SkillCastStateSectionSerializer
{
    /// <summary>
    /// Bytes before the first entry, which hold only the Int32 cast count.
    /// </summary>
    private const int HeaderSize = 4;
    /// <summary>
    /// Four Int32 ids (16) + four enum bytes (4) + six Single values (24) + three Int32 ticks (12)
    /// + one level byte (1) = 57.
    /// </summary>
    private const int EntrySize = 57;

    /// <summary>
    /// Allocates the exact output size up front, so every Slice below lands inside the array, and
    /// offset advances by the width of each field written.
    /// </summary>
    public static byte[] ToBytes(SkillCastStateSnapshot snapshot)
    {
        // A null snapshot and a null Casts list both encode as a bare 4-byte header with count 0.
        IReadOnlyList<SkillCastStateEntrySnapshot> casts = snapshot?.Casts
            ?? Array.Empty<SkillCastStateEntrySnapshot>();
        byte[] data = new byte[HeaderSize + casts.Count * EntrySize];
        Span<byte> span = data.AsSpan();
        int offset = 0;

        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), casts.Count);
        offset += 4;

        for (int i = 0; i < casts.Count; i++)
        {
            SkillCastStateEntrySnapshot cast = casts[i];
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), cast.CastId);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), cast.CasterEntityId);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), cast.CasterTeamId);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), cast.SkillId);
            offset += 4;
            // Each enum is narrowed to a single byte, and only its low 8 bits are written.
            span[offset++] = (byte)cast.Theme;
            span[offset++] = (byte)cast.TargetMode;
            span[offset++] = (byte)cast.State;
            span[offset++] = (byte)cast.Flags;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), cast.TargetX);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), cast.TargetZ);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), cast.DirectionX);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), cast.DirectionZ);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), cast.Radius);
            offset += 4;
            BinaryPrimitives.WriteSingleLittleEndian(span.Slice(offset, 4), cast.Range);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), cast.StartTick);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), cast.HitTick);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), cast.EndTick);
            offset += 4;
            // The entry constructor has already clamped Level to 1..4, so this byte stays in that
            // range.
            span[offset++] = cast.Level;
        }

        return data;
    }

    /// <summary>
    /// Validates the header and the exact length before reading any entry, so the per-field Slice
    /// calls cannot run past the span. Any mismatch throws InvalidDataException instead of
    /// returning a partial snapshot.
    /// </summary>
    public static SkillCastStateSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
        {
            throw new InvalidDataException("SkillCastState payload too short.");
        }

        int offset = 0;
        int count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        // A negative count would make the size arithmetic below meaningless.
        if (count < 0)
        {
            throw new InvalidDataException("SkillCastState payload has negative cast count.");
        }

        // Dividing, instead of multiplying count by EntrySize, avoids Int32 overflow for huge
        // counts. Example: a 118-byte payload allows (118 - 4) / 57 = 2 entries, so a count of 3
        // is rejected here.
        if (count > (data.Length - HeaderSize) / EntrySize)
        {
            throw new InvalidDataException("SkillCastState payload truncated.");
        }

        // After the check above, this product cannot overflow and never exceeds data.Length, so
        // any mismatch means extra bytes. For example, count 2 with 120 bytes expects 118 and
        // throws.
        int expectedSize = HeaderSize + count * EntrySize;
        if (data.Length != expectedSize)
        {
            throw new InvalidDataException("SkillCastState payload has trailing bytes.");
        }

        // A zero count with exactly 4 bytes returns SkillCastStateSnapshot.Empty instead of
        // wrapping a new empty array.
        if (count == 0)
        {
            return SkillCastStateSnapshot.Empty;
        }

        var casts = new SkillCastStateEntrySnapshot[count];
        for (int i = 0; i < count; i++)
        {
            int castId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int casterEntityId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int casterTeamId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int skillId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // Enum bytes are cast back without range checks, so an unknown byte becomes an unnamed
            // enum value.
            var theme = (SkillVisualTheme)data[offset++];
            var targetMode = (SkillTargetMode)data[offset++];
            var state = (SkillCastVisualState)data[offset++];
            var flags = (SkillCastVisualFlags)data[offset++];
            float targetX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            float targetZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            float directionX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            float directionZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            float radius = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            float range = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            int startTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int hitTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            int endTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // Passed to the constructor, which clamps it to 1..4 again, so a corrupted level byte
            // cannot produce a level outside that range.
            byte level = data[offset++];

            casts[i] = new SkillCastStateEntrySnapshot(
                castId,
                casterEntityId,
                casterTeamId,
                skillId,
                theme,
                targetMode,
                state,
                flags,
                targetX,
                targetZ,
                directionX,
                directionZ,
                radius,
                range,
                startTick,
                hitTick,
                endTick,
                level);
        }

        return new SkillCastStateSnapshot(casts);
    }
}
