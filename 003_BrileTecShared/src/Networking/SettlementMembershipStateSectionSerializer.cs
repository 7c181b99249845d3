/*
 * Converts a viewer's settlement membership view (Home resolution, optional Home context, incoming
 * and outgoing invitations) to and from a little-endian section that opens with a one-byte marker.
 * Marker 0 means no content. Marker 1 is followed by the viewer id, the resolution byte, the Home
 * block only when the resolution is Sole, and then two counted invitation lists. Both directions
 * share one set of validators: ToBytes checks before it sizes the buffer, and FromBytes checks
 * each entry as it is read and then checks the whole view, including the Sole/Home match and id
 * uniqueness. InvitationCreationAuthority is not written here, and a decoded view leaves it unset.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CombatCore.Determinism;
using BrileTec.Shared.Settlement;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Binary section for the settlement membership view: little-endian,
/// int counts, strict UTF-8 strings, exact-length reads and in-section
/// id-uniqueness enforced on decode.
/// </summary>
public static class SettlementMembershipStateSectionSerializer
{
    /// <summary>
    /// The byte cap applies to settlement names both when reading and in IsValidSettlementName, on
    /// top of the character cap in SettlementTuning.
    /// </summary>
    private const int MaxSettlementNameUtf8Bytes = 72;
    /// <summary>
    /// With throwOnInvalidBytes, decoding malformed bytes raises DecoderFallbackException, and
    /// counting bytes for a string with an unpaired surrogate raises EncoderFallbackException. Both
    /// are turned into rejection below.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static byte[] ToBytes(SettlementMembershipStateView? view)
    {
        // A null view and a view without content both encode as the single byte 0, and FromBytes
        // returns null for that byte, not Empty.
        if (view is null)
            return new byte[] { 0 };
        // The lists are checked for null first because HasContent and ValidateEmpty both read
        // their Count.
        ValidateInvitationLists(view);
        if (!view.HasContent)
        {
            // A view with no content must match the empty state exactly. For example, viewer 7
            // with no Home and no invitations encodes only if InvitationCreationAuthority also
            // names viewer 7, while viewer 0 needs no authority.
            ValidateEmpty(view);
            return new byte[] { 0 };
        }

        ValidateView(view);
        // The fixed part is 14 bytes: marker, viewer id, resolution byte and the two list counts.
        // The additions below must match exactly what the writes consume, since writing past the
        // end of the span throws.
        int length = 1 + 4 + 1 + 4 + 4;
        SettlementHomeBuildContext? home = view.Home;
        // ValidateView has already tied a non-null Home to a Sole resolution, which is the same
        // condition FromBytes uses to decide whether to read the Home block.
        if (home is not null)
        {
            length += 4 + DeterministicSerializer.GetStringSize(home.SettlementName) + 4 + 4 + 4 + 1 + 1;
        }
        foreach (SettlementIncomingInvitationEntry invite in view.IncomingInvitations)
        {
            length += 4 + DeterministicSerializer.GetStringSize(invite.SettlementName) +
                      DeterministicSerializer.GetStringSize(invite.InviterName) + 1 + 4;
        }
        foreach (SettlementOutgoingInvitationEntry invite in view.OutgoingInvitations)
        {
            length += 4 + 4 + DeterministicSerializer.GetStringSize(invite.TargetName) + 1 + 4;
        }

        var bytes = new byte[length];
        Span<byte> data = bytes;
        int offset = 0;
        data[offset++] = 1;
        WriteInt32(data, ref offset, view.ViewerPlayerId);
        data[offset++] = (byte)view.HomeResolution;
        // The Home block carries no presence flag, and the decoder infers it from the resolution
        // byte written just above.
        if (home is not null)
        {
            WriteInt32(data, ref offset, home.SettlementId);
            DeterministicSerializer.WriteString(data, ref offset, home.SettlementName);
            WriteInt32(data, ref offset, home.ArenaIndex);
            WriteSingle(data, ref offset, home.AnchorWorldX);
            WriteSingle(data, ref offset, home.AnchorWorldZ);
            data[offset++] = home.ViewerRole;
            data[offset++] = home.UpkeepState;
        }

        WriteInt32(data, ref offset, view.IncomingInvitations.Count);
        foreach (SettlementIncomingInvitationEntry invite in view.IncomingInvitations)
        {
            WriteInt32(data, ref offset, invite.SettlementId);
            DeterministicSerializer.WriteString(data, ref offset, invite.SettlementName);
            DeterministicSerializer.WriteString(data, ref offset, invite.InviterName);
            data[offset++] = invite.EntryRole;
            WriteInt32(data, ref offset, invite.ExpiresTick);
        }

        WriteInt32(data, ref offset, view.OutgoingInvitations.Count);
        foreach (SettlementOutgoingInvitationEntry invite in view.OutgoingInvitations)
        {
            WriteInt32(data, ref offset, invite.SettlementId);
            WriteInt32(data, ref offset, invite.TargetPlayerId);
            DeterministicSerializer.WriteString(data, ref offset, invite.TargetName);
            data[offset++] = invite.EntryRole;
            WriteInt32(data, ref offset, invite.ExpiresTick);
        }

        return bytes;
    }

    public static SettlementMembershipStateView? FromBytes(ReadOnlySpan<byte> data)
    {
        int offset = 0;
        // Every fixed-size read is preceded by an EnsureRemaining check sized to that read, so a
        // truncated payload is caught by that check and not by an out-of-range slice.
        ProtocolBinaryIO.EnsureRemaining(data, offset, 1, "settlement membership marker");
        byte marker = data[offset++];
        if (marker == 0)
        {
            // The empty marker must be the whole payload, with no bytes after it.
            if (offset != data.Length)
                throw new InvalidDataException("SettlementMembershipState empty payload has trailing bytes.");
            return null;
        }
        if (marker != 1)
            throw new InvalidDataException("SettlementMembershipState payload has an invalid marker.");

        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) + 1, "settlement membership header");
        int viewer = ReadInt32(data, ref offset);
        if (viewer <= 0)
            throw new InvalidDataException("SettlementMembershipState payload has an invalid viewer id.");
        byte homeResolution = data[offset++];
        if (!Enum.IsDefined((SettlementHomeResolutionState)homeResolution))
            throw new InvalidDataException("SettlementMembershipState payload has an invalid Home resolution.");

        SettlementHomeBuildContext? home = null;
        // Only Sole reads a Home block. Ambiguous and None go straight to the incoming count,
        // matching the encoder, which writes Home only when it is non-null.
        if ((SettlementHomeResolutionState)homeResolution == SettlementHomeResolutionState.Sole)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), "settlement Home id");
            int settlementId = ReadInt32(data, ref offset);
            string settlementName = ReadCappedString(data, ref offset, SettlementTuning.MaxSettlementNameLength, "Home settlement name");
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) + sizeof(float) + sizeof(float) + 1 + 1, "settlement Home context");
            int arena = ReadInt32(data, ref offset);
            float anchorX = ReadSingle(data, ref offset);
            float anchorZ = ReadSingle(data, ref offset);
            byte role = data[offset++];
            byte upkeep = data[offset++];
            home = new SettlementHomeBuildContext(settlementId, settlementName, arena, anchorX, anchorZ, role, upkeep);
            ValidateHome(home);
        }

        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), "incoming settlement invitation count");
        // The count is bounded by MaxPendingInvitationsPerView before the array is allocated, so a
        // hostile count cannot force a large allocation.
        int incomingCount = ReadCount(data, ref offset, "incoming");
        var incoming = new SettlementIncomingInvitationEntry[incomingCount];
        for (int index = 0; index < incoming.Length; index++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), $"incoming settlement invitation[{index}] id");
            int settlementId = ReadInt32(data, ref offset);
            string settlementName = ReadCappedString(data, ref offset, SettlementTuning.MaxSettlementNameLength, $"incoming invitation[{index}] settlement name");
            string inviter = ReadCappedPlayerName(data, ref offset, $"incoming invitation[{index}] inviter name");
            ProtocolBinaryIO.EnsureRemaining(data, offset, 1 + sizeof(int), $"incoming settlement invitation[{index}] tail");
            byte entryRole = data[offset++];
            int expiresTick = ReadInt32(data, ref offset);
            var invite = new SettlementIncomingInvitationEntry(settlementId, settlementName, inviter, entryRole, expiresTick);
            // Each entry is validated right after it is read, so a bad row fails at its own index.
            // The duplicate checks wait for ValidateView.
            ValidateIncoming(invite);
            incoming[index] = invite;
        }

        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), "outgoing settlement invitation count");
        int outgoingCount = ReadCount(data, ref offset, "outgoing");
        var outgoing = new SettlementOutgoingInvitationEntry[outgoingCount];
        for (int index = 0; index < outgoing.Length; index++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int) * 2, $"outgoing settlement invitation[{index}] ids");
            int settlementId = ReadInt32(data, ref offset);
            int targetId = ReadInt32(data, ref offset);
            string targetName = ReadCappedPlayerName(data, ref offset, $"outgoing invitation[{index}] target name");
            ProtocolBinaryIO.EnsureRemaining(data, offset, 1 + sizeof(int), $"outgoing settlement invitation[{index}] tail");
            byte entryRole = data[offset++];
            int expiresTick = ReadInt32(data, ref offset);
            var invite = new SettlementOutgoingInvitationEntry(settlementId, targetId, targetName, entryRole, expiresTick);
            ValidateOutgoing(invite);
            outgoing[index] = invite;
        }

        // All declared content must end exactly at the end of the payload, and trailing bytes are
        // rejected.
        if (offset != data.Length)
            throw new InvalidDataException("SettlementMembershipState payload has trailing bytes.");

        var result = new SettlementMembershipStateView(
            viewer,
            (SettlementHomeResolutionState)homeResolution,
            home,
            incoming,
            outgoing);
        // Marker 1 with resolution None, no Home and empty lists is rejected, because the encoder
        // would have written marker 0 for that view.
        if (!result.HasContent)
            throw new InvalidDataException("SettlementMembershipState content marker carried no content.");
        // This repeats the per-entry checks and adds the Sole/Home consistency, the invitation
        // caps and the uniqueness rules for the whole view.
        ValidateView(result);
        return result;
    }

    private static int ReadCount(ReadOnlySpan<byte> data, ref int offset, string label)
    {
        int count = ReadInt32(data, ref offset);
        if (count is < 0 or > SettlementTuning.MaxPendingInvitationsPerView)
            throw new InvalidDataException($"SettlementMembershipState payload has an invalid {label} invitation count.");

        return count;
    }

    private static string ReadCappedString(ReadOnlySpan<byte> data, ref int offset, int maxLength, string label)
    {
        // The UTF-8 byte cap is always MaxSettlementNameUtf8Bytes whatever maxLength is, and
        // maxLength then bounds the decoded length in UTF-16 chars, so a name must pass both
        // limits.
        string value = ReadStrictUtf8String(data, ref offset, MaxSettlementNameUtf8Bytes, label);
        if (value.Length == 0 || value.Length > maxLength)
            throw new InvalidDataException($"SettlementMembershipState payload has an invalid {label}.");
        return value;
    }

    private static string ReadCappedPlayerName(ReadOnlySpan<byte> data, ref int offset, string label)
    {
        // Player names have only a UTF-8 byte cap and a not-blank rule, with no separate character
        // limit.
        string value = ReadStrictUtf8String(data, ref offset, SettlementTuning.MaxInvitationDisplayNameUtf8Bytes, label);
        if (!IsValidPlayerName(value))
            throw new InvalidDataException($"SettlementMembershipState payload has an invalid {label}.");

        return value;
    }

    private static string ReadStrictUtf8String(ReadOnlySpan<byte> data, ref int offset, int maxUtf8Bytes, string label)
    {
        ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), $"{label} length");
        int byteCount = ReadInt32(data, ref offset);
        // A zero length is rejected as well, so every string on the wire has at least one byte,
        // and a negative length fails here before any slicing.
        if (byteCount <= 0 || byteCount > maxUtf8Bytes)
            throw new InvalidDataException($"SettlementMembershipState payload has an invalid {label} length.");

        ProtocolBinaryIO.EnsureRemaining(data, offset, byteCount, label);
        // The offset moves forward only after a successful decode. Malformed UTF-8 is rethrown as
        // InvalidDataException, so callers see a single exception type for bad payloads.
        try
        {
            string value = StrictUtf8.GetString(data.Slice(offset, byteCount));
            offset += byteCount;
            return value;
        }
        catch (DecoderFallbackException exception)
        {
            throw new InvalidDataException($"SettlementMembershipState payload has invalid UTF-8 in {label}.", exception);
        }
    }

    private static void ValidateView(SettlementMembershipStateView view)
    {
        ValidateInvitationLists(view);
        if (view.ViewerPlayerId <= 0)
            throw new InvalidDataException("SettlementMembershipState requires a positive viewer id.");
        // A Sole resolution must carry the Home, and an Ambiguous or None
        // resolution must not.
        if (!Enum.IsDefined(view.HomeResolution) ||
            (view.HomeResolution == SettlementHomeResolutionState.Sole) == (view.Home is null))
        {
            throw new InvalidDataException("SettlementMembershipState has an inconsistent Home resolution.");
        }
        if (view.IncomingInvitations.Count > SettlementTuning.MaxPendingInvitationsPerView ||
            view.OutgoingInvitations.Count > SettlementTuning.MaxPendingInvitationsPerView)
        {
            throw new InvalidDataException("SettlementMembershipState exceeds the invitation cap.");
        }

        SettlementHomeBuildContext? home = view.Home;
        if (home is not null)
            ValidateHome(home);

        // Incoming invitations are unique by settlement id, so two invitations from the same
        // settlement are rejected.
        var incomingIds = new HashSet<int>();
        foreach (SettlementIncomingInvitationEntry invite in view.IncomingInvitations)
        {
            ValidateIncoming(invite);
            if (!incomingIds.Add(invite.SettlementId))
                throw new InvalidDataException("SettlementMembershipState has duplicate incoming settlement invitations.");
        }
        // Outgoing invitations are unique by target player, not by settlement, so inviting one
        // player from two settlements is rejected.
        var outgoingTargets = new HashSet<int>();
        foreach (SettlementOutgoingInvitationEntry invite in view.OutgoingInvitations)
        {
            ValidateOutgoing(invite);
            if (!outgoingTargets.Add(invite.TargetPlayerId))
                throw new InvalidDataException("SettlementMembershipState has duplicate outgoing target invitations.");
        }
    }

    private static void ValidateInvitationLists(SettlementMembershipStateView view)
    {
        if (view.IncomingInvitations is null || view.OutgoingInvitations is null)
            throw new InvalidDataException("SettlementMembershipState requires non-null invitation lists.");
    }

    private static void ValidateEmpty(SettlementMembershipStateView view)
    {
        // When the authority is null, the lifted comparison is false, and only viewer id 0 then
        // passes the first clause below.
        bool hasCreationAuthorityIdentity =
            view.InvitationCreationAuthority?.ViewerPlayerId == view.ViewerPlayerId;
        if ((view.ViewerPlayerId != 0 && !hasCreationAuthorityIdentity) ||
            view.HomeResolution != SettlementHomeResolutionState.None || view.Home is not null ||
            view.IncomingInvitations.Count != 0 || view.OutgoingInvitations.Count != 0)
        {
            throw new InvalidDataException("SettlementMembershipState empty view must match the exact empty state.");
        }
    }

    private static void ValidateHome(SettlementHomeBuildContext home)
    {
        // Anchor coordinates must be finite, so NaN and infinity are rejected in both directions.
        // The viewer role must be a defined SettlementRole value and at least 2.
        if (home.SettlementId <= 0 || !IsValidSettlementName(home.SettlementName) ||
            home.ArenaIndex < 0 || !float.IsFinite(home.AnchorWorldX) || !float.IsFinite(home.AnchorWorldZ) ||
            !Enum.IsDefined((SettlementRole)home.ViewerRole) ||
            home.ViewerRole < 2 ||
            !Enum.IsDefined((SettlementUpkeepState)home.UpkeepState))
        {
            throw new InvalidDataException("SettlementMembershipState has an invalid Home context.");
        }
    }

    private static void ValidateIncoming(SettlementIncomingInvitationEntry invite)
    {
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

    private static bool IsInvitationRole(byte role)
    {
        // Invitation entries accept only role bytes 1 and 2.
        return role is 1 or 2;
    }

    private static bool IsValidSettlementName(string value)
    {
        return IsValidStrictString(value, SettlementTuning.MaxSettlementNameLength, MaxSettlementNameUtf8Bytes);
    }

    private static bool IsValidPlayerName(string value)
    {
        // int.MaxValue disables the character check, so the UTF-8 byte cap is the only length
        // limit for player names.
        return IsValidStrictString(value, int.MaxValue, SettlementTuning.MaxInvitationDisplayNameUtf8Bytes);
    }

    private static bool IsValidStrictString(string value, int maxChars, int maxUtf8Bytes)
    {
        // Null, empty and whitespace-only strings are rejected here, although the decoder's length
        // check alone rejects only empty strings.
        if (string.IsNullOrWhiteSpace(value) || value.Length > maxChars)
            return false;
        try
        {
            // Counting bytes with the strict encoder also rejects strings it cannot encode, such
            // as those with an unpaired surrogate, because the exception becomes false.
            return StrictUtf8.GetByteCount(value) <= maxUtf8Bytes;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    private static void WriteInt32(Span<byte> data, ref int offset, int value)
    {
        // Each helper advances the shared offset by the width it wrote or read, so the callers'
        // field order alone defines the layout.
        BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, sizeof(int)), value);
        offset += sizeof(int);
    }

    private static int ReadInt32(ReadOnlySpan<byte> data, ref int offset)
    {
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
        float value = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(offset, sizeof(float)));
        offset += sizeof(float);
        return value;
    }
}
