/*
 * Encodes at most one PlayerDialogEntry as a presence byte followed by little-endian fields,
 * strings and an option list, and decodes it back. A null entry becomes the single byte 0. ToBytes
 * sizes its buffer exactly before writing, and FromBytes reads fields in the same order, rejecting
 * bad option counts and any trailing bytes. DialogStateSnapshot groups several entries with
 * optional story journals.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking;

/// <summary>Exact section codec for one optional dialog modal.</summary>
public static class DialogStateSectionSerializer
{
    public static byte[] ToBytes(PlayerDialogEntry? entry)
    {
        if (entry == null) return [0];
        // After the presence byte come 12 bytes for the player, decision point and dialog instance
        // ids. Then the speaker string, 4 for the speaker NPC id, the text, three flag bytes, and
        // 4 each for expiry and option count, then the content revision. Each option adds 4 for
        // its id, its label, two flag bytes and its unavailable reason.
        int size = 1 + 12 + DeterministicSerializer.GetStringSize(entry.Speaker) + 4 + DeterministicSerializer.GetStringSize(entry.Text)
            + 1 + 1 + 1 + 4 + 4 + DeterministicSerializer.GetStringSize(entry.ContentRevision);
        foreach (DialogOptionEntry option in entry.Options)
            size += 4 + DeterministicSerializer.GetStringSize(option.Label) + 1 + 1 + DeterministicSerializer.GetStringSize(option.UnavailableReason);
        var bytes = new byte[size];
        var span = bytes.AsSpan();
        int o = 0;
        span[o++] = 1;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(o, 4), entry.PlayerId); o += 4;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(o, 4), entry.DecisionPointId); o += 4;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(o, 4), entry.DialogInstanceId); o += 4;
        DeterministicSerializer.WriteString(span, ref o, entry.Speaker);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(o, 4), entry.SpeakerNpcId); o += 4;
        DeterministicSerializer.WriteString(span, ref o, entry.Text);
        span[o++] = entry.Dismissable ? (byte)1 : (byte)0;
        span[o++] = entry.Locking ? (byte)1 : (byte)0;
        span[o++] = entry.AutoOpen ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(o, 4), entry.ExpiresInTicks); o += 4;
        // The option count is written before the content revision string, not next to the options.
        // The reader depends on that position.
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(o, 4), entry.Options.Count); o += 4;
        DeterministicSerializer.WriteString(span, ref o, entry.ContentRevision);
        foreach (DialogOptionEntry option in entry.Options)
        {
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(o, 4), option.OptionId); o += 4;
            DeterministicSerializer.WriteString(span, ref o, option.Label);
            span[o++] = option.Enabled ? (byte)1 : (byte)0;
            span[o++] = option.Consequential ? (byte)1 : (byte)0;
            DeterministicSerializer.WriteString(span, ref o, option.UnavailableReason);
        }
        return bytes;
    }

    public static PlayerDialogEntry? FromBytes(ReadOnlySpan<byte> data)
    {
        int o = 0;
        ProtocolBinaryIO.EnsureRemaining(data, o, 1, "dialog marker");
        bool present = data[o++] != 0;
        if (!present)
        {
            // A closed dialog must be exactly one byte. Anything after the zero marker is
            // rejected.
            if (o != data.Length) throw new InvalidDataException("DialogState closed payload has trailing bytes.");
            return null;
        }
        ProtocolBinaryIO.EnsureRemaining(data, o, 12, "dialog header");
        int playerId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(o, 4)); o += 4;
        int decisionPointId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(o, 4)); o += 4;
        int instanceId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(o, 4)); o += 4;
        string speaker = DeterministicSerializer.ReadString(data, ref o) ?? string.Empty;
        ProtocolBinaryIO.EnsureRemaining(data, o, 4, "dialog speakerNpcId");
        int npcId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(o, 4)); o += 4;
        string text = DeterministicSerializer.ReadString(data, ref o) ?? string.Empty;
        // The 11 bytes are the three flag bytes plus the expiry and option-count integers.
        ProtocolBinaryIO.EnsureRemaining(data, o, 11, "dialog options header");
        bool dismissable = data[o++] != 0;
        bool locking = data[o++] != 0;
        bool autoOpen = data[o++] != 0;
        int expires = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(o, 4)); o += 4;
        int count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(o, 4)); o += 4;
        // The reader accepts at most 64 options. ToBytes applies no such cap, so entries that must
        // round-trip have to stay within 64.
        if (count < 0 || count > 64)
            throw new InvalidDataException("DialogState payload has invalid option count.");
        string revision = DeterministicSerializer.ReadString(data, ref o) ?? string.Empty;
        var options = new DialogOptionEntry[count];
        for (int i = 0; i < count; i++)
        {
            ProtocolBinaryIO.EnsureRemaining(data, o, 4, $"dialog option[{i}]");
            int optionId = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(o, 4)); o += 4;
            string label = DeterministicSerializer.ReadString(data, ref o) ?? string.Empty;
            // Both the enabled and the consequential byte sit between the label and the
            // unavailable reason.
            ProtocolBinaryIO.EnsureRemaining(data, o, 2, $"dialog option[{i}] flags");
            bool enabled = data[o++] != 0;
            bool consequential = data[o++] != 0;
            string reason = DeterministicSerializer.ReadString(data, ref o) ?? string.Empty;
            options[i] = new DialogOptionEntry(optionId, label, enabled, consequential, reason);
        }
        if (o != data.Length) throw new InvalidDataException("DialogState payload has trailing bytes.");
        return new PlayerDialogEntry(playerId, decisionPointId, instanceId, speaker, npcId, text,
            dismissable, options, locking, autoOpen, expires, revision);
    }
}

/// <summary>Dialog entries with optional story journals.</summary>
public sealed record DialogStateSnapshot(
    IReadOnlyList<PlayerDialogEntry> Entries,
    IReadOnlyList<PlayerStoryJournal>? Journals = null)
{
    /// <summary>
    /// Journals default to null here, so the empty snapshot carries no journal list at all, not an
    /// empty one.
    /// </summary>
    public static DialogStateSnapshot Empty { get; } = new(Array.Empty<PlayerDialogEntry>());
}
