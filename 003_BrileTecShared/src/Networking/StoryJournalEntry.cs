namespace BrileTec.Shared.Networking;

/// <summary>An immutable story journal entry.</summary>
public sealed record StoryJournalEntry(
    int Id, string Title, string Summary, int Order);
