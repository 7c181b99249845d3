/*
 * Converts a settlement invitation-creation view to a fixed-layout little-endian byte array and
 * back. ToBytes runs Validate before it sizes and writes the array. FromBytes applies the same
 * header and per-row rules while it reads, so both directions accept the same values. The layout
 * is a 13-byte header (viewer id, settlement id, target count, founding-state byte) followed by
 * one 6-byte row per target.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace BrileTec.Shared.Networking;

/// <summary>Strict bounded segment for the Settlement invitation creation authority payload.</summary>
public static class SettlementInvitationCreationAuthoritySectionSerializer
{
    /// <summary>
    /// Three 4-byte integers plus the founding-state byte make 13 bytes. Each target row after the
    /// header holds a 4-byte player id and two state bytes, which is where the factor 6 comes from.
    /// </summary>
    private const int HeaderBytes = sizeof(int) * 3 + sizeof(byte);
    public const int MaxTargetCount = 64;
    /// <summary>
    /// With the 64-row cap this is 13 + 384 = 397 bytes, the largest payload either method produces
    /// or accepts.
    /// </summary>
    public const int MaxPayloadBytes = HeaderBytes + MaxTargetCount * 6;

    public static byte[] ToBytes(SettlementInvitationCreationAuthorityView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        Validate(view);
        // Validate has already capped the count at 64. For example, 3 targets give a 13 + 18 =
        // 31-byte array, which the loop fills exactly.
        byte[] output = new byte[HeaderBytes + view.Targets.Count * 6];
        Span<byte> span = output;
        BinaryPrimitives.WriteInt32LittleEndian(span[..4], view.ViewerPlayerId);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..8], view.SettlementId);
        BinaryPrimitives.WriteInt32LittleEndian(span[8..12], view.Targets.Count);
        span[12] = (byte)view.FoundingState;
        int offset = HeaderBytes;
        for (int i = 0; i < view.Targets.Count; i++)
        {
            SettlementInvitationCreationEntry target = view.Targets[i];
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), target.TargetPlayerId);
            offset += 4;
            span[offset++] = (byte)target.GuestState;
            span[offset++] = (byte)target.ResidentState;
        }
        return output;
    }

    public static SettlementInvitationCreationAuthorityView FromBytes(ReadOnlySpan<byte> data)
    {
        // The header must be present before any field is read; the exact total length is checked
        // only once the target count is known to be in range.
        ProtocolBinaryIO.EnsureRemaining(data, 0, HeaderBytes, "settlement invitation creation authority header");
        int viewerPlayerId = BinaryPrimitives.ReadInt32LittleEndian(data[..4]);
        int settlementId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(4, 4));
        int targetCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(8, 4));
        var foundingState = (SettlementFoundingState)data[12];
        // A settlement id of zero is allowed, but then no targets may follow. Capping the count at
        // 64 also keeps targetCount * 6 far from integer overflow.
        if (viewerPlayerId <= 0 || settlementId < 0 || targetCount < 0 || targetCount > MaxTargetCount ||
            (settlementId == 0 && targetCount != 0) || !Enum.IsDefined(foundingState))
        {
            throw new InvalidDataException("SettlementInvitationCreationAuthority payload has an invalid header.");
        }
        // The length must match exactly, so a count of 2 accepts only 25 bytes; both trailing and
        // missing bytes are rejected.
        if (data.Length != HeaderBytes + targetCount * 6)
        {
            throw new InvalidDataException("SettlementInvitationCreationAuthority payload has an invalid length.");
        }

        var targets = new SettlementInvitationCreationEntry[targetCount];
        // Tracks the ids already seen, so a repeated target player id fails the row check.
        var identifiers = new HashSet<int>();
        int offset = HeaderBytes;
        for (int i = 0; i < targetCount; i++)
        {
            int targetPlayerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            var guestState = (SettlementInvitationCreationState)data[offset++];
            var residentState = (SettlementInvitationCreationState)data[offset++];
            if (targetPlayerId <= 0 || !identifiers.Add(targetPlayerId) ||
                !Enum.IsDefined(guestState) || !Enum.IsDefined(residentState))
            {
                throw new InvalidDataException("SettlementInvitationCreationAuthority payload has an invalid target row.");
            }
            targets[i] = new SettlementInvitationCreationEntry(targetPlayerId, guestState, residentState);
        }
        return new SettlementInvitationCreationAuthorityView(viewerPlayerId, settlementId, targets, foundingState);
    }

    /// <summary>
    /// Mirrors the checks FromBytes applies to decoded data, so ToBytes throws rather than emit
    /// bytes that FromBytes would refuse.
    /// </summary>
    private static void Validate(SettlementInvitationCreationAuthorityView view)
    {
        if (view.ViewerPlayerId <= 0 || view.SettlementId < 0 || view.Targets is null ||
            view.Targets.Count > MaxTargetCount || (view.SettlementId == 0 && view.Targets.Count != 0) ||
            !Enum.IsDefined(view.FoundingState))
        {
            throw new InvalidDataException("SettlementInvitationCreationAuthority has invalid identity or target count.");
        }
        var identifiers = new HashSet<int>();
        for (int i = 0; i < view.Targets.Count; i++)
        {
            SettlementInvitationCreationEntry target = view.Targets[i];
            if (target.TargetPlayerId <= 0 || !identifiers.Add(target.TargetPlayerId) ||
                !Enum.IsDefined(target.GuestState) || !Enum.IsDefined(target.ResidentState))
            {
                throw new InvalidDataException("SettlementInvitationCreationAuthority has an invalid target row.");
            }
        }
    }
}
