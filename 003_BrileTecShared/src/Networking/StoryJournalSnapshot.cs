/*
 * Packs one player's optional dialog and story journal into one bounded payload, and reads it back
 * as a DialogStateSnapshot. The layout is a 4-byte little-endian length, then the dialog bytes
 * from DialogStateSectionSerializer, then the journal as UTF-8 JSON filling the rest. Both
 * directions run Validate on the journal and reject a dialog whose PlayerId differs from the
 * journal's. As a result, FromBytes accepts only payloads that meet the rules ToBytes enforces.
 */
using System.Text.Json;

namespace BrileTec.Shared.Networking;

public sealed record StoryJournalEntry(
    int Id,
    string Title,
    string Summary,
    int Order
);

public sealed record PlayerStoryJournal(
    int PlayerId,
    IReadOnlyList<StoryJournalEntry> Entries
);

public sealed record PlayerDialogEntry(
    int PlayerId,
    int DecisionPointId,
    int DialogInstanceId,
    string Speaker,
    int SpeakerNpcId,
    string Text,
    bool Dismissable,
    IReadOnlyList<DialogOptionEntry> Options,
    bool Locking = true,
    bool AutoOpen = true,
    int ExpiresInTicks = 0,
    string ContentRevision = ""
);

public sealed record DialogOptionEntry(
    int OptionId,
    string Label,
    bool Enabled,
    bool Consequential = false,
    string UnavailableReason = ""
);

public static class DialogueJournalSectionSerializer
{
    /// <summary>
    /// The limit is 256 KiB, or 262144 bytes, and includes the 4-byte header; both ToBytes and
    /// FromBytes check it.
    /// </summary>
    private const int MaximumPayloadBytes = 256 * 1024;

    public static byte[] ToBytes(
        PlayerDialogEntry? dialog,
        PlayerStoryJournal journal)
    {
        if (dialog is not null && dialog.PlayerId != journal.PlayerId)
        {
            throw new InvalidDataException("Dialog and journal owners differ.");
        }
        Validate(journal);
        var dialogBytes = DialogStateSectionSerializer.ToBytes(dialog);
        var journalBytes = JsonSerializer.SerializeToUtf8Bytes(journal);
        // The sizes are summed as long so that the limit check itself cannot overflow int.
        if ((long)dialogBytes.Length + journalBytes.Length + 4L > MaximumPayloadBytes)
        {
            throw new InvalidDataException("Dialogue journal exceeds the payload limit.");
        }
        var result = new byte[4 + dialogBytes.Length + journalBytes.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(result, dialogBytes.Length);
        dialogBytes.CopyTo(result, 4);
        journalBytes.CopyTo(result, 4 + dialogBytes.Length);
        return result;
    }

    public static DialogStateSnapshot FromBytes(ReadOnlySpan<byte> data)
    {
        // Six bytes is the minimum: four for the length, at least one for the dialog section and
        // at least one for the JSON.
        if (data.Length < 6 || data.Length > MaximumPayloadBytes)
        {
            throw new InvalidDataException("Invalid dialogue journal size.");
        }
        var dialogSize = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(data);
        // Capping the size at Length - 5 leaves at least one byte of JSON. For example, in a
        // 100-byte payload the dialog section may span at most 95 bytes.
        if (dialogSize < 1 || dialogSize > data.Length - 5)
        {
            throw new InvalidDataException("Invalid dialogue page size.");
        }
        var dialog = DialogStateSectionSerializer.FromBytes(data.Slice(4, dialogSize));
        // Malformed JSON makes JsonSerializer throw its own exception, while a literal JSON null
        // is turned into InvalidDataException.
        var journal = JsonSerializer.Deserialize<PlayerStoryJournal>(
            data[(4 + dialogSize)..]) ?? throw new InvalidDataException("Missing story journal.");
        Validate(journal);
        if (dialog is not null && dialog.PlayerId != journal.PlayerId)
        {
            throw new InvalidDataException("Dialog and journal owners differ.");
        }
        // The returned snapshot holds either zero or one dialog, and exactly one journal.
        return new(
            dialog is null ? [] : [dialog],
            [journal]);
    }

    private static void Validate(PlayerStoryJournal journal)
    {
        // A journal may have at most 128 entries. Each entry must be non-null, with a positive Id,
        // a Title of at most 256 characters and a Summary of at most 1024, and Ids must be unique.
        // A null entry ends the check inside Any, so the Distinct projection only sees non-null
        // entries.
        if (journal.Entries is null
            || journal.Entries.Count > 128
            || journal.Entries.Any(e => e is null
                || e.Id <= 0
                || e.Title is null
                || e.Summary is null
                || e.Title.Length > 256
                || e.Summary.Length > 1024)
            || journal.Entries.Select(e => e.Id).Distinct().Count() != journal.Entries.Count)
        {
            throw new InvalidDataException("Invalid story journal entries.");
        }
    }
}
