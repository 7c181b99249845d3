/*
 * Encodes a player's current dialog, or its absence, as a little-endian byte array and decodes it
 * back. A missing entry is the single byte 0. Otherwise ToBytes sizes the buffer from a fixed
 * header plus the speaker, text and per-option sizes, then writes the fields in the documented
 * order. FromBytes reads the marker first and then the same fields with one running offset. It
 * bounds the option count against the remaining bytes before allocating and requires the payload
 * to be consumed exactly.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Binary serializer for the Dialog section. Layout (little endian):
///
/// Active dialog:
///   [0]     1   has-active flag = 1
///   [1-4]   4   playerId
///   [5-8]   4   decisionPointId
///   [9-12]  4   dialogInstanceId
///   [13-..] str speaker            (i32 length + bytes)
///   [N-N+4] 4   speakerNpcId
///   [..]    str text               (i32 length + bytes)
///   [..]    1   dismissable
///   [..]    1   locking
///   [..]    1   autoOpen
///   [..]    4   expiresInTicks
///   [..]    4   options.Count
///   repeated options:
///       4   optionId
///       str label
///       1   enabled
///       1   consequential
///
/// Closed dialog (none):
///   [0]     1   has-active flag = 0
/// </summary>
public static class DialogStateSectionSerializer
{
    public static byte[] ToBytes(PlayerDialogEntry? entry)
    {
        // A new one-byte array holds 0, the closed marker that FromBytes turns back into null.
        if (entry == null)
        {
            return new byte[1];
        }

        // 24 bytes: marker, PlayerId, DecisionPointId, DialogInstanceId, the three flag bytes,
        // ExpiresInTicks and the option count. SpeakerNpcId is added separately below.
        const int FixedHeaderSize = 1 + 4 + 4 + 4 + 1 + 1 + 1 + 4 + 4;

        int size = FixedHeaderSize
            + DeterministicSerializer.GetStringSize(entry.Speaker)
            + 4 // SpeakerNpcId
            + DeterministicSerializer.GetStringSize(entry.Text);

        // Each option adds its id, its label and two flag bytes. A dialog with no options is 28
        // bytes plus the encoded sizes of the speaker and text.
        foreach (var opt in entry.Options)
        {
            size += 4 + DeterministicSerializer.GetStringSize(opt.Label) + 1 + 1;
        }

        var data = new byte[size];
        var span = data.AsSpan();
        int offset = 0;

        // The marker is written as 1 here, and the null case above is the only path that produces
        // 0.
        span[offset++] = 1;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), entry.PlayerId);
        offset += 4;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), entry.DecisionPointId);
        offset += 4;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), entry.DialogInstanceId);
        offset += 4;
        DeterministicSerializer.WriteString(span, ref offset, entry.Speaker);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), entry.SpeakerNpcId);
        offset += 4;
        DeterministicSerializer.WriteString(span, ref offset, entry.Text);
        span[offset++] = (byte)(entry.Dismissable ? 1 : 0);
        span[offset++] = (byte)(entry.Locking ? 1 : 0);
        span[offset++] = (byte)(entry.AutoOpen ? 1 : 0);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), entry.ExpiresInTicks);
        offset += 4;
        // The option count precedes the records so the reader can bound and allocate the array
        // before parsing any label.
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), entry.Options.Count);
        offset += 4;

        foreach (var opt in entry.Options)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(offset, 4), opt.OptionId);
            offset += 4;
            DeterministicSerializer.WriteString(span, ref offset, opt.Label);
            span[offset++] = (byte)(opt.Enabled ? 1 : 0);
            span[offset++] = (byte)(opt.Consequential ? 1 : 0);
        }

        return data;
    }

    public static PlayerDialogEntry? FromBytes(ReadOnlySpan<byte> data)
    {
        int offset = 0;
        ProtocolBinaryIO.EnsureRemaining(data, offset, 1, "dialog marker");
        // Any non-zero marker counts as present.
        bool present = data[offset++] != 0;

        if (!present)
        {
            // A closed payload must be exactly one byte, and anything after the zero marker is
            // rejected.
            if (offset != data.Length)
            {
                throw new InvalidDataException("DialogState closed payload has trailing bytes.");
            }
            return null;
        }

        ProtocolBinaryIO.EnsureRemaining(data, offset, 4 + 4 + 4, "dialog header");
        int playerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        int decisionPointId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        int dialogInstanceId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        string speaker = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
        ProtocolBinaryIO.EnsureRemaining(data, offset, 4, "dialog speakerNpcId");
        int speakerNpcId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        string text = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
        // One check covers the three flags, ExpiresInTicks and the option count, 11 bytes in
        // total, since all of them are fixed width.
        ProtocolBinaryIO.EnsureRemaining(data, offset, 1 + 1 + 1 + 4 + 4, "dialog options header");
        bool dismissable = data[offset++] != 0;
        bool locking = data[offset++] != 0;
        bool autoOpen = data[offset++] != 0;
        int expiresInTicks = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;
        int optionCount = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
        offset += 4;

        // Tested first because a negative count would slip past the size bound below and reach the
        // array allocation.
        if (optionCount < 0)
        {
            throw new InvalidDataException("DialogState payload has negative option count.");
        }

        // Each option carries at least its id and two flag bytes.
        if (optionCount > (data.Length - offset) / (4 + 1 + 1))
        {
            throw new InvalidDataException("DialogState payload option count exceeds remaining data.");
        }

        // With 30 bytes left, the bound above allows at most 5 options. Each label and its flags
        // are still checked one by one as they are read.
        var options = new DialogOptionEntry[optionCount];
        for (int i = 0; i < optionCount; i++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, 4, $"dialog option[{i}]");
            int optionId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, 4));
            offset += 4;
            string label = DeterministicSerializer.ReadString(data, ref offset) ?? string.Empty;
            ProtocolBinaryIO.EnsureRemaining(data, offset, 1 + 1, $"dialog option[{i}] flags");
            bool enabled = data[offset++] != 0;
            bool consequential = data[offset++] != 0;
            options[i] = new DialogOptionEntry(optionId, label, enabled, consequential);
        }

        // Extra bytes after the last option make the payload invalid rather than being ignored.
        if (offset != data.Length)
        {
            throw new InvalidDataException("DialogState payload has trailing bytes.");
        }

        // The constructor order differs from the wire order: options come before locking, autoOpen
        // and expiresInTicks.
        return new PlayerDialogEntry(
            playerId,
            decisionPointId,
            dialogInstanceId,
            speaker,
            speakerNpcId,
            text,
            dismissable,
            options,
            locking,
            autoOpen,
            expiresInTicks);
    }
}
