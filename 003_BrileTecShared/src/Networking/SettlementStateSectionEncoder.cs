/*
 * Converts a viewer's settlement snapshot to and from a compact little-endian byte payload and
 * checks it in both directions. ToBytes writes a single 0 byte for a null or content-free view,
 * and otherwise marker 1 followed by the header, member rows, gate rows and nearby-settlement
 * rows, sized exactly in advance. FromBytes reads that layout field by field, bounding every count
 * and string before allocating, rejects trailing bytes, and returns null for the 0 marker. Both
 * directions then run the same Validate rules, so a payload the writer refuses is also one the
 * reader refuses.
 */
using System.Text;
using CombatCore.Determinism;
using BrileTec.Shared.Settlement;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Snapshot of one viewer's own settlement and the settlements near it; SettlementId 0 means the
/// viewer has no settlement of its own.
/// </summary>
public sealed record SettlementStateView(
    int ViewerPlayerId,
    int SettlementId,
    string Name,
    byte ViewerRole,
    long TreasuryBalance,
    byte UpkeepState,
    int UpkeepDebtPeriods,
    IReadOnlyList<SettlementMemberEntry> Members,
    IReadOnlyList<SettlementGateEntry> Gates,
    IReadOnlyList<NearbySettlementEntry> NearbySettlements)
{
    /// <summary>
    /// The three optional state views below are not written by ToBytes, so a view returned by
    /// FromBytes always has them null.
    /// </summary>
    public SettlementIncidentStateView? IncidentState { get; init; }

    public SettlementMembershipStateView? MembershipState { get; init; }

    public SettlementDisplayNameStateView? DisplayNameState { get; init; }

    /// <summary>
    /// True when the viewer belongs to a settlement or has at least one nearby settlement; this
    /// alone decides whether ToBytes writes marker 0 or marker 1.
    /// </summary>
    public bool HasContent => SettlementId != 0 || NearbySettlements.Count > 0;

    /// <summary>
    /// Builds exactly the field values ValidateEmpty accepts, as long as viewerPlayerId is not
    /// negative.
    /// </summary>
    public static SettlementStateView Empty(int viewerPlayerId) =>
        new(viewerPlayerId,
            SettlementId: 0,
            Name: string.Empty,
            ViewerRole: (byte)SettlementRole.None,
            TreasuryBalance: 0,
            UpkeepState: (byte)SettlementUpkeepState.Funded,
            UpkeepDebtPeriods: 0,
            Array.Empty<SettlementMemberEntry>(),
            Array.Empty<SettlementGateEntry>(),
            Array.Empty<NearbySettlementEntry>());
}

/// <summary>
/// Strict custom payload for the settlement state section.
/// Empty has one marker byte. Content is bounded and every UTF-8 field
/// is validated strictly on both write and read.
/// </summary>
public static class SettlementStateSectionSerializer
{
    /// <summary>
    /// Writes no byte-order mark and throws on invalid input in both directions: lone surrogates
    /// when encoding, malformed bytes when decoding.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// These caps bound the row arrays FromBytes allocates from counts read off the wire, and
    /// Validate applies the same caps on write.
    /// </summary>
    private const int MaxMembers = 256;
    internal const int MaxGateCount = 1024;
    public const int MaxNearbySettlements = 64;
    private const int MaxSettlementNameUtf8Bytes = 72;
    private const int MaxSettlerKeyUtf8Bytes = 192;

    public static byte[] ToBytes(SettlementStateView view)
    {
        // A null view is encoded the same way as an empty one.
        if (view is null) return new[] { (byte)0 };
        // Checked before HasContent, which reads NearbySettlements.Count.
        if (view.Members is null || view.Gates is null || view.NearbySettlements is null)
            throw new InvalidDataException("SettlementState requires non-null row lists.");
        if (!view.HasContent)
        {
            ValidateEmpty(view);
            return new[] { (byte)0 };
        }
        Validate(view, requireContent: true);

        // 9 covers the marker and the two Int32 ids; the name follows, then 1 role + 8 treasury +
        // 1 upkeep + 4 debt + 4 member count.
        int size = 9 + DeterministicSerializer.GetStringSize(view.Name) + 1 + 8 + 1 + 4 + 4;
        foreach (var member in view.Members)
            size += DeterministicSerializer.GetStringSize(member.MemberKey) + 1 + 1;
        // Each gate takes 8 bytes of id and 1 open flag, so 3 gates add 4 + 27 = 31 bytes.
        size += 4 + view.Gates.Count * 9;
        size += 4;
        foreach (var nearby in view.NearbySettlements)
            size += 4 + DeterministicSerializer.GetStringSize(nearby.Name) + 1;

        // The buffer is sized exactly, so every write below must match the size sum above or the
        // spans run past the end.
        var payload = new byte[size];
        var span = payload.AsSpan();
        int offset = 0;
        span[offset++] = 1;
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), view.ViewerPlayerId);
        offset += 4;
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), view.SettlementId);
        offset += 4;
        DeterministicSerializer.WriteString(span, ref offset, view.Name);
        span[offset++] = view.ViewerRole;
        System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(span.Slice(offset, 8), view.TreasuryBalance);
        offset += 8;
        span[offset++] = view.UpkeepState;
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), view.UpkeepDebtPeriods);
        offset += 4;
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), view.Members.Count);
        offset += 4;
        foreach (var member in view.Members)
        {
            DeterministicSerializer.WriteString(span, ref offset, member.MemberKey);
            span[offset++] = member.Role;
            span[offset++] = member.IsOnline ? (byte)1 : (byte)0;
        }
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), view.Gates.Count);
        offset += 4;
        foreach (var gate in view.Gates)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(span.Slice(offset, 8), gate.StructureId);
            offset += 8;
            span[offset++] = gate.GateOpen ? (byte)1 : (byte)0;
        }
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), view.NearbySettlements.Count);
        offset += 4;
        foreach (var nearby in view.NearbySettlements)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), nearby.SettlementId);
            offset += 4;
            DeterministicSerializer.WriteString(span, ref offset, nearby.Name);
            span[offset++] = nearby.UpkeepState;
        }
        return payload;
    }

    /// <summary>
    /// Returns null for the empty marker rather than an Empty view, since that payload carries no
    /// viewer id.
    /// </summary>
    public static SettlementStateView? FromBytes(ReadOnlySpan<byte> data)
    {
        int offset = 0;
        // Each read is preceded by a labelled remaining-length check for the bytes it is about to
        // consume.
        ProtocolBinaryIO.EnsureRemaining(data, offset, 1, "settlement state marker");
        byte marker = data[offset++];
        if (marker == 0)
        {
            if (offset != data.Length)
                throw new InvalidDataException("SettlementState empty payload has trailing bytes.");
            return null;
        }
        if (marker != 1)
            throw new InvalidDataException("SettlementState payload has an invalid marker.");

        ProtocolBinaryIO.EnsureRemaining(data, offset, 8, "settlement state header");
        int viewerPlayerId = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        int settlementId = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        // An empty name is allowed only for a nearby-only view (settlement id 0), which mirrors
        // the rule Validate applies.
        string name = ReadStrictString(data, ref offset, MaxSettlementNameUtf8Bytes, SettlementTuning.MaxSettlementNameLength,
            allowEmpty: settlementId == 0, "settlement name");
        // One check covers role, treasury, upkeep, debt and member count together: 18 bytes.
        ProtocolBinaryIO.EnsureRemaining(data, offset, 1 + 8 + 1 + 4 + 4, "settlement state body");
        byte role = data[offset++];
        long treasury = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, 8));
        offset += 8;
        byte upkeep = data[offset++];
        int debt = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        int memberCount = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        // The count is range-checked before the array is allocated, so a hostile count cannot
        // force a huge allocation.
        if (memberCount < 0 || memberCount > MaxMembers)
            throw new InvalidDataException("SettlementState payload has invalid member count.");
        var members = new SettlementMemberEntry[memberCount];
        for (int index = 0; index < memberCount; index++)
        {
            string memberKey = ReadStrictString(data, ref offset, MaxSettlerKeyUtf8Bytes,
                SettlementTuning.MaxSettlerKeyLength, allowEmpty: false, $"settlement member[{index}] key");
            ProtocolBinaryIO.EnsureRemaining(data, offset, 2, $"settlement member[{index}] tail");
            byte memberRole = data[offset++];
            byte online = data[offset++];
            // Only 0 and 1 are accepted, so each boolean has exactly one encoding.
            if (online > 1)
                throw new InvalidDataException($"SettlementState payload has invalid online marker for member {index}.");
            // Member roles are not checked here; Validate at the end rejects undefined or None
            // roles.
            members[index] = new SettlementMemberEntry(memberKey, memberRole, online == 1);
        }
        ProtocolBinaryIO.EnsureRemaining(data, offset, 4, "settlement gate count");
        int gateCount = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        if (gateCount < 0 || gateCount > MaxGateCount)
            throw new InvalidDataException("SettlementState payload has invalid gate count.");
        var gates = new SettlementGateEntry[gateCount];
        for (int index = 0; index < gateCount; index++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, 9, $"settlement gate[{index}]");
            long structureId = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, 8));
            offset += 8;
            byte openByte = data[offset++];
            if (openByte > 1)
                throw new InvalidDataException($"SettlementState payload has invalid gate marker for gate {index}.");
            gates[index] = new SettlementGateEntry(structureId, openByte == 1);
        }
        ProtocolBinaryIO.EnsureRemaining(data, offset, 4, "nearby settlement count");
        int nearbyCount = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        if (nearbyCount < 0 || nearbyCount > MaxNearbySettlements)
            throw new InvalidDataException("SettlementState payload has invalid nearby count.");
        var nearby = new NearbySettlementEntry[nearbyCount];
        for (int index = 0; index < nearbyCount; index++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, 4, $"nearby settlement[{index}]");
            int id = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            string nearbyName = ReadStrictString(data, ref offset, MaxSettlementNameUtf8Bytes, SettlementTuning.MaxSettlementNameLength,
                allowEmpty: false, $"nearby settlement[{index}] name");
            ProtocolBinaryIO.EnsureRemaining(data, offset, 1, $"nearby settlement[{index}] state");
            // The upkeep byte is taken as read and is checked against the enum by Validate below.
            nearby[index] = new NearbySettlementEntry(id, nearbyName, data[offset++]);
        }
        // Every byte must be consumed, so two payloads cannot decode to the same view.
        if (offset != data.Length) throw new InvalidDataException("SettlementState payload has trailing bytes.");
        var view = new SettlementStateView(
            viewerPlayerId, settlementId, name, role, treasury, upkeep, debt, members, gates, nearby);
        // Applies the semantic rules, such as defined enums, unique ids and the nearby-only field
        // constraints, that the structural reads above do not enforce.
        Validate(view, requireContent: true);
        return view;
    }

    /// <summary>
    /// Reads a 4-byte little-endian byte count, then that many strictly decoded UTF-8 bytes, and
    /// advances offset only when the string is accepted.
    /// </summary>
    private static string ReadStrictString(
        ReadOnlySpan<byte> data,
        ref int offset,
        int maxUtf8Bytes,
        int maxChars,
        bool allowEmpty,
        string label)
    {
        ProtocolBinaryIO.EnsureRemaining(data, offset, 4, label + " length");
        int byteCount = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        // The byte cap is checked before any bytes are touched; a 100-byte count against a 72-byte
        // cap fails here without decoding.
        if (byteCount < 0 || byteCount > maxUtf8Bytes || (!allowEmpty && byteCount == 0))
            throw new InvalidDataException("SettlementState payload has invalid " + label + " length.");
        ProtocolBinaryIO.EnsureRemaining(data, offset, byteCount, label);
        try
        {
            string value = StrictUtf8.GetString(data.Slice(offset, byteCount));
            offset += byteCount;
            // A character cap applies on top of the byte cap, because a short string of 3-byte
            // characters and a long ASCII string can reach either limit first.
            if (value.Length > maxChars)
                throw new InvalidDataException("SettlementState payload has invalid " + label + ".");
            return value;
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException("SettlementState payload has invalid UTF-8 in " + label + ".", exception);
        }
    }

    /// <summary>
    /// Shared rule set for outgoing and decoded views; requireContent rejects a content-marker view
    /// that HasContent would call empty.
    /// </summary>
    private static void Validate(SettlementStateView view, bool requireContent)
    {
        // A content view needs a positive viewer id, unlike the empty marker, which also accepts
        // 0.
        if (view.ViewerPlayerId <= 0 || view.SettlementId < 0
            || view.TreasuryBalance < 0 || view.UpkeepDebtPeriods < 0
            || view.Members is null || view.Gates is null || view.NearbySettlements is null)
            throw new InvalidDataException("SettlementState has an invalid header.");
        if (requireContent && !view.HasContent)
            throw new InvalidDataException("SettlementState content marker carries no content.");
        if (view.Members.Count > MaxMembers || view.Gates.Count > MaxGateCount
            || view.NearbySettlements.Count > MaxNearbySettlements)
            throw new InvalidDataException("SettlementState exceeds a bounded row count.");
        // The cast lets any byte through, so IsDefined is what restricts UpkeepState to named
        // values.
        if (!Enum.IsDefined((SettlementUpkeepState)view.UpkeepState))
            throw new InvalidDataException("SettlementState has an invalid upkeep state.");
        ValidateString(view.Name, MaxSettlementNameUtf8Bytes, SettlementTuning.MaxSettlementNameLength,
            allowEmpty: view.SettlementId == 0, "settlement name");
        // A nearby-only view must carry no own-settlement fields. A view with its own settlement
        // must give the viewer a defined role other than None.
        if (view.SettlementId == 0)
        {
            // A nearby-only view carries no controller data of its own.
            if (view.Name.Length != 0 || view.ViewerRole != (byte)SettlementRole.None
                || view.TreasuryBalance != 0 || view.UpkeepState != (byte)SettlementUpkeepState.Funded
                || view.UpkeepDebtPeriods != 0 || view.Members.Count != 0 || view.Gates.Count != 0)
                throw new InvalidDataException("SettlementState nearby-only view has invalid own-charter fields.");
        }
        else if (!Enum.IsDefined((SettlementRole)view.ViewerRole) || view.ViewerRole == (byte)SettlementRole.None)
        {
            throw new InvalidDataException("SettlementState has an invalid viewer role.");
        }
        // Ordinal comparison means keys that differ only in case count as distinct members.
        var members = new HashSet<string>(StringComparer.Ordinal);
        foreach (var member in view.Members)
        {
            ValidateString(member.MemberKey, MaxSettlerKeyUtf8Bytes,
                SettlementTuning.MaxSettlerKeyLength, allowEmpty: false, "member key");
            if (!Enum.IsDefined((SettlementRole)member.Role) || member.Role == (byte)SettlementRole.None)
                throw new InvalidDataException("SettlementState has an invalid member role.");
            if (!members.Add(member.MemberKey))
                throw new InvalidDataException("SettlementState has a duplicate member key.");
        }
        var gateIds = new HashSet<long>();
        foreach (var gate in view.Gates)
        {
            // Gate ids must be positive and unique; a repeated id fails with the same message as a
            // non-positive one.
            if (gate.StructureId <= 0 || !gateIds.Add(gate.StructureId))
                throw new InvalidDataException("SettlementState has an invalid gate structure id.");
        }
        var nearbyIds = new HashSet<int>();
        foreach (var nearby in view.NearbySettlements)
        {
            // A nearby row cannot repeat the viewer's own settlement id, and ids must be positive
            // and unique within the list.
            if (nearby.SettlementId <= 0 || nearby.SettlementId == view.SettlementId || !nearbyIds.Add(nearby.SettlementId)
                || !Enum.IsDefined((SettlementUpkeepState)nearby.UpkeepState))
            {
                throw new InvalidDataException("SettlementState has an invalid nearby settlement row.");
            }
            ValidateString(nearby.Name, MaxSettlementNameUtf8Bytes, SettlementTuning.MaxSettlementNameLength, allowEmpty: false, "nearby settlement name");
        }
    }

    /// <summary>
    /// Checks that a view written as marker 0 really carries nothing, since none of its fields
    /// reach the wire.
    /// </summary>
    private static void ValidateEmpty(SettlementStateView view)
    {
        // The property patterns also fail on null strings and lists, so a null Name or list is
        // rejected here, not dereferenced.
        if (view.ViewerPlayerId < 0 || view.SettlementId != 0 || view.Name is not { Length: 0 }
            || view.ViewerRole != (byte)SettlementRole.None
            || view.TreasuryBalance != 0 || view.UpkeepState != (byte)SettlementUpkeepState.Funded
            || view.UpkeepDebtPeriods != 0 || view.Members is not { Count: 0 } || view.Gates is not { Count: 0 }
            || view.NearbySettlements is not { Count: 0 })
        {
            throw new InvalidDataException("SettlementState has invalid empty-marker state.");
        }
    }

    /// <summary>
    /// Checks in the writer's direction the same limits ReadStrictString enforces on read:
    /// non-null, character cap, emptiness, then the UTF-8 byte cap.
    /// </summary>
    private static void ValidateString(
        string value,
        int maxUtf8Bytes,
        int maxChars,
        bool allowEmpty,
        string label)
    {
        // The cheap character checks run first; the UTF-8 byte count is computed only for strings
        // that pass them.
        if (value is null || value.Length > maxChars || (!allowEmpty && value.Length == 0))
            throw new InvalidDataException("SettlementState has an invalid " + label + ".");
        try
        {
            // Counting with the strict encoder both measures the byte size and throws on unpaired
            // surrogates, which are wrapped below as invalid data.
            if (StrictUtf8.GetByteCount(value) > maxUtf8Bytes)
                throw new InvalidDataException("SettlementState has an oversized " + label + ".");
        }
        catch (EncoderFallbackException exception)
        {
            throw new InvalidDataException("SettlementState has invalid UTF-16 in " + label + ".", exception);
        }
    }
}
