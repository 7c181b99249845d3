/*
 * Encodes a player's settlement membership view (an optional Home context plus incoming and
 * outgoing invitation lists) as a marker-prefixed little-endian payload, and decodes it with
 * strict bounds. A first byte of 0 means no view, and 1 means a view with content. ToBytes
 * validates, sizes the whole buffer up front and writes it in one pass. FromBytes checks the
 * remaining length before each read, validates each record as it is built, then re-validates the
 * whole view. Both directions share the Validate* and IsValid* helpers, so names, roles, ids,
 * counts and duplicates follow the same rules either way.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using BrileTec.Shared.Settlement;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Strict Settlement membership/invitation section. These bytes are
/// authoritative-server content and are not independent tamper-proof signatures.
/// </summary>
public static class SettlementMembershipStateSectionSerializer
{
    private const int MaxSettlementNameLength = 24;
    private const int MaxSettlementNameUtf8Bytes = MaxSettlementNameLength * 3;
    private const int MaxPlayerNameUtf8Bytes = 64;
    /// <summary>
    /// Applies to the incoming and outgoing lists separately. On read it is checked before the
    /// arrays are allocated; on write it is checked by ValidateView.
    /// </summary>
    private const int MaxInvitationCount = 16;

    /// <summary>
    /// Created with no byte-order mark and with throwing enabled. GetString throws
    /// DecoderFallbackException on malformed bytes and GetByteCount throws EncoderFallbackException
    /// on unpaired surrogates, and the readers and IsValidStrictString rely on these exceptions.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

    public static byte[] ToBytes(SettlementMembershipStateView? view)
    {
        // A null view encodes as the single byte 0, which FromBytes decodes back to null.
        if (view is null)
        {
            return new byte[1];
        }

        // The lists are checked for null here, ahead of ValidateEmpty and the sizing loops, which
        // read their Count.
        ValidateInvitationLists(view);
        // An empty view also collapses to the single 0 byte. Its viewer id and creation authority
        // are not carried, and FromBytes returns null for it rather than an empty view.
        if (!view.HasContent)
        {
            ValidateEmpty(view);
            return new byte[1];
        }

        ValidateView(view);
        // The fixed part is the 1-byte marker, the 4-byte viewer id, the 1-byte resolution and the
        // two 4-byte list counts, 14 bytes in all. The buffer is sized exactly, so the writes
        // below end on its last byte.
        int size = 1 + sizeof(int) + 1 + sizeof(int) * 2;
        SettlementHomeBuildContext? home = view.Home;
        if (home is not null)
        {
            // The Home block adds its id, the name's encoded size, the arena index, two 4-byte
            // floats (counted as sizeof(int)) and the role and upkeep bytes, giving 18 bytes plus
            // the name.
            size += sizeof(int)
                  + DeterministicSerializer.GetStringSize(home.SettlementName)
                  + sizeof(int) + sizeof(int) + sizeof(int) + 1 + 1;
        }
        foreach (SettlementIncomingInvitationEntry invite in view.IncomingInvitations)
        {
            // Each incoming row is 9 bytes (id, role, expiry tick) plus both encoded strings. Each
            // outgoing row below is 13 bytes plus the target name.
            size += sizeof(int) + DeterministicSerializer.GetStringSize(invite.SettlementName)
                  + DeterministicSerializer.GetStringSize(invite.InviterName) + sizeof(byte) + sizeof(int);
        }
        foreach (SettlementOutgoingInvitationEntry invite in view.OutgoingInvitations)
        {
            size += sizeof(int) * 2 + DeterministicSerializer.GetStringSize(invite.TargetName) + sizeof(byte) + sizeof(int);
        }

        var output = new byte[size];
        var span = output.AsSpan();
        int offset = 0;
        span[offset++] = 1;
        WriteInt32(span, ref offset, view.ViewerPlayerId);
        span[offset++] = (byte)view.HomeResolution;
        // Home is written only when present. ValidateView has already tied its presence to a Sole
        // resolution, which is how FromBytes knows whether to read it.
        if (home is not null)
        {
            WriteInt32(span, ref offset, home.SettlementId);
            DeterministicSerializer.WriteString(span, ref offset, home.SettlementName);
            WriteInt32(span, ref offset, home.ArenaIndex);
            WriteSingle(span, ref offset, home.AnchorWorldX);
            WriteSingle(span, ref offset, home.AnchorWorldZ);
            span[offset++] = home.ViewerRole;
            span[offset++] = home.UpkeepState;
        }

        // Each list is preceded by its count, so the reader can bound and allocate the list before
        // reading rows.
        WriteInt32(span, ref offset, view.IncomingInvitations.Count);
        foreach (SettlementIncomingInvitationEntry invite in view.IncomingInvitations)
        {
            WriteInt32(span, ref offset, invite.SettlementId);
            DeterministicSerializer.WriteString(span, ref offset, invite.SettlementName);
            DeterministicSerializer.WriteString(span, ref offset, invite.InviterName);
            span[offset++] = invite.EntryRole;
            WriteInt32(span, ref offset, invite.ExpiresTick);
        }
        WriteInt32(span, ref offset, view.OutgoingInvitations.Count);
        foreach (SettlementOutgoingInvitationEntry invite in view.OutgoingInvitations)
        {
            WriteInt32(span, ref offset, invite.SettlementId);
            WriteInt32(span, ref offset, invite.TargetPlayerId);
            DeterministicSerializer.WriteString(span, ref offset, invite.TargetName);
            span[offset++] = invite.EntryRole;
            WriteInt32(span, ref offset, invite.ExpiresTick);
        }
        return output;
    }

    public static SettlementMembershipStateView? FromBytes(ReadOnlySpan<byte> data)
    {
        int offset = 0;
        ProtocolBinaryIO.EnsureRemaining(data, offset, 1, "settlement membership marker");
        byte marker = data[offset++];
        // Marker 0 must be the entire payload; any byte after it is rejected rather than ignored.
        if (marker == 0)
        {
            if (offset != data.Length)
            {
                throw new InvalidDataException("SettlementMembershipState empty payload has trailing bytes.");
            }
            return null;
        }
        if (marker != 1)
        {
            throw new InvalidDataException("SettlementMembershipState payload has an invalid marker.");
        }

        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) + 1, "settlement membership header");
        int viewerPlayerId = ReadInt32(data, ref offset);
        // A content payload always names a positive viewer, unlike the empty form.
        if (viewerPlayerId <= 0)
        {
            throw new InvalidDataException("SettlementMembershipState payload has an invalid viewer id.");
        }

        byte homeResolutionByte = data[offset++];
        // The byte is checked against the enum's defined values before it is cast, so unknown
        // resolutions are refused.
        if (!Enum.IsDefined((SettlementHomeResolutionState)homeResolutionByte))
        {
            throw new InvalidDataException("SettlementMembershipState payload has an invalid Home resolution.");
        }
        var resolution = (SettlementHomeResolutionState)homeResolutionByte;
        SettlementHomeBuildContext? home = null;
        // Only a Sole resolution carries a Home block. Any other defined value goes straight to
        // the incoming count, matching the writer.
        if (resolution == SettlementHomeResolutionState.Sole)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), "settlement Home id");
            int homeId = ReadInt32(data, ref offset);
            string homeName = ReadCappedString(data, ref offset, MaxSettlementNameLength,
                "Home settlement name");
            // This is the fixed Home tail (arena index, two floats and two bytes). Its 14 bytes
            // are checked at once, so the reads below cannot run short.
            ProtocolBinaryIO.EnsureRemaining(
                data,
                offset,
                sizeof(int) + sizeof(float) * 2 + sizeof(byte) * 2,
                "settlement Home context");
            int arenaIndex = ReadInt32(data, ref offset);
            float anchorX = ReadSingle(data, ref offset);
            float anchorZ = ReadSingle(data, ref offset);
            byte role = data[offset++];
            byte upkeep = data[offset++];
            home = new SettlementHomeBuildContext(homeId, homeName, arenaIndex, anchorX, anchorZ, role, upkeep);
            // Each decoded record is validated immediately, so a bad row fails before the rest of
            // the payload is read.
            ValidateHome(home);
        }

        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), "incoming settlement invitation count");
        // ReadCount caps the count at 16 before the array is allocated, so a bad count cannot
        // force a large allocation.
        int incomingCount = ReadCount(data, ref offset, "incoming");
        var incoming = new SettlementIncomingInvitationEntry[incomingCount];
        for (int i = 0; i < incomingCount; i++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), $"incoming settlement invitation[{i}] id");
            int settlementId = ReadInt32(data, ref offset);
            string settlementName = ReadCappedString(data, ref offset, MaxSettlementNameLength,
                $"incoming invitation[{i}] settlement name");
            string inviterName = ReadCappedPlayerName(data, ref offset, $"incoming invitation[{i}] inviter name");
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(byte) + sizeof(int), $"incoming settlement invitation[{i}] tail");
            byte role = data[offset++];
            int expires = ReadInt32(data, ref offset);
            var invite = new SettlementIncomingInvitationEntry(settlementId, settlementName, inviterName, role, expires);
            ValidateIncoming(invite);
            incoming[i] = invite;
        }

        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), "outgoing settlement invitation count");
        int outgoingCount = ReadCount(data, ref offset, "outgoing");
        var outgoing = new SettlementOutgoingInvitationEntry[outgoingCount];
        for (int i = 0; i < outgoingCount; i++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) * 2, $"outgoing settlement invitation[{i}] ids");
            int settlementId = ReadInt32(data, ref offset);
            int targetId = ReadInt32(data, ref offset);
            string targetName = ReadCappedPlayerName(data, ref offset, $"outgoing invitation[{i}] target name");
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(byte) + sizeof(int), $"outgoing settlement invitation[{i}] tail");
            byte role = data[offset++];
            int expires = ReadInt32(data, ref offset);
            var invite = new SettlementOutgoingInvitationEntry(settlementId, targetId, targetName, role, expires);
            ValidateOutgoing(invite);
            outgoing[i] = invite;
        }

        // Every byte must be consumed; leftover bytes after the outgoing list make the payload
        // invalid.
        if (offset != data.Length)
        {
            throw new InvalidDataException("SettlementMembershipState payload has trailing bytes.");
        }
        var view = new SettlementMembershipStateView(viewerPlayerId, resolution, home, incoming, outgoing);
        // Marker 1 must carry content, so an empty state has exactly one encoding, the single 0
        // byte.
        if (!view.HasContent)
        {
            throw new InvalidDataException("SettlementMembershipState content marker carried no content.");
        }
        // Runs the whole-view checks that per-row validation cannot make: duplicate incoming
        // settlement ids, duplicate outgoing targets and the Home/resolution pairing.
        ValidateView(view);
        return view;
    }

    private static int ReadCount(ReadOnlySpan<byte> data, ref int offset, string label)
    {
        int count = ReadInt32(data, ref offset);
        if (count < 0 || count > MaxInvitationCount)
        {
            throw new InvalidDataException($"SettlementMembershipState payload has an invalid {label} invitation count.");
        }
        return count;
    }

    private static string ReadCappedString(ReadOnlySpan<byte> data, ref int offset, int maxLength, string label)
    {
        // The encoded-byte limit is always the 72-byte settlement-name cap, whatever maxLength is.
        // maxLength then limits the decoded character count, and an empty result is rejected.
        string value = ReadStrictUtf8String(data, ref offset, MaxSettlementNameUtf8Bytes, label);
        if (value.Length == 0 || value.Length > maxLength)
        {
            throw new InvalidDataException($"SettlementMembershipState payload has an invalid {label}.");
        }
        return value;
    }

    private static string ReadCappedPlayerName(ReadOnlySpan<byte> data, ref int offset, string label)
    {
        string value = ReadStrictUtf8String(
            data,
            ref offset,
            MaxPlayerNameUtf8Bytes,
            label);
        // Applies the same non-blank, surrogate and 64-byte rules that ValidateIncoming and
        // ValidateOutgoing use on write.
        if (!IsValidPlayerName(value))
        {
            throw new InvalidDataException($"SettlementMembershipState payload has an invalid {label}.");
        }
        return value;
    }

    private static string ReadStrictUtf8String(
        ReadOnlySpan<byte> data,
        ref int offset,
        int maxUtf8Bytes,
        string label)
    {
        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), label + " length");
        // The expected layout is a 4-byte little-endian byte length followed by that many UTF-8
        // bytes. Zero and over-cap lengths are refused before any bytes are decoded.
        int length = ReadInt32(data, ref offset);
        if (length <= 0 || length > maxUtf8Bytes)
        {
            throw new InvalidDataException(
                $"SettlementMembershipState payload has an invalid {label} length.");
        }
        ProtocolBinaryIO.EnsureRemaining(data, offset, length, label);
        try
        {
            string value = StrictUtf8.GetString(data.Slice(offset, length));
            // The offset moves only after a successful decode. Malformed UTF-8 surfaces as an
            // InvalidDataException that carries the decoder exception.
            offset += length;
            return value;
        }
        catch (DecoderFallbackException ex)
        {
            throw new InvalidDataException(
                $"SettlementMembershipState payload has invalid UTF-8 in {label}.",
                ex);
        }
    }

    private static void ValidateView(SettlementMembershipStateView view)
    {
        ValidateInvitationLists(view);
        if (view.ViewerPlayerId <= 0)
        {
            throw new InvalidDataException("SettlementMembershipState requires a positive viewer id.");
        }
        // Comparing the two booleans requires Home to be present exactly when the resolution is
        // Sole, so a Sole resolution without a Home and a Home without Sole both fail.
        if (!Enum.IsDefined(view.HomeResolution) ||
            (view.HomeResolution == SettlementHomeResolutionState.Sole) != (view.Home is not null))
        {
            throw new InvalidDataException("SettlementMembershipState has an inconsistent Home resolution.");
        }
        if (view.IncomingInvitations.Count > MaxInvitationCount ||
            view.OutgoingInvitations.Count > MaxInvitationCount)
        {
            throw new InvalidDataException("SettlementMembershipState exceeds the invitation cap.");
        }
        SettlementHomeBuildContext? home = view.Home;
        if (home is not null)
        {
            ValidateHome(home);
        }
        // Incoming invitations must be unique by settlement and outgoing ones by target player.
        // The same settlement may appear in several outgoing rows.
        var incomingIds = new HashSet<int>();
        foreach (SettlementIncomingInvitationEntry invite in view.IncomingInvitations)
        {
            ValidateIncoming(invite);
            if (!incomingIds.Add(invite.SettlementId))
            {
                throw new InvalidDataException("SettlementMembershipState has duplicate incoming settlement invitations.");
            }
        }
        var outgoingTargets = new HashSet<int>();
        foreach (SettlementOutgoingInvitationEntry invite in view.OutgoingInvitations)
        {
            ValidateOutgoing(invite);
            if (!outgoingTargets.Add(invite.TargetPlayerId))
            {
                throw new InvalidDataException("SettlementMembershipState has duplicate outgoing target invitations.");
            }
        }
    }

    private static void ValidateInvitationLists(SettlementMembershipStateView view)
    {
        if (view.IncomingInvitations is null || view.OutgoingInvitations is null)
        {
            throw new InvalidDataException("SettlementMembershipState requires non-null invitation lists.");
        }
    }

    private static void ValidateEmpty(SettlementMembershipStateView view)
    {
        // An empty view may keep a nonzero viewer id only when it matches the
        // invitation creation authority's viewer.
        if ((view.ViewerPlayerId != 0
             && view.InvitationCreationAuthority?.ViewerPlayerId != view.ViewerPlayerId) ||
            view.HomeResolution != SettlementHomeResolutionState.Empty ||
            view.Home is not null ||
            view.IncomingInvitations.Count != 0 || view.OutgoingInvitations.Count != 0)
        {
            throw new InvalidDataException("SettlementMembershipState empty view must match the exact empty state.");
        }
    }

    private static void ValidateHome(SettlementHomeBuildContext home)
    {
        // Anchors must be finite, so NaN and infinities are refused. The viewer role must be a
        // defined role whose value is at least Resident.
        if (home.SettlementId <= 0 || !IsValidSettlementName(home.SettlementName) || home.ArenaIndex < 0 ||
            !float.IsFinite(home.AnchorWorldX) || !float.IsFinite(home.AnchorWorldZ) ||
            !Enum.IsDefined((SettlementRole)home.ViewerRole) || home.ViewerRole < (byte)SettlementRole.Resident ||
            !Enum.IsDefined((SettlementUpkeepState)home.UpkeepState))
        {
            throw new InvalidDataException("SettlementMembershipState has an invalid Home context.");
        }
    }

    private static void ValidateIncoming(SettlementIncomingInvitationEntry invite)
    {
        // Expiry ticks may be zero but not negative, and the role must be Guest or Resident.
        if (invite.SettlementId <= 0 || !IsValidSettlementName(invite.SettlementName) ||
            !IsValidPlayerName(invite.InviterName) || !IsInvitationRole(invite.EntryRole) || invite.ExpiresTick < 0)
        {
            throw new InvalidDataException("SettlementMembershipState has an invalid incoming invitation.");
        }
    }

    private static void ValidateOutgoing(SettlementOutgoingInvitationEntry invite)
    {
        if (invite.SettlementId <= 0 || invite.TargetPlayerId <= 0 || !IsValidPlayerName(invite.TargetName) ||
            !IsInvitationRole(invite.EntryRole) || invite.ExpiresTick < 0)
        {
            throw new InvalidDataException("SettlementMembershipState has an invalid outgoing invitation.");
        }
    }

    /// <summary>
    /// Only these two roles can be offered by an invitation; other defined roles fail validation.
    /// </summary>
    private static bool IsInvitationRole(byte role)
        => role == (byte)SettlementRole.Guest || role == (byte)SettlementRole.Resident;

    private static bool IsValidSettlementName(string? value)
    {
        // User text is strictly UTF-8 and capped in encoded bytes as well as
        // characters: 24 characters permit at most 72 encoded bytes.
        return IsValidStrictString(value, MaxSettlementNameLength, MaxSettlementNameUtf8Bytes);
    }

    private static bool IsValidPlayerName(string? value)
    {
        // Player names have no character cap, only the 64-byte UTF-8 limit and the non-blank rule.
        return IsValidStrictString(value, int.MaxValue, MaxPlayerNameUtf8Bytes);
    }

    private static bool IsValidStrictString(string? value, int maxChars, int maxUtf8Bytes)
    {
        // Null, empty and whitespace-only strings are all invalid before any encoding work is
        // done.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maxChars)
        {
            return false;
        }
        // Strict encoding rejects unpaired surrogates.
        try
        {
            return StrictUtf8.GetByteCount(value) <= maxUtf8Bytes;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    private static void WriteInt32(Span<byte> data, ref int offset, int value)
    {
        // All integers are little-endian. Slice throws if fewer than four bytes remain, but the
        // readers check with EnsureRemaining first and the writer's buffer is sized exactly.
        BinaryPrimitives.WriteInt32LittleEndian(
            data.Slice(offset, sizeof(int)),
            value);
        offset += sizeof(int);
    }
    private static int ReadInt32(ReadOnlySpan<byte> data, ref int offset)
    {
        int value = BinaryPrimitives.ReadInt32LittleEndian(
            data.Slice(offset, sizeof(int)));
        offset += sizeof(int);
        return value;
    }
    private static void WriteSingle(Span<byte> data, ref int offset, float value)
    {
        BinaryPrimitives.WriteSingleLittleEndian(
            data.Slice(offset, sizeof(float)),
            value);
        offset += sizeof(float);
    }
    private static float ReadSingle(ReadOnlySpan<byte> data, ref int offset)
    {
        // Reads the raw float bits as written; finiteness is checked by ValidateHome, not here.
        float value = BinaryPrimitives.ReadSingleLittleEndian(
            data.Slice(offset, sizeof(float)));
        offset += sizeof(float);
        return value;
    }
}
