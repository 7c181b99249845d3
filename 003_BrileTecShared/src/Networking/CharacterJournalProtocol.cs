/*
 * Encodes and decodes journal page requests and replies as UTF-8 JSON and applies size and field
 * rules on both sides. Writers throw ArgumentException on bad input. Readers return false instead
 * and leave the out value null. Requests go through ValidateRequest, and each reply event goes
 * through ValidateEvent.
 */
using System.Text.Json;

namespace BrileTec.Shared.Networking;

/// <summary>
/// ValidateEvent holds every bound on these fields, so keep the two in step when adding or widening
/// one.
/// </summary>
public sealed record CharacterJournalEvent(
    string EventId,
    long OccurredUtcTicks,
    CharacterJournalKind Kind,
    string Title,
    string Outcome,
    string Detail,
    int WorldTick);

/// <summary>One journal page request. The wire holds at most <see cref="CharacterJournalProtocol.MaxPageSize"/> events.</summary>
public sealed record CharacterJournalPageRequest(Guid RequestId, int PageSize = 20, long BeforeUtcTicks = 0,
    string BeforeEventId = null);

public sealed record CharacterJournalPageReply(
    Guid RequestId,
    IReadOnlyList<CharacterJournalEvent> Events,
    bool HasMore,
    bool Available);

/// <summary>Client/server wire codec for character journal pages.</summary>
public static class CharacterJournalProtocol
{
    public const int MaxPageSize = 24;
    /// <summary>
    /// This limit covers encoded replies only; TryReadRequest uses its own 4096-byte cap.
    /// </summary>
    public const int MaxPayloadBytes = 65_536;

    public static byte[] WriteRequest(CharacterJournalPageRequest request)
    {
        ValidateRequest(request);
        return JsonSerializer.SerializeToUtf8Bytes(request);
    }

    public static bool TryReadRequest(ReadOnlySpan<byte> bytes, out CharacterJournalPageRequest request)
    {
        request = null;
        // Length is rejected before parsing, so oversized input is never deserialized.
        if (bytes.IsEmpty || bytes.Length > 4096)
            return false;
        try
        {
            var candidate = JsonSerializer.Deserialize<CharacterJournalPageRequest>(bytes);
            if (candidate is null)
                return false;
            ValidateRequest(candidate);
            request = candidate;
            return true;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException)
        {
            return false;
        }
    }

    public static byte[] WriteReply(CharacterJournalPageReply reply)
    {
        ArgumentNullException.ThrowIfNull(reply);
        // Events is dereferenced here without a null check.
        if (reply.RequestId == Guid.Empty || reply.Events.Count > MaxPageSize)
            throw new ArgumentException("Invalid journal reply.", nameof(reply));
        foreach (var entry in reply.Events)
            ValidateEvent(entry);
        var bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
        // The field limits alone allow about 2,432 chars per event, or 58,368 for 24 events,
        // before JSON overhead, escaping and multi-byte UTF-8, so the encoded size needs its own
        // check.
        if (bytes.Length > MaxPayloadBytes)
            throw new ArgumentException("Journal reply exceeds the wire limit.", nameof(reply));
        return bytes;
    }

    public static bool TryReadReply(ReadOnlySpan<byte> bytes, out CharacterJournalPageReply reply)
    {
        reply = null;
        if (bytes.IsEmpty || bytes.Length > MaxPayloadBytes)
            return false;
        try
        {
            var candidate = JsonSerializer.Deserialize<CharacterJournalPageReply>(bytes);
            // A reply missing the Events field deserializes with a null list, so it is checked
            // before Count is read.
            if (candidate is null || candidate.RequestId == Guid.Empty
                || candidate.Events is null || candidate.Events.Count > MaxPageSize)
                return false;
            foreach (var entry in candidate.Events)
                ValidateEvent(entry);
            reply = candidate;
            return true;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or NullReferenceException)
        {
            // NullReferenceException is caught because ValidateEvent reads EventId.Length
            // unguarded, so a JSON event without an id surfaces here.
            return false;
        }
    }

    public static void ValidateEvent(CharacterJournalEvent entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Outcome may be empty but not null, Detail may be null, and Title needs a non-whitespace
        // char. For example, a 31-char EventId fails.
        if (entry.EventId.Length != 32 || !IsHex(entry.EventId)
            || entry.OccurredUtcTicks is <= 0 or > 3155378975999999999L
            || !Enum.IsDefined(entry.Kind) || string.IsNullOrWhiteSpace(entry.Title)
            || entry.Title.Length > 256
            || entry.Outcome is null || entry.Outcome.Length > 96
            || entry.Detail?.Length > 2048 || entry.WorldTick < 0)
            throw new ArgumentException("Invalid character journal event.", nameof(entry));
    }

    private static void ValidateRequest(CharacterJournalPageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The cursor fields go together. (0, null) asks for the first page, while (5, null) or (0,
        // some id) is rejected.
        if (request.RequestId == Guid.Empty || request.PageSize is < 1 or > MaxPageSize
            || request.BeforeUtcTicks < 0 || (request.BeforeUtcTicks == 0) != (request.BeforeEventId is null)
            || request.BeforeEventId is not null && (request.BeforeEventId.Length != 32 ||
                !IsHex(request.BeforeEventId)))
        {
            throw new ArgumentException("Invalid journal page request.", nameof(request));
        }
    }

    private static bool IsHex(string text)
    {
        foreach (var character in text)
        {
            // Accepts 0-9, a-f and A-F. An empty string returns true, so callers check the length
            // first.
            if (!char.IsAsciiHexDigit(character)) return false;
        }

        return true;
    }
}
