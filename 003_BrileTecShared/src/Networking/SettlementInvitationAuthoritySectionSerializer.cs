/*
 * Turns a viewer id and one to sixteen acceptance states into a compact little-endian payload and
 * back. ToBytes runs Validate before it writes anything, and FromBytes applies the same bounds and
 * enum checks to incoming data. Each side therefore rejects what the other would never produce.
 * The layout is an 8-byte header (viewer, then count) followed by one byte per state.
 */
using System.Buffers.Binary;

namespace BrileTec.Shared.Networking;

public static class SettlementInvitationAuthoritySectionSerializer
{
    /// <summary>
    /// Equals the 8-byte header plus the sixteen-state maximum.
    /// </summary>
    public const int MaxPayloadBytes = 24;

    public static byte[] ToBytes(SettlementInvitationAuthorityView view)
    {
        ArgumentNullException.ThrowIfNull(view);
        Validate(view);
        // Sized exactly, for example three states give 8 + 3 = 11 bytes.
        var payload = new byte[8 + view.IncomingStates.Count];
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(0, 4), view.ViewerPlayerId);
        BinaryPrimitives.WriteInt32LittleEndian(payload.AsSpan(4, 4), view.IncomingStates.Count);
        for (var index = 0; index < view.IncomingStates.Count; index++)
        {
            // Each state takes one byte, and Validate has already confirmed it is a defined
            // member.
            payload[8 + index] = (byte)view.IncomingStates[index];
        }
        return payload;
    }

    public static SettlementInvitationAuthorityView FromBytes(ReadOnlySpan<byte> data)
    {
        ProtocolBinaryIO.EnsureRemaining(data, 0, 8, "settlement invitation authority header");
        var viewer = BinaryPrimitives.ReadInt32LittleEndian(data[..4]);
        var count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(4, 4));
        // Bounds the count before it is used to size the length check and the array.
        if (viewer <= 0 || count is < 1 or > 16)
        {
            throw new InvalidDataException("SettlementInvitationAuthority payload has an invalid header.");
        }
        // The length must match exactly, so a payload with trailing or missing bytes is rejected.
        if (data.Length != 8 + count)
        {
            throw new InvalidDataException("SettlementInvitationAuthority payload has an invalid length.");
        }
        var states = new SettlementInvitationAcceptanceState[count];
        for (var index = 0; index < count; index++)
        {
            var state = (SettlementInvitationAcceptanceState)data[8 + index];
            // A byte that casts to an undefined enum value fails here instead of flowing on to
            // callers.
            if (!Enum.IsDefined(state))
            {
                throw new InvalidDataException("SettlementInvitationAuthority payload has an invalid acceptance state.");
            }
            states[index] = state;
        }
        return new SettlementInvitationAuthorityView(viewer, states);
    }

    private static void Validate(SettlementInvitationAuthorityView view)
    {
        // Because IncomingStates is checked for null first, a missing list raises
        // InvalidDataException before the Count property is read.
        if (view.ViewerPlayerId <= 0
            || view.IncomingStates is null
            || view.IncomingStates.Count is < 1 or > 16)
        {
            throw new InvalidDataException(
                "SettlementInvitationAuthority requires a positive viewer and bounded incoming rows.");
        }
        for (var index = 0; index < view.IncomingStates.Count; index++)
        {
            if (!Enum.IsDefined(view.IncomingStates[index]))
            {
                throw new InvalidDataException("SettlementInvitationAuthority has an invalid acceptance state.");
            }
        }
    }
}

public sealed record SettlementInvitationAuthorityView(
    int ViewerPlayerId,
    IReadOnlyList<SettlementInvitationAcceptanceState> IncomingStates);
