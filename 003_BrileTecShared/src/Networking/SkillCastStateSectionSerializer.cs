/*
 * Encodes a list of skill cast entries into a fixed-layout little-endian byte payload and decodes
 * it back. The payload is a 4-byte cast count followed by that many 57-byte entries. ToBytes and
 * FromBytes walk the fields in the same order and at the same widths, so a change to one must be
 * mirrored in the other and in EntrySize. FromBytes checks the whole payload length before it
 * reads any entry. Both directions go through the entry constructor, which clamps the level.
 */
using System.Buffers.Binary;
using System.IO;
using BrileTec.Shared.GameData;

namespace BrileTec.Shared.Networking;

public readonly struct SkillCastStateEntrySnapshot
{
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
        // Level is clamped to 1–4, so 0 becomes 1 and 9 becomes 4. Decoded bytes also pass through
        // here, so an out-of-range level on the wire comes back clamped rather than rejected.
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
    private const int HeaderSize = 4;
    /// <summary>
    /// Field widths in write order: four ints, four one-byte enums, six floats, three tick ints and
    /// one level byte, giving 57 bytes per entry.
    /// </summary>
    private const int EntrySize = 4 + 4 + 4 + 4 + 1 + 1 + 1 + 1 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 4 + 1;

    public static byte[] ToBytes(SkillCastStateSnapshot? snapshot)
    {
        // A null snapshot encodes as a count of zero, giving a 4-byte payload.
        var casts = snapshot?.Casts ?? Array.Empty<SkillCastStateEntrySnapshot>();
        // The buffer is sized exactly, so every offset below stays in bounds. For example, two
        // casts give 4 + 2 × 57 = 118 bytes.
        var data = new byte[HeaderSize + casts.Count * EntrySize];
        var span = data.AsSpan();
        var offset = 0;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), casts.Count);
        offset += 4;
        for (int i = 0; i < casts.Count; i++)
        {
            var cast = casts[i];
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), cast.CastId);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), cast.CasterEntityId);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), cast.CasterTeamId);
            offset += 4;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), cast.SkillId);
            offset += 4;
            // Each enum travels as a single byte, so only its low 8 bits reach the reader.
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
            // The level byte closes the entry, and the offset has then advanced exactly EntrySize
            // bytes.
            span[offset++] = cast.Level;
        }

        return data;
    }

    public static SkillCastStateSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        // Without this check, reading the count could not get its four bytes.
        if (data.Length < HeaderSize)
        {
            throw new InvalidDataException("SkillCastState payload too short.");
        }

        var offset = 0;
        var count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        if (count < 0)
        {
            throw new InvalidDataException("SkillCastState payload has negative cast count.");
        }

        // Comparing against a quotient avoids overflowing count × EntrySize for a huge count. For
        // example, a 100-byte payload allows at most 96 / 57 = 1 entry.
        if (count > (data.Length - HeaderSize) / EntrySize)
        {
            throw new InvalidDataException("SkillCastState payload truncated.");
        }

        var expectedSize = HeaderSize + count * EntrySize;
        // The payload length must match exactly. With a count of 1, only 61 bytes pass, and 62
        // bytes are rejected here.
        if (data.Length != expectedSize)
        {
            throw new InvalidDataException("SkillCastState payload has trailing bytes.");
        }

        if (count == 0)
        {
            // An empty payload returns the shared Empty snapshot instead of allocating an array.
            return SkillCastStateSnapshot.Empty;
        }

        var casts = new SkillCastStateEntrySnapshot[count];
        for (int i = 0; i < count; i++)
        {
            var castId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var casterEntityId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var casterTeamId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var skillId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            // Enum bytes are cast back with no range check, so unknown values pass through as they
            // are.
            var theme = (SkillVisualTheme)data[offset++];
            var targetMode = (SkillTargetMode)data[offset++];
            var state = (SkillCastVisualState)data[offset++];
            var flags = (SkillCastVisualFlags)data[offset++];
            var targetX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            var targetZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            var directionX = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            var directionZ = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            var radius = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            var range = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
            offset += 4;
            var startTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var hitTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var endTick = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var level = data[offset++];
            // The level goes through the constructor's clamp like any other entry.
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
