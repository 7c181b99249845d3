/*
 * Encodes and decodes a settlement snapshot as a flat little-endian byte payload whose first byte
 * says whether any content follows. ToBytes validates the view, adds up the exact payload size,
 * then writes the fields in a fixed order into one array. FromBytes reads the same order, checks
 * bounds before each read, caps every count and string, and rejects trailing bytes. It then runs
 * the same Validate pass the encoder uses, so a decoded view obeys the rules ToBytes enforces. A
 * null view and a content-free view both become the single byte 0, which decodes back to null.
 */
using System.Buffers.Binary;
using CombatCore.Determinism;
using BrileTec.Shared.Settlement;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Canonical, deterministic binary codec for the settlement landing snapshot.
/// Members carry only coordination data (key, role, online flag).
///
/// Wire layout:
///   u8  Marker (0 empty / 1 content)
///   content:
///       i32 little-endian ViewerPlayerId (> 0)
///       + i32 little-endian SettlementId (0 = not inside a charter — nearby-only)
///       + u32 LE byte length + strict UTF-8 Name  (empty when SettlementId == 0)
///       + u8  ViewerRole (0 = none/nearby-only, else a defined SettlementRole)
///       + i64 little-endian TreasuryBalance (>= 0)
///       + u8  UpkeepState (a defined SettlementUpkeepState)
///       + i32 little-endian UpkeepDebtPeriods (>= 0)
///       + i32 little-endian MemberCount (0..256), each: u32 len + MemberKey
///         + u8 Role + u8 OnlineFlag (0 offline / 1 online)
///       + i32 little-endian GateCount (0..1024), each: i64 StructureId
///         + u8 GateOpen (0 closed / 1 open)
///       + i32 little-endian NearbyCount (0..64), each: i32 SettlementId
///         + u32 len + Name + u8 UpkeepState
/// </summary>
public static class SettlementStateSectionSerializer
{
    /// <summary>
    /// Row caps are checked twice: on decode before any array is allocated, and in Validate on the
    /// encode side. MaxNearbySettlements is also passed as the character cap for member keys.
    /// </summary>
    private const int MaxMembers = 256;
    internal const int MaxGateCount = 1024;
    public const int MaxNearbySettlements = 64;

    /// <summary>
    /// These byte caps are checked against the raw length prefix before decoding. The separate
    /// character caps, 24 for names, are checked on the decoded string, and both must pass.
    /// </summary>
    private const int MaxSettlementNameUtf8Bytes = 72;   // NameMaxChars(24) * 3
    private const int MaxSettlerKeyUtf8Bytes = 192;      // SettlerIdMaxChars(64) * 3

    /// <summary>
    /// throwOnInvalidBytes is true, so malformed UTF-8 on decode and lone surrogates on encode
    /// raise fallback exceptions instead of being replaced. The readers and validators turn those
    /// into InvalidDataException.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Returns the one-byte empty payload for null or content-free views, otherwise an exactly
    /// sized content payload. Throws InvalidDataException when the view breaks a rule in Validate
    /// or ValidateEmpty.
    /// </summary>
    public static byte[] ToBytes(SettlementStateView? view)
    {
        if (view is null)
        {
            return new byte[] { 0 };
        }
        // Null lists are rejected even for views that would otherwise be written as the empty
        // marker.
        if (view.Members is null || view.Gates is null || view.NearbySettlements is null)
        {
            throw new InvalidDataException("SettlementState requires non-null row lists.");
        }

        // A view without content must still be fully zeroed, so stray own-charter fields are not
        // silently dropped behind the empty marker.
        if (!view.HasContent)
        {
            ValidateEmpty(view);
            return new byte[] { 0 };
        }

        // Validation runs before sizing, so the loops below only see bounded counts and non-null
        // strings.
        Validate(view, requireContent: true);
        // The fixed part is marker 1, two ids 4+4, the name, role 1, treasury 8, upkeep state 1,
        // debt periods 4 and member count 4. With all three lists empty, the whole payload is 35
        // bytes plus the name's encoded size, once the gate and nearby counts below are included.
        int total = 1 + 4 + 4
            + DeterministicSerializer.GetStringSize(view.Name)
            + 1 + 8 + 1 + 4
            + 4;
        foreach (SettlementMemberEntry member in view.Members)
        {
            total += DeterministicSerializer.GetStringSize(member.MemberKey) + 1 + 1;
        }
        // Gate rows are fixed width, an 8-byte id plus a 1-byte flag, so three gates add 4 + 27 =
        // 31 bytes.
        total += 4 + view.Gates.Count * (8 + 1);
        // Count prefix for the nearby rows summed just below.
        total += 4;
        foreach (NearbySettlementEntry nearby in view.NearbySettlements)
        {
            total += 4 + DeterministicSerializer.GetStringSize(nearby.Name) + 1;
        }

        // The writes below must match the size pass and the FromBytes read order field for field,
        // so offset ends exactly at the array's length.
        byte[] bytes = new byte[total];
        Span<byte> buffer = bytes.AsSpan();
        int offset = 0;
        // Content marker; FromBytes accepts only 0 or 1 in this position.
        buffer[offset++] = 1;
        BinaryPrimitives.WriteInt32LittleEndian(buffer.Slice(offset, 4), view.ViewerPlayerId);
        offset += 4;
        BinaryPrimitives.WriteInt32LittleEndian(buffer.Slice(offset, 4), view.SettlementId);
        offset += 4;
        DeterministicSerializer.WriteString(buffer, ref offset, view.Name);
        buffer[offset++] = view.ViewerRole;
        BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(offset, 8), view.TreasuryBalance);
        offset += 8;
        buffer[offset++] = view.UpkeepState;
        BinaryPrimitives.WriteInt32LittleEndian(buffer.Slice(offset, 4), view.UpkeepDebtPeriods);
        offset += 4;

        // Counts are written as signed 32-bit values, matching the reader's range check that
        // rejects negatives.
        BinaryPrimitives.WriteInt32LittleEndian(buffer.Slice(offset, 4), view.Members.Count);
        offset += 4;
        foreach (SettlementMemberEntry member in view.Members)
        {
            DeterministicSerializer.WriteString(buffer, ref offset, member.MemberKey);
            buffer[offset++] = member.Role;
            // Booleans go out as exactly 0 or 1, the only flag values FromBytes accepts.
            buffer[offset++] = member.IsOnline ? (byte)1 : (byte)0;
        }

        BinaryPrimitives.WriteInt32LittleEndian(buffer.Slice(offset, 4), view.Gates.Count);
        offset += 4;
        foreach (SettlementGateEntry gate in view.Gates)
        {
            BinaryPrimitives.WriteInt64LittleEndian(buffer.Slice(offset, 8), gate.StructureId);
            offset += 8;
            buffer[offset++] = gate.GateOpen ? (byte)1 : (byte)0;
        }

        BinaryPrimitives.WriteInt32LittleEndian(buffer.Slice(offset, 4), view.NearbySettlements.Count);
        offset += 4;
        foreach (NearbySettlementEntry nearby in view.NearbySettlements)
        {
            BinaryPrimitives.WriteInt32LittleEndian(buffer.Slice(offset, 4), nearby.SettlementId);
            offset += 4;
            DeterministicSerializer.WriteString(buffer, ref offset, nearby.Name);
            buffer[offset++] = nearby.UpkeepState;
        }

        return bytes;
    }

    /// <summary>
    /// Returns null for the one-byte empty payload and a validated view for content. Bad markers,
    /// invalid flags, over-cap counts or lengths, bad UTF-8 and trailing bytes throw
    /// InvalidDataException from the checks here.
    /// </summary>
    public static SettlementStateView? FromBytes(ReadOnlySpan<byte> data)
    {
        int offset = 0;
        ProtocolBinaryIO.EnsureRemaining(data, offset, 1, "settlement state marker");
        byte marker = data[offset++];
        if (marker == 0)
        {
            // The empty marker must be the whole payload, which keeps a single encoding for "no
            // snapshot".
            if (offset != data.Length)
            {
                throw new InvalidDataException("SettlementState empty payload has trailing bytes.");
            }
            return null;
        }
        if (marker != 1)
        {
            throw new InvalidDataException("SettlementState payload has an invalid marker.");
        }

        ProtocolBinaryIO.EnsureRemaining(data, offset, 4 + 4, "settlement state header");
        int viewerPlayerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        int settlementId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;

        // An empty name is allowed only when the settlement id is 0, the nearby-only case.
        // Validate later requires the name to be empty there.
        string name = ReadStrictString(data, ref offset, MaxSettlementNameUtf8Bytes, 24,
            allowEmpty: settlementId == 0, "settlement name");

        // One check covers role, treasury, upkeep state, debt periods and the member count, 18
        // bytes in all.
        ProtocolBinaryIO.EnsureRemaining(data, offset, 1 + 8 + 1 + 4 + 4, "settlement state body");
        byte viewerRole = data[offset++];
        long treasuryBalance = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, 8));
        offset += 8;
        byte upkeepState = data[offset++];
        int upkeepDebtPeriods = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;

        int memberCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        // The count is range-checked before the array is allocated, so a corrupt count cannot
        // request an oversized array.
        if (memberCount < 0 || memberCount > MaxMembers)
            throw new InvalidDataException("SettlementState payload has invalid member count.");

        var members = new SettlementMemberEntry[memberCount];
        for (int i = 0; i < memberCount; i++)
        {
            // Member keys use the 192-byte cap and a 64-character cap, and may not be empty.
            string memberKey = ReadStrictString(data, ref offset, MaxSettlerKeyUtf8Bytes, MaxNearbySettlements, allowEmpty: false, $"settlement member[{i}] key");
            ProtocolBinaryIO.EnsureRemaining(data, offset, 2, $"settlement member[{i}] tail");
            byte role = data[offset++];
            byte onlineFlag = data[offset++];
            // Only 0 and 1 are accepted, so each decoded flag re-encodes to the same byte.
            if (onlineFlag > 1)
            {
                throw new InvalidDataException($"SettlementState payload has invalid online marker for member {i}.");
            }
            bool isOnline = onlineFlag == 1;
            members[i] = new SettlementMemberEntry(memberKey, role, isOnline);
        }

        ProtocolBinaryIO.EnsureRemaining(data, offset, 4, "settlement gate count");
        int gateCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        if (gateCount < 0 || gateCount > MaxGateCount)
            throw new InvalidDataException("SettlementState payload has invalid gate count.");

        var gates = new SettlementGateEntry[gateCount];
        for (int i = 0; i < gateCount; i++)
        {
            // Each gate row is a fixed 9 bytes, checked in one step before both reads.
            ProtocolBinaryIO.EnsureRemaining(data, offset, 8 + 1, $"settlement gate[{i}]");
            long structureId = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(offset, 8));
            offset += 8;
            byte gateOpenFlag = data[offset++];
            if (gateOpenFlag > 1)
            {
                throw new InvalidDataException($"SettlementState payload has invalid gate marker for gate {i}.");
            }
            bool gateOpen = gateOpenFlag == 1;
            gates[i] = new SettlementGateEntry(structureId, gateOpen);
        }

        ProtocolBinaryIO.EnsureRemaining(data, offset, 4, "nearby settlement count");
        int nearbyCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        if (nearbyCount < 0 || nearbyCount > MaxNearbySettlements)
            throw new InvalidDataException("SettlementState payload has invalid nearby count.");

        var nearby = new NearbySettlementEntry[nearbyCount];
        for (int i = 0; i < nearbyCount; i++)
        {
            // Nearby names, unlike the own settlement name, may never be empty.
            ProtocolBinaryIO.EnsureRemaining(data, offset, 4, $"nearby settlement[{i}]");
            int nearbyId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            string nearbyName = ReadStrictString(data, ref offset, MaxSettlementNameUtf8Bytes, 24, allowEmpty: false, $"nearby settlement[{i}] name");
            ProtocolBinaryIO.EnsureRemaining(data, offset, 1, $"nearby settlement[{i}] state");
            byte nearbyState = data[offset++];
            nearby[i] = new NearbySettlementEntry(nearbyId, nearbyName, nearbyState);
        }

        // Rejecting leftovers means the whole length of an accepted payload is accounted for by
        // its fields.
        if (offset != data.Length)
        {
            throw new InvalidDataException("SettlementState payload has trailing bytes.");
        }

        var result = new SettlementStateView(
            viewerPlayerId, settlementId, name, viewerRole, treasuryBalance,
            upkeepState, upkeepDebtPeriods,
            members, gates, nearby);
        // The structural pass above checks only lengths, counts and flags. Roles, enum values,
        // duplicates, positive ids and the nearby-only zeroing rules are enforced here, by the
        // same pass ToBytes runs.
        Validate(result, requireContent: true);
        return result;
    }

    /// <summary>
    /// Strict UTF-8 decode of a length-prefixed name/key field. A decoder failure is rethrown
    /// as InvalidDataException with the DecoderFallbackException as InnerException, so FromBytes
    /// only ever throws InvalidDataException. Also enforces the per-field maxChars cap.
    /// </summary>
    private static string ReadStrictString(ReadOnlySpan<byte> data, ref int offset, int maxUtf8Bytes, int maxChars, bool allowEmpty, string label)
    {
        ProtocolBinaryIO.EnsureRemaining(data, offset, 4, label + " length");
        int byteCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        // For example, a settlement name prefix of 72 passes and 73 fails before any decoding. A
        // zero prefix fails unless allowEmpty is set.
        if (byteCount < 0 || byteCount > maxUtf8Bytes || (!allowEmpty && byteCount == 0))
        {
            throw new InvalidDataException($"SettlementState payload has invalid {label} length.");
        }
        ProtocolBinaryIO.EnsureRemaining(data, offset, byteCount, label);
        try
        {
            string value = StrictUtf8.GetString(data.Slice(offset, byteCount));
            // offset advances only after a successful decode.
            offset += byteCount;
            // The byte cap alone is not enough: 25 ASCII letters are only 25 bytes, yet they
            // exceed the 24-character name cap and are rejected here.
            if (value.Length > maxChars)
                throw new InvalidDataException($"SettlementState payload has invalid {label}.");
            return value;
        }
        catch (System.Text.DecoderFallbackException ex)
        {
            throw new InvalidDataException($"SettlementState payload has invalid UTF-8 in {label}.", ex);
        }
    }

    /// <summary>
    /// Applies the semantic rules shared by encoder and decoder. With requireContent set, a
    /// content-marker view that reports no content is an error.
    /// </summary>
    private static void Validate(SettlementStateView view, bool requireContent)
    {
        // Settlement id, balance and debt must be non-negative, and the viewer id strictly
        // positive.
        if (view.ViewerPlayerId <= 0 || view.SettlementId < 0 || view.TreasuryBalance < 0
            || view.UpkeepDebtPeriods < 0 || view.Members is null || view.Gates is null || view.NearbySettlements is null)
        {
            throw new InvalidDataException("SettlementState has an invalid header.");
        }
        if (requireContent && !view.HasContent)
        {
            throw new InvalidDataException("SettlementState content marker carries no content.");
        }
        if (view.Members.Count > MaxMembers || view.Gates.Count > MaxGateCount
            || view.NearbySettlements.Count > MaxNearbySettlements)
        {
            throw new InvalidDataException("SettlementState exceeds a bounded row count.");
        }
        // The cast does no range check, so Enum.IsDefined is what rejects bytes with no named
        // upkeep state.
        if (!Enum.IsDefined(typeof(SettlementUpkeepState), (SettlementUpkeepState)view.UpkeepState))
        {
            throw new InvalidDataException("SettlementState has an invalid upkeep state.");
        }
        ValidateString(view.Name, MaxSettlementNameUtf8Bytes, 24, allowEmpty: view.SettlementId == 0, "settlement name");
        // Settlement id 0 is the nearby-only view. Every own-charter field, including members and
        // gates, must be zero or empty, while nearby rows remain allowed.
        if (view.SettlementId == 0)
        {
            if (view.Name.Length != 0 || view.ViewerRole != 0 || view.TreasuryBalance != 0
                || view.UpkeepState != 0 || view.UpkeepDebtPeriods != 0
                || view.Members.Count != 0 || view.Gates.Count != 0)
            {
                throw new InvalidDataException("SettlementState nearby-only view has invalid own-charter fields.");
            }
        }
        else
        {
            // Inside a charter the viewer needs a defined, non-zero role.
            if (!Enum.IsDefined(typeof(SettlementRole), (SettlementRole)view.ViewerRole) || view.ViewerRole == 0)
                throw new InvalidDataException("SettlementState has an invalid viewer role.");
        }

        // Ordinal comparison treats keys that differ only in case as distinct.
        var seenMembers = new HashSet<string>(StringComparer.Ordinal);
        foreach (SettlementMemberEntry member in view.Members)
        {
            ValidateString(member.MemberKey, MaxSettlerKeyUtf8Bytes, MaxNearbySettlements, allowEmpty: false, "member key");
            if (!Enum.IsDefined(typeof(SettlementRole), (SettlementRole)member.Role) || member.Role == 0)
                throw new InvalidDataException("SettlementState has an invalid member role.");
            if (!seenMembers.Add(member.MemberKey))
                throw new InvalidDataException("SettlementState has a duplicate member key.");
        }
        var seenGates = new HashSet<long>();
        foreach (SettlementGateEntry gate in view.Gates)
        {
            // Gate ids must be positive and unique; a zero id and a repeated id produce the same
            // error.
            if (gate.StructureId <= 0 || !seenGates.Add(gate.StructureId))
                throw new InvalidDataException("SettlementState has an invalid gate structure id.");
        }
        var seenNearby = new HashSet<int>();
        foreach (NearbySettlementEntry nearby in view.NearbySettlements)
        {
            // A nearby row must have a positive id that differs from the viewer's own settlement
            // and from every earlier row, plus a defined upkeep state.
            if (nearby.SettlementId <= 0 || nearby.SettlementId == view.SettlementId || !seenNearby.Add(nearby.SettlementId)
                || !Enum.IsDefined(typeof(SettlementUpkeepState), (SettlementUpkeepState)nearby.UpkeepState))
                throw new InvalidDataException("SettlementState has an invalid nearby settlement row.");
            ValidateString(nearby.Name, MaxSettlementNameUtf8Bytes, 24, allowEmpty: false, "nearby settlement name");
        }
    }

    /// <summary>
    /// Rules for the empty marker: every field zero or empty except ViewerPlayerId, which may be 0
    /// or positive because only negatives are rejected.
    /// </summary>
    private static void ValidateEmpty(SettlementStateView view)
    {
        if (view.ViewerPlayerId < 0 || view.SettlementId != 0 || view.Name is null || view.Name.Length != 0
            || view.ViewerRole != 0 || view.TreasuryBalance != 0 || view.UpkeepState != 0 || view.UpkeepDebtPeriods != 0
            || view.Members is null || view.Members.Count != 0 || view.Gates is null || view.Gates.Count != 0
            || view.NearbySettlements is null || view.NearbySettlements.Count != 0)
        {
            throw new InvalidDataException("SettlementState has invalid empty-marker state.");
        }
    }

    /// <summary>
    /// Checks the character count first, then the strict UTF-8 byte count, mirroring the two caps
    /// ReadStrictString applies when decoding.
    /// </summary>
    private static void ValidateString(string value, int maxUtf8Bytes, int maxChars, bool allowEmpty, string label)
    {
        if (value is null || value.Length > maxChars || (!allowEmpty && value.Length == 0))
        {
            throw new InvalidDataException($"SettlementState has an invalid {label}.");
        }
        try
        {
            // A string with an unpaired surrogate cannot be encoded strictly and throws, and the
            // catch below rethrows it as InvalidDataException.
            if (StrictUtf8.GetByteCount(value) > maxUtf8Bytes)
                throw new InvalidDataException($"SettlementState has an oversized {label}.");
        }
        catch (System.Text.EncoderFallbackException ex)
        {
            throw new InvalidDataException($"SettlementState has invalid UTF-16 in {label}.", ex);
        }
    }
}
