/*
 * Converts a viewer's invitation-creation eligibility record to and from a fixed little-endian
 * layout. The layout is a 13-byte header (viewer id, settlement id, target count, founding-state
 * byte) followed by one 6-byte row per target (player id, guest-state byte, resident-state byte).
 * ToBytes runs Validate before it sizes and fills the buffer. FromBytes checks the same identity,
 * count, enum and uniqueness rules while it reads, so both directions reject the same shapes.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace BrileTec.Shared.Networking;

public static class SettlementInvitationCreationAuthoritySectionSerializer
{
    private const int HeaderBytes = sizeof(int) + sizeof(int) + sizeof(int) + 1;
    private const int EntryBytes = sizeof(int) + 1 + 1;
    public const int MaxTargetCount = 64;
    /// <summary>
    /// The largest payload is 13 + 64 * 6 = 397 bytes, with 13 bytes of header and 6 bytes for each
    /// row.
    /// </summary>
    public const int MaxPayloadBytes = HeaderBytes + MaxTargetCount * EntryBytes;

    public static byte[] ToBytes(SettlementInvitationCreationAuthorityView? view)
    {
        // A null view throws ArgumentNullException, while a non-null view with bad contents throws
        // InvalidDataException from Validate.
        ArgumentNullException.ThrowIfNull(view);
        Validate(view);
        // The buffer is sized exactly from the target count, so two targets give 13 + 2 * 6 = 25
        // bytes, and the loop below fills every byte.
        byte[] bytes = new byte[HeaderBytes + view.Targets.Count * EntryBytes];
        Span<byte> destination = bytes;
        BinaryPrimitives.WriteInt32LittleEndian(destination[..4], view.ViewerPlayerId);
        BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(4, 4), view.SettlementId);
        BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(8, 4), view.Targets.Count);
        // The founding state takes byte 12, right after the three ints at offsets 0, 4 and 8, and
        // row data starts at offset 13.
        destination[12] = (byte)view.FoundingState;
        int offset = HeaderBytes;
        for (int index = 0; index < view.Targets.Count; index++)
        {
            SettlementInvitationCreationEntry entry = view.Targets[index];
            BinaryPrimitives.WriteInt32LittleEndian(destination.Slice(offset, 4), entry.TargetPlayerId);
            offset += 4;
            destination[offset++] = (byte)entry.GuestState;
            destination[offset++] = (byte)entry.ResidentState;
        }

        return bytes;
    }

    public static SettlementInvitationCreationAuthorityView FromBytes(ReadOnlySpan<byte> data)
    {
        ProtocolBinaryIO.EnsureRemaining(data, 0, HeaderBytes, "settlement invitation creation authority header");
        int viewer = BinaryPrimitives.ReadInt32LittleEndian(data[..4]);
        int settlement = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(4, 4));
        int count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(8, 4));
        SettlementFoundingState founding = (SettlementFoundingState)data[12];
        // Settlement id 0 is allowed only with zero targets, and the count is bounded before it is
        // used to size the target array.
        if (viewer <= 0 || settlement < 0 || count is < 0 or > MaxTargetCount ||
            (settlement == 0 && count != 0) || !Enum.IsDefined(founding))
        {
            throw new InvalidDataException("SettlementInvitationCreationAuthority payload has an invalid header.");
        }

        // The payload must be exactly the header plus count rows, so trailing or missing bytes are
        // rejected before any row is read.
        long expectedLength = HeaderBytes + (long)count * EntryBytes;
        if (data.Length != expectedLength)
            throw new InvalidDataException("SettlementInvitationCreationAuthority payload has an invalid length.");
        var targets = new SettlementInvitationCreationEntry[count];
        var seen = new HashSet<int>();
        int offset = HeaderBytes;
        for (int index = 0; index < count; index++)
        {
            int target = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var guest = (SettlementInvitationCreationState)data[offset++];
            var resident = (SettlementInvitationCreationState)data[offset++];
            // Each row is checked as soon as it is read: the id must be positive and unseen, and
            // both state bytes must be defined enum values.
            if (target <= 0 || !seen.Add(target) || !Enum.IsDefined(guest) || !Enum.IsDefined(resident))
            {
                throw new InvalidDataException("SettlementInvitationCreationAuthority payload has an invalid target row.");
            }
            targets[index] = new SettlementInvitationCreationEntry(target, guest, resident);
        }

        return new SettlementInvitationCreationAuthorityView(viewer, settlement, targets, founding);
    }

    private static void Validate(SettlementInvitationCreationAuthorityView view)
    {
        // Targets is null-checked before its Count is read, so a missing list gives
        // InvalidDataException instead of a null dereference.
        if (view.ViewerPlayerId <= 0 || view.SettlementId < 0 ||
            view.Targets is null || view.Targets.Count > MaxTargetCount ||
            (view.SettlementId == 0 && view.Targets.Count != 0) ||
            !Enum.IsDefined(view.FoundingState))
        {
            throw new InvalidDataException("SettlementInvitationCreationAuthority has invalid identity or target count.");
        }
        var seen = new HashSet<int>();
        for (int index = 0; index < view.Targets.Count; index++)
        {
            SettlementInvitationCreationEntry entry = view.Targets[index];
            if (entry.TargetPlayerId <= 0 || !seen.Add(entry.TargetPlayerId) ||
                !Enum.IsDefined(entry.GuestState) || !Enum.IsDefined(entry.ResidentState))
            {
                throw new InvalidDataException("SettlementInvitationCreationAuthority has an invalid target row.");
            }
        }
    }
}
