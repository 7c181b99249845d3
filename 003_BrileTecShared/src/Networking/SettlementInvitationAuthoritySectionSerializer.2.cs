/*
 * Converts a settlement invitation authority view to and from a little-endian payload made of a
 * 4-byte viewer player id, a 4-byte state count and one byte per acceptance state. ToBytes runs
 * Validate before writing, and FromBytes applies the same bounds while reading: a positive viewer,
 * 1 to 16 states, and only defined enum values.
 */
using System;
using System.Buffers.Binary;
using System.IO;

namespace BrileTec.Shared.Networking;

public static class SettlementInvitationAuthoritySectionSerializer
{
    /// <summary>
    /// The largest payload is the 8 header bytes plus the 16-state maximum: 8 + 16 = 24.
    /// </summary>
    public const int MaxPayloadBytes = 24;

    public static byte[] ToBytes(SettlementInvitationAuthorityView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        Validate(view);

        // The size is exact, so three states give 8 + 3 = 11 bytes.
        var bytes = new byte[8 + view.IncomingStates.Count];
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(0, 4), view.ViewerPlayerId);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4, 4), view.IncomingStates.Count);
        for (var index = 0; index < view.IncomingStates.Count; index++)
            bytes[8 + index] = (byte)view.IncomingStates[index];
        return bytes;
    }

    public static SettlementInvitationAuthorityView FromBytes(ReadOnlySpan<byte> data)
    {
        ProtocolBinaryIO.EnsureRemaining(data, 0, 8, "settlement invitation authority header");
        var viewerPlayerId = BinaryPrimitives.ReadInt32LittleEndian(data[..4]);
        var count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(4, 4));
        if (viewerPlayerId <= 0 || count < 1 || count > 16)
            throw new InvalidDataException("SettlementInvitationAuthority payload has an invalid header.");
        // The length must match the count exactly, so a truncated payload or trailing bytes are
        // rejected rather than ignored.
        if (data.Length != 8 + count)
            throw new InvalidDataException("SettlementInvitationAuthority payload has an invalid length.");

        var incoming = new SettlementInvitationAcceptanceState[count];
        for (var index = 0; index < count; index++)
        {
            var state = (SettlementInvitationAcceptanceState)data[8 + index];
            // Each byte is cast and then checked, so a byte with no matching acceptance state
            // throws instead of yielding an unnamed enum value.
            if (!Enum.IsDefined(state))
                throw new InvalidDataException("SettlementInvitationAuthority payload has an invalid acceptance state.");
            incoming[index] = state;
        }

        return new SettlementInvitationAuthorityView(viewerPlayerId, incoming);
    }

    private static void Validate(SettlementInvitationAuthorityView view)
    {
        // A null state list is rejected here, before ToBytes reads its Count.
        if (view.ViewerPlayerId <= 0 || view.IncomingStates is null ||
            view.IncomingStates.Count is < 1 or > 16)
            throw new InvalidDataException("SettlementInvitationAuthority requires a positive viewer and bounded incoming rows.");

        for (var index = 0; index < view.IncomingStates.Count; index++)
        {
            if (!Enum.IsDefined(view.IncomingStates[index]))
                throw new InvalidDataException("SettlementInvitationAuthority has an invalid acceptance state.");
        }
    }
}
