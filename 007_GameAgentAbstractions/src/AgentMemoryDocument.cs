namespace GameAgent.Abstractions;

public enum AgentMemoryCategory : byte
{
    Note = 0,
    Decision = 1
}

public enum AgentMemoryOperation : byte
{
    /// <summary>Stores the text under Category and Key, replacing an entry with the same pair.</summary>
    Remember = 0,
    /// <summary>Copies the entry under Category and Key into another document.</summary>
    Transfer = 1
}

/// <summary>
/// One remembered note. Entries are kept oldest first, so the newest is last.
/// </summary>
public sealed record AgentMemoryEntry(
    string Id,
    AgentMemoryCategory Category,
    string Key,
    string Text,
    string SourceKey,
    DateTimeOffset UpdatedUtc)
{
    public string[]? EvidenceIds { get; init; }
    /// <summary>
    /// Null means the entry carries no expiry.
    /// </summary>
    public DateTimeOffset? ExpiresUtc { get; init; }
}

/// <summary>
/// A bounded memory. Revision rises with every applied change; Generation rises only with changes
/// that invalidate decisions made against the earlier content.
/// </summary>
public sealed record AgentMemoryDocument(long Revision, long Generation)
{
    public AgentMemoryEntry[] Entries { get; init; } = [];
}

/// <summary>
/// A change asked of a memory document. ExpectedRevision is the revision the sender saw; a
/// different revision makes the request stale.
/// </summary>
public sealed record AgentMemoryRequest(
    string OperationId,
    AgentMemoryOperation Operation,
    long ExpectedRevision,
    AgentMemoryCategory Category,
    string Key,
    string Text)
{
    public DateTimeOffset? ExpiresUtc { get; init; }
    public string[]? EvidenceIds { get; init; }
}

public sealed record AgentMemoryReceipt(bool Accepted, string Status);

/// <summary>
/// The document after a request, and the receipt; a refused request returns the document unchanged.
/// </summary>
public sealed record AgentMemoryResult(AgentMemoryDocument Document, AgentMemoryReceipt Receipt);

public static class AgentMemoryOperations
{
    public const int MaxEntries = 256;
    public const int MaxIdLength = 128;
    public const int MaxKeyLength = 64;
    public const int MaxTextLength = 1024;
    public const int MaxEvidenceIds = 16;

    /// <summary>Returns true only for a bounded, well-formed document.</summary>
    public static bool Valid(AgentMemoryDocument document) =>
        document is not null && document.Revision >= 0 && document.Generation >= 0 &&
        document.Entries is not null && document.Entries.Length <= MaxEntries &&
        document.Entries.All(e => e is not null && e.Id?.Length <= MaxIdLength && Enum.IsDefined(e.Category) &&
            e.Key?.Length is > 0 and <= MaxKeyLength && e.Text?.Length <= MaxTextLength && e.SourceKey?.Length <= 256 &&
            ValidEvidence(e.EvidenceIds)) &&
        document.Entries.Select(e => (e.Category, e.Key)).Distinct().Count() == document.Entries.Length;

    /// <summary>
    /// Applies a Remember request to the document. With advanceGeneration the change also raises
    /// Generation. Expired entries are dropped, and past MaxEntries the oldest go first.
    /// </summary>
    public static AgentMemoryResult Apply(AgentMemoryDocument document, AgentMemoryRequest request, string sourceKey,
        DateTimeOffset now, bool advanceGeneration)
    {
        if (Refusal(document, request, now) is { } refused) return new(document, refused);
        if (request.Operation != AgentMemoryOperation.Remember) return new(document, new(false, "unsupported_operation"));
        var entry = new AgentMemoryEntry(request.OperationId, request.Category, request.Key, request.Text, sourceKey ?? "", now)
        {
            EvidenceIds = request.EvidenceIds?.ToArray(),
            ExpiresUtc = request.ExpiresUtc
        };
        return new(Store(document, entry, now, advanceGeneration), new(true, "applied"));
    }

    internal static AgentMemoryReceipt? Refusal(AgentMemoryDocument document, AgentMemoryRequest request, DateTimeOffset now)
    {
        if (!Valid(document)) return new(false, "invalid_document");
        if (request is null || !(request.OperationId?.Length <= MaxIdLength) || !Enum.IsDefined(request.Operation) ||
            !Enum.IsDefined(request.Category) || request.Key?.Length is not (> 0 and <= MaxKeyLength) ||
            request.Text is null || request.Text.Length > MaxTextLength || request.ExpiresUtc <= now || !ValidEvidence(request.EvidenceIds))
            return new(false, "invalid_request");
        return request.ExpectedRevision != document.Revision ? new(false, "stale_revision") : null;
    }

    /// <summary>
    /// Puts the entry last, in place of any entry with the same category and key.
    /// </summary>
    internal static AgentMemoryDocument Store(AgentMemoryDocument document, AgentMemoryEntry entry, DateTimeOffset now, bool advanceGeneration)
    {
        var entries = document.Entries
            .Where(e => (e.ExpiresUtc is null || e.ExpiresUtc > now) && !(e.Category == entry.Category && e.Key == entry.Key))
            .Append(entry).TakeLast(MaxEntries).ToArray();
        return document with
        {
            Revision = checked(document.Revision + 1),
            Generation = advanceGeneration ? checked(document.Generation + 1) : document.Generation,
            Entries = entries
        };
    }

    private static bool ValidEvidence(string[]? ids) =>
        ids is null || ids.Length <= MaxEvidenceIds && ids.All(id => id?.Length is > 0 and <= MaxIdLength);
}

public static class AgentMemoryTransfer
{
    /// <summary>
    /// Copies the entry named by the request's Category and Key from the source document into the
    /// destination, and returns the destination. The request is checked against the source, the
    /// document it was issued on. The copy raises the destination's Generation.
    /// </summary>
    public static AgentMemoryResult Apply(AgentMemoryDocument source, AgentMemoryDocument destination, string sourceKey,
        AgentMemoryRequest request, DateTimeOffset now)
    {
        if (AgentMemoryOperations.Refusal(source, request, now) is { } refused) return new(destination, refused);
        if (request.Operation != AgentMemoryOperation.Transfer) return new(destination, new(false, "unsupported_operation"));
        if (!AgentMemoryOperations.Valid(destination)) return new(destination, new(false, "invalid_document"));
        var entry = source.Entries.FirstOrDefault(e => e.Category == request.Category && e.Key == request.Key &&
            (e.ExpiresUtc is null || e.ExpiresUtc > now));
        if (entry is null) return new(destination, new(false, "not_found"));
        var copy = entry with { SourceKey = sourceKey ?? "", UpdatedUtc = now, EvidenceIds = entry.EvidenceIds?.ToArray() };
        return new(AgentMemoryOperations.Store(destination, copy, now, true), new(true, "applied"));
    }
}
