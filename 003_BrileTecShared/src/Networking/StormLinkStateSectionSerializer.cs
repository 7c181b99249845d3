/*
 * Encodes and decodes a list of Storm Link states as one binary section. ToBytes sorts the
 * entries, validates each one, computes the exact buffer size and writes a 4-byte entry count
 * followed by variable-length little-endian entries. FromBytes walks the same layout and checks
 * the bounds before it reads. Both directions run every entry through ValidateEntry, so the reader
 * refuses what the writer refuses, and all reader failures surface as InvalidDataException. Caster
 * ids must be positive and strictly ascending, so a caster can own at most one entry per section.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrileTec.Shared.GameData;

namespace BrileTec.Shared.Networking;

/// <summary>
/// One end of a link: Kind selects unset, an entity (EntityId positive and not the caster) or a
/// ground point (EntityId 0), plus an X/Z position and a hit flag, serialized as 14 bytes in
/// declaration order.
/// </summary>
public readonly record struct StormLinkAnchorSnapshot(
    byte Kind,
    int EntityId,
    float X,
    float Z,
    bool HitEnemy)
{
    public const byte KindNone = 0;
    public const byte KindEntity = 1;
    public const byte KindPoint = 2;

    /// <summary>
    /// Unset value; ValidateAnchor accepts it for AnchorB but not for AnchorA.
    /// </summary>
    public static StormLinkAnchorSnapshot None => new(KindNone, 0, 0f, 0f, false);
    public bool IsSet => Kind != KindNone;
}

/// <summary>
/// Extra target of a link, written as a 4-byte entity id plus one flag byte; ids must be positive,
/// unique within the entry and distinct from the caster and both anchor ids.
/// </summary>
public readonly record struct StormLinkJumpSnapshot(int EntityId, bool FromWire);

/// <summary>
/// Holds the state of one link instance; the constructor stores values unchecked, and the rules are
/// enforced only when the entry passes through the serializer.
/// </summary>
public sealed class StormLinkStateEntrySnapshot
{
    public StormLinkStateEntrySnapshot(
        int instanceId,
        int casterEntityId,
        int rank,
        StormLinkAnchorSnapshot anchorA,
        StormLinkAnchorSnapshot anchorB,
        IReadOnlyList<StormLinkJumpSnapshot> jumps,
        int pulseTick,
        int expiryTick,
        float corridorRadius = 1f,
        byte pulseIndex = 0,
        byte pulseCount = 0,
        bool untilEncounterEnds = false,
        SkillExecutionForm executionForm = SkillExecutionForm.Woven,
        byte confirmedAnchors = 0)
    {
        InstanceId = instanceId;
        CasterEntityId = casterEntityId;
        Rank = rank;
        AnchorA = anchorA;
        AnchorB = anchorB;
        // Copies into a new array so later changes to the caller's list do not alter this entry;
        // null becomes empty.
        Jumps = (jumps ?? Array.Empty<StormLinkJumpSnapshot>()).ToArray();
        PulseTick = pulseTick;
        ExpiryTick = expiryTick;
        CorridorRadius = corridorRadius;
        PulseIndex = pulseIndex;
        PulseCount = pulseCount;
        UntilEncounterEnds = untilEncounterEnds;
        ExecutionForm = executionForm;
        ConfirmedAnchors = confirmedAnchors;
    }

    public int InstanceId { get; }
    public int CasterEntityId { get; }
    public int Rank { get; }
    public StormLinkAnchorSnapshot AnchorA { get; }
    public StormLinkAnchorSnapshot AnchorB { get; }
    public IReadOnlyList<StormLinkJumpSnapshot> Jumps { get; }
    public int PulseTick { get; }
    public int ExpiryTick { get; }
    public float CorridorRadius { get; }
    public byte PulseIndex { get; }
    public byte PulseCount { get; }
    public bool UntilEncounterEnds { get; }

    /// <summary>
    /// Open-ended entries stay active; otherwise expiry is exclusive, e.g. ExpiryTick 100 is active
    /// at tick 99 and inactive at 100.
    /// </summary>
    public bool IsActiveAt(int tick) => UntilEncounterEnds || tick < ExpiryTick;
    public SkillExecutionForm ExecutionForm { get; }
    public byte ConfirmedAnchors { get; }
}

public sealed class StormLinkStateSnapshot
{
    /// <summary>
    /// Shared instance that FromBytes returns for a zero-count section.
    /// </summary>
    public static readonly StormLinkStateSnapshot Empty = new(Array.Empty<StormLinkStateEntrySnapshot>());

    public StormLinkStateSnapshot(IReadOnlyList<StormLinkStateEntrySnapshot> states)
    {
        States = (states ?? Array.Empty<StormLinkStateEntrySnapshot>()).ToArray();
    }

    public IReadOnlyList<StormLinkStateEntrySnapshot> States { get; }
}

public static class StormLinkStateSectionSerializer
{
    /// <summary>
    /// Enforced on both sides: more than 256 entries, or more than 12 jumps in one entry, is
    /// rejected.
    /// </summary>
    public const int MaxStates = 256;
    public const int MaxJumps = 12;
    private const int HeaderSize = 4;
    private const int AnchorSize = 14;
    /// <summary>
    /// Bytes per entry without jumps: ids 8, rank 1, two anchors 28, jump count 1, ticks 8, radius
    /// 4 and four single bytes, 54 in total; each jump adds 5.
    /// </summary>
    private const int FixedEntrySize = 4 + 4 + 1 + AnchorSize + AnchorSize + 1 + 4 + 4 + 4 + 1 + 1 + 1 + 1;

    public static byte[] ToBytes(StormLinkStateSnapshot? snapshot)
    {
        // Sorting here lets callers pass entries in any order; validation then rejects only
        // duplicate casters or instance ids.
        var states = (snapshot?.States ?? Array.Empty<StormLinkStateEntrySnapshot>())
            .OrderBy(static state => state.CasterEntityId)
            .ThenBy(static state => state.InstanceId)
            .ToArray();
        if (states.Length > MaxStates)
            throw new InvalidOperationException($"StormLinkState cannot contain more than {MaxStates} entries.");

        var size = HeaderSize;
        // Starts at 0, so the first entry needs only a positive caster id, and each later entry
        // must exceed the previous caster.
        var previousCaster = 0;
        var ids = new HashSet<int>();
        foreach (var state in states)
        {
            if (!ids.Add(state.InstanceId))
                throw new InvalidOperationException("StormLinkState instance ids must be unique.");
            ValidateEntry(state, previousCaster, true);
            previousCaster = state.CasterEntityId;
            // Example: two entries with 0 and 3 jumps give 4 + 54 + (54 + 15) = 127 bytes.
            checked
            {
                size += FixedEntrySize + state.Jumps.Count * 5;
            }
        }

        var data = new byte[size];
        var span = data.AsSpan();
        var offset = 0;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), states.Length);
        offset += 4;
        for (var i = 0; i < states.Length; i++)
        {
            var state = states[i];
            WriteInt32(span, ref offset, state.InstanceId);
            WriteInt32(span, ref offset, state.CasterEntityId);
            // ValidateEntry has already limited rank to 1..4, so this byte cast stays in range.
            span[offset++] = checked((byte)state.Rank);
            WriteAnchor(span, ref offset, state.AnchorA);
            WriteAnchor(span, ref offset, state.AnchorB);
            span[offset++] = checked((byte)state.Jumps.Count);
            for (var jumpIndex = 0; jumpIndex < state.Jumps.Count; jumpIndex++)
            {
                WriteInt32(span, ref offset, state.Jumps[jumpIndex].EntityId);
                span[offset++] = state.Jumps[jumpIndex].FromWire ? (byte)1 : (byte)0;
            }

            WriteInt32(span, ref offset, state.PulseTick);
            WriteInt32(span, ref offset, state.ExpiryTick);
            WriteSingle(span, ref offset, state.CorridorRadius);
            span[offset++] = state.PulseIndex;
            span[offset++] = state.PulseCount;
            span[offset++] = state.UntilEncounterEnds ? (byte)1 : (byte)0;
            // Packs the form into bit 0 and the confirmed-anchor mask (0..3) into bits 1 and 2,
            // e.g. form value 1 with mask 3 gives 1 | 6 = 7.
            span[offset++] = (byte)((byte)state.ExecutionForm | (state.ConfirmedAnchors << 1));
        }

        return data;
    }

    public static StormLinkStateSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        if (data.Length < HeaderSize)
            throw new InvalidDataException("StormLinkState payload too short.");

        var offset = 0;
        var count = ReadInt32(data, ref offset);
        if (count < 0 || count > MaxStates)
            throw new InvalidDataException("StormLinkState entry count is out of range.");

        var states = new StormLinkStateEntrySnapshot[count];
        var previousCaster = 0;
        var ids = new HashSet<int>();
        for (var i = 0; i < count; i++)
        {
            // Guarantees the 54 bytes of a jumpless entry so the direct byte reads before the jump
            // count cannot run past the end.
            EnsureRemaining(data, offset, FixedEntrySize);
            var instanceId = ReadInt32(data, ref offset);
            var casterId = ReadInt32(data, ref offset);
            var rank = data[offset++];
            var anchorA = ReadAnchor(data, ref offset);
            var anchorB = ReadAnchor(data, ref offset);
            var jumpCount = data[offset++];
            if (jumpCount > MaxJumps)
                throw new InvalidDataException("StormLinkState jump count is out of range.");

            // Bytes still needed after the jump count: 5 per jump plus two ticks, the radius and
            // four single bytes (8 + 4 + 4); e.g. 3 jumps need 31.
            EnsureRemaining(data, offset, checked(jumpCount * 5 + 8 + 4 + 4));
            var jumps = new StormLinkJumpSnapshot[jumpCount];
            for (var jumpIndex = 0; jumpIndex < jumpCount; jumpIndex++)
            {
                var jumpId = ReadInt32(data, ref offset);
                var fromWire = data[offset++] != 0;
                jumps[jumpIndex] = new StormLinkJumpSnapshot(jumpId, fromWire);
            }

            var pulseTick = ReadInt32(data, ref offset);
            var expiryTick = ReadInt32(data, ref offset);
            var corridorRadius = ReadSingle(data, ref offset);
            var pulseIndex = data[offset++];
            var pulseCount = data[offset++];
            var lifetime = data[offset++];
            var execution = data[offset++];
            // A value above 7 would set bits beyond the form bit and the 2-bit anchor mask.
            if (execution > 7)
                throw new InvalidDataException("Invalid Storm Link execution form.");
            if (lifetime > 1)
                throw new InvalidDataException("Invalid Storm Link lifetime.");

            var state = new StormLinkStateEntrySnapshot(
                instanceId,
                casterId,
                rank,
                anchorA,
                anchorB,
                jumps,
                pulseTick,
                expiryTick,
                corridorRadius,
                pulseIndex,
                pulseCount,
                lifetime == 1,
                (SkillExecutionForm)(execution & 1),
                (byte)(execution >> 1));
            // Applies the writer's rules to the decoded entry and rewraps their
            // InvalidOperationException so bad input is reported as InvalidDataException, like the
            // format errors above.
            try
            {
                if (!ids.Add(instanceId))
                    throw new InvalidOperationException("StormLinkState instance ids must be unique.");
                ValidateEntry(state, previousCaster, true);
            }
            catch (InvalidOperationException ex)
            {
                throw new InvalidDataException(ex.Message, ex);
            }
            previousCaster = casterId;
            states[i] = state;
        }

        // Every byte must be consumed; a longer buffer is rejected, not ignored.
        if (offset != data.Length)
            throw new InvalidDataException("StormLinkState payload has trailing bytes.");
        return states.Length == 0 ? StormLinkStateSnapshot.Empty : new StormLinkStateSnapshot(states);
    }

    /// <summary>
    /// Checks one entry against the rules shared by both directions and throws
    /// InvalidOperationException at the first violation in check order; both callers pass
    /// requireSorted as true.
    /// </summary>
    private static void ValidateEntry(
        StormLinkStateEntrySnapshot state,
        int previousCasterId,
        bool requireSorted)
    {
        if (state.InstanceId <= 0 || state.CasterEntityId <= 0)
            throw new InvalidOperationException("StormLinkState instance and caster ids must be positive.");
        if (requireSorted && state.CasterEntityId <= previousCasterId)
            throw new InvalidOperationException("StormLinkState entries must have unique, ascending caster ids.");
        // Bit 0 of the mask requires AnchorA.HitEnemy and bit 1 requires AnchorB.HitEnemy; with
        // PulseTick 0, neither confirmed anchors nor jumps are allowed.
        if (!Enum.IsDefined(state.ExecutionForm)
            || state.ConfirmedAnchors > 3
            || ((state.ConfirmedAnchors & 1) != 0 && !state.AnchorA.HitEnemy)
            || ((state.ConfirmedAnchors & 2) != 0 && !state.AnchorB.HitEnemy)
            || (state.PulseTick == 0
                && (state.ConfirmedAnchors != 0 || state.Jumps.Count != 0)))
        {
            throw new InvalidOperationException("StormLinkState confirmed hit metadata is invalid.");
        }
        if (state.Rank is < 1 or > 4)
            throw new InvalidOperationException("StormLinkState rank must be between 1 and 4.");

        ValidateAnchor(state.AnchorA, state.CasterEntityId, true);
        ValidateAnchor(state.AnchorB, state.CasterEntityId, false);
        if (state.Jumps.Count > MaxJumps)
            throw new InvalidOperationException($"StormLinkState cannot contain more than {MaxJumps} jumps.");
        // Open-ended entries need ExpiryTick, PulseIndex and PulseCount all 0; timed entries need
        // ExpiryTick > 0 and PulseTick ≤ ExpiryTick, e.g. pulse 40 with expiry 30 fails.
        if (state.PulseTick < 0
            || (state.UntilEncounterEnds
                ? state.ExpiryTick != 0 || state.PulseIndex != 0 || state.PulseCount != 0
                : state.ExpiryTick <= 0 || state.PulseTick > state.ExpiryTick))
        {
            throw new InvalidOperationException("StormLinkState tick values are invalid.");
        }
        // Accepts radii in (0, 64]; NaN and infinities fail float.IsFinite.
        if (!float.IsFinite(state.CorridorRadius)
            || state.CorridorRadius <= 0f
            || state.CorridorRadius > 64f)
        {
            throw new InvalidOperationException("StormLinkState corridor radius is invalid.");
        }

        // An entry with only AnchorA set must have no jumps and a PulseTick of 0.
        if (!state.AnchorB.IsSet && (state.Jumps.Count != 0 || state.PulseTick != 0))
        {
            throw new InvalidOperationException("StormLinkState marks cannot carry jumps or a pulse tick.");
        }
        // A PulseCount of 0 leaves the index unchecked; otherwise the index may equal the count,
        // e.g. 3 of 3 passes and 4 of 3 fails.
        if (state.PulseCount > 0 && state.PulseIndex > state.PulseCount)
            throw new InvalidOperationException("StormLinkState pulse index cannot exceed the pulse count.");

        var targetIds = new HashSet<int>();
        for (var i = 0; i < state.Jumps.Count; i++)
        {
            var entityId = state.Jumps[i].EntityId;
            // Point anchors have EntityId 0, which the positivity check already excludes, so
            // comparing a valid jump against them never matches.
            if (entityId <= 0
                || entityId == state.CasterEntityId
                || entityId == state.AnchorA.EntityId
                || entityId == state.AnchorB.EntityId
                || !targetIds.Add(entityId))
            {
                throw new InvalidOperationException("StormLinkState jump ids must be positive, unique, and distinct from the anchors.");
            }
        }
    }

    /// <summary>
    /// Unset anchors pass unless required; set anchors must be an entity with a positive non-caster
    /// id or a point with EntityId 0, with finite coordinates; HitEnemy is not checked here.
    /// </summary>
    private static void ValidateAnchor(StormLinkAnchorSnapshot anchor, int casterEntityId, bool required)
    {
        if (!anchor.IsSet)
        {
            if (required)
                throw new InvalidOperationException("StormLinkState requires its first anchor.");
            return;
        }

        if (anchor.Kind is not (StormLinkAnchorSnapshot.KindEntity or StormLinkAnchorSnapshot.KindPoint))
            throw new InvalidOperationException("StormLinkState anchor kind is invalid.");
        if (anchor.Kind == StormLinkAnchorSnapshot.KindEntity
            && (anchor.EntityId <= 0 || anchor.EntityId == casterEntityId))
        {
            throw new InvalidOperationException("StormLinkState entity anchors need a positive id that is not the caster.");
        }
        if (anchor.Kind == StormLinkAnchorSnapshot.KindPoint && anchor.EntityId != 0)
            throw new InvalidOperationException("StormLinkState point anchors carry no entity id.");
        if (!float.IsFinite(anchor.X) || !float.IsFinite(anchor.Z))
            throw new InvalidOperationException("StormLinkState anchor position must be finite.");
    }

    private static void WriteAnchor(
        Span<byte> data,
        ref int offset,
        StormLinkAnchorSnapshot anchor)
    {
        // The field order kind, id, X, Z, hit must match ReadAnchor and AnchorSize (1 + 4 + 4 + 4
        // + 1).
        data[offset++] = anchor.Kind;
        WriteInt32(data, ref offset, anchor.EntityId);
        WriteSingle(data, ref offset, anchor.X);
        WriteSingle(data, ref offset, anchor.Z);
        data[offset++] = anchor.HitEnemy ? (byte)1 : (byte)0;
    }

    private static StormLinkAnchorSnapshot ReadAnchor(ReadOnlySpan<byte> data, ref int offset)
    {
        // The kind and hit bytes are read without their own bounds check; FromBytes has already
        // ensured that the whole entry fits.
        var kind = data[offset++];
        var entityId = ReadInt32(data, ref offset);
        var x = ReadSingle(data, ref offset);
        var z = ReadSingle(data, ref offset);
        var hitEnemy = data[offset++] != 0;
        return new StormLinkAnchorSnapshot(kind, entityId, x, z, hitEnemy);
    }

    /// <summary>
    /// Writers do no bounds checks; they rely on the exact buffer size that ToBytes computes.
    /// </summary>
    private static void WriteInt32(Span<byte> data, ref int offset, int value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, 4), value);
        offset += 4;
    }

    private static int ReadInt32(ReadOnlySpan<byte> data, ref int offset)
    {
        EnsureRemaining(data, offset, 4);
        var value = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        return value;
    }

    private static void WriteSingle(Span<byte> data, ref int offset, float value)
    {
        BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset, 4), value);
        offset += 4;
    }

    private static float ReadSingle(ReadOnlySpan<byte> data, ref int offset)
    {
        EnsureRemaining(data, offset, 4);
        var value = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, 4));
        offset += 4;
        return value;
    }

    /// <summary>
    /// Compares offset with data.Length - required rather than adding offset + required, so a large
    /// required value cannot overflow int.
    /// </summary>
    private static void EnsureRemaining(ReadOnlySpan<byte> data, int offset, int required)
    {
        if (required < 0 || offset < 0 || offset > data.Length - required)
            throw new InvalidDataException("StormLinkState payload truncated.");
    }
}
