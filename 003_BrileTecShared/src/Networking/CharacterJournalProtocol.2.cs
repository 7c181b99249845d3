/*
 * Encodes and decodes journal page requests and replies as UTF-8 JSON and checks every value on
 * both sides. The writers throw ArgumentException on bad input. The TryRead methods return false
 * and a null out value instead, so malformed or oversized network data never throws to the caller.
 * Both reply paths pass each event through the public ValidateEvent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace BrileTec.Shared.Networking;

/// <summary>An immutable character-specific chronicle entry.</summary>
public sealed record CharacterJournalEvent(
    string EventId, long OccurredUtcTicks, CharacterJournalKind Kind,
    string Title, string Outcome, string Detail, int WorldTick);

/// <summary>A journal page before an optional descending cursor.</summary>
public sealed record CharacterJournalPageRequest(
    Guid RequestId, int PageSize = 20,
    long BeforeUtcTicks = 0, string? BeforeEventId = null);

/// <summary>The bounded served prefix of the current character history.</summary>
public sealed record CharacterJournalPageReply(
    Guid RequestId, IReadOnlyList<CharacterJournalEvent> Events,
    bool HasMore, bool Available);

/// <summary>Bounded, validated JSON protocol for character journal pages.</summary>
public static class CharacterJournalProtocol
{
    /// <summary>
    /// Caps both the requested page size and the number of events in a reply, so a valid request
    /// never asks for more than a reply may carry.
    /// </summary>
    public const int MaxPageSize = 24;
    public const int MaxPayloadBytes = 65_536;

    public static byte[] WriteRequest(CharacterJournalPageRequest request)
    {
        ValidateRequest(request);
        return JsonSerializer.SerializeToUtf8Bytes(request);
    }

    public static bool TryReadRequest(ReadOnlySpan<byte> bytes,
        out CharacterJournalPageRequest request)
    {
        request = null!;
        // Requests are capped at 4096 bytes, well below the reply limit, before any parsing
        // happens.
        if (bytes.IsEmpty || bytes.Length > 4096) return false;
        try
        {
            if (JsonSerializer.Deserialize<CharacterJournalPageRequest>(bytes)
                is not { } parsed) return false;
            ValidateRequest(parsed);
            request = parsed;
            return true;
        }
        catch (Exception e) when (e is JsonException or ArgumentException) { return false; }
    }

    public static byte[] WriteReply(CharacterJournalPageReply reply)
    {
        ArgumentNullException.ThrowIfNull(reply);
        if (reply.RequestId == Guid.Empty || reply.Events.Count > MaxPageSize)
            throw new ArgumentException("Invalid journal reply.", nameof(reply));
        foreach (CharacterJournalEvent entry in reply.Events) ValidateEvent(entry);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(reply);
        // The size can only be checked after serialization, because UTF-8 encoding and JSON
        // escaping can take several bytes per character; 24 events that pass every field check may
        // still exceed 65,536 bytes.
        if (bytes.Length > MaxPayloadBytes)
            throw new ArgumentException("Journal reply exceeds the wire limit.", nameof(reply));
        return bytes;
    }

    public static bool TryReadReply(ReadOnlySpan<byte> bytes,
        out CharacterJournalPageReply reply)
    {
        reply = null!;
        if (bytes.IsEmpty || bytes.Length > MaxPayloadBytes) return false;
        try
        {
            // Absent fields deserialize to null, so Events is checked here. An event with a null
            // EventId makes ValidateEvent throw NullReferenceException, which the filter below
            // also turns into false.
            if (JsonSerializer.Deserialize<CharacterJournalPageReply>(bytes) is not { } parsed
                || parsed.RequestId == Guid.Empty || parsed.Events == null
                || parsed.Events.Count > MaxPageSize) return false;
            foreach (CharacterJournalEvent entry in parsed.Events) ValidateEvent(entry);
            reply = parsed;
            return true;
        }
        catch (Exception e) when (e is JsonException or ArgumentException
                                  or NullReferenceException) { return false; }
    }

    public static void ValidateEvent(CharacterJournalEvent entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // EventId must be exactly 32 ASCII hex digits of either case, and ticks must lie between 1
        // and DateTime.MaxValue.Ticks. Outcome may be empty but not null. Detail may be null,
        // because the null-conditional comparison is false for null.
        if (entry.EventId.Length != 32 || !IsHex(entry.EventId)
            || entry.OccurredUtcTicks is <= 0 or > 3_155_378_975_999_999_999L
            || !Enum.IsDefined(entry.Kind) || string.IsNullOrWhiteSpace(entry.Title)
            || entry.Title.Length > 256 || entry.Outcome == null || entry.Outcome.Length > 96
            || entry.Detail?.Length > 2048 || entry.WorldTick < 0)
            throw new ArgumentException("Invalid character journal event.", nameof(entry));
    }

    private static void ValidateRequest(CharacterJournalPageRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The cursor is all or nothing. Ticks 0 with a null id means no cursor, and a nonzero tick
        // count needs a 32-digit hex id. Ticks 0 with an id, or ticks 5 with none, is rejected.
        if (request.RequestId == Guid.Empty
            || request.PageSize is < 1 or > MaxPageSize || request.BeforeUtcTicks < 0
            || (request.BeforeUtcTicks == 0) != (request.BeforeEventId == null)
            || (request.BeforeEventId != null
                && (request.BeforeEventId.Length != 32 || !IsHex(request.BeforeEventId))))
            throw new ArgumentException("Invalid journal page request.", nameof(request));
    }

    /// <summary>
    /// Returns true for an empty string, so callers check the 32-character length first.
    /// </summary>
    private static bool IsHex(string text)
    {
        foreach (char value in text)
            if (!char.IsAsciiHexDigit(value)) return false;
        return true;
    }
}
