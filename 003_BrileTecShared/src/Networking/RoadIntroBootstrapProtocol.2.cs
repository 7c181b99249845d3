/*
 * Encodes and checks road-intro bootstrap requests, replies and stored entry state as JSON, all
 * through one strict shared options object. The write methods validate first, then serialize and
 * reject payloads over 4096 bytes. The read methods hand the matching validator to TryRead. A
 * resolver modifier drops the version-2-only fields from any message whose ProtocolVersion is not
 * 2. Entry metadata is validated on both write and read, and any failure throws.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace BrileTec.Shared.Networking;

public static partial class RoadIntroBootstrapProtocol
{
    public const int MaximumPayloadBytes = 4096;
    /// <summary>
    /// Hashes "road-intro-v1:" plus the key with SHA-256, so every key, whatever its length, maps
    /// to 64 lowercase hex characters.
    /// </summary>
    public static string CharacterScope(string persistenceKey) =>
        Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes("road-intro-v1:" + persistenceKey)));

    /// <summary>
    /// Web defaults give camelCase names, which the resolver's name checks depend on. Unknown or
    /// duplicate members fail deserialization, and null members are omitted on write.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        AllowDuplicateProperties = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        TypeInfoResolver = CreateResolver(),
        MaxDepth = 8,
    };

    private static IJsonTypeInfoResolver CreateResolver()
    {
        var resolver = new DefaultJsonTypeInfoResolver();
        resolver.Modifiers.Add(info =>
        {
            if (info.Type != typeof(RoadIntroBootstrapRequest) && info.Type != typeof(RoadIntroBootstrapReply))
            {
                return;
            }

            foreach (JsonPropertyInfo property in info.Properties)
            {
                // Applies to protocolVersion, worldId and transitionId on both message types, and
                // to sessionGeneration on requests only.
                bool versionDependent = property.Name is "protocolVersion"
                    or "worldId"
                    or "transitionId"
                    || (info.Type == typeof(RoadIntroBootstrapRequest)
                        && property.Name == "sessionGeneration");
                if (versionDependent)
                {
                    // Writes these members only when ProtocolVersion is 2, so a version-1 message
                    // carries none of them, protocolVersion itself included.
                    property.ShouldSerialize = (owner, _) => owner switch
                    {
                        RoadIntroBootstrapRequest payload => payload.ProtocolVersion == 2,
                        RoadIntroBootstrapReply payload => payload.ProtocolVersion == 2,
                        _ => false,
                    };
                }
            }
        });
        return resolver;
    }

    public static bool IsValidRequest(RoadIntroBootstrapRequest request)
    {
        if (request.RequestId == Guid.Empty
            || !Enum.IsDefined(request.Action)
            || request.ProtocolVersion is not (1 or 2))
        {
            return false;
        }

        // AcknowledgeWorld exists only in version 2 and needs all four identifiers to be
        // non-empty.
        if (request.Action == RoadIntroBootstrapAction.AcknowledgeWorld)
        {
            return request.ProtocolVersion == 2
                && request.EntryId != Guid.Empty
                && request.SessionGeneration != Guid.Empty
                && request.WorldId != Guid.Empty
                && request.TransitionId != Guid.Empty;
        }
        // Every other action must leave WorldId and TransitionId empty. Version 1 must also leave
        // SessionGeneration empty.
        if (request.WorldId != Guid.Empty || request.TransitionId != Guid.Empty
            || (request.ProtocolVersion == 1 && request.SessionGeneration != Guid.Empty))
        {
            return false;
        }
        // In version 2, every action except Query must carry a session generation.
        if (request.ProtocolVersion == 2 && request.Action != RoadIntroBootstrapAction.Query
            && request.SessionGeneration == Guid.Empty)
        {
            return false;
        }
        // Complete always needs an EntryId. Skip needs one only in version 1, so a v2 Skip with an
        // empty EntryId passes, while a v1 Skip with one fails.
        return (request.Action != RoadIntroBootstrapAction.Complete || request.EntryId != Guid.Empty)
            && (request.Action != RoadIntroBootstrapAction.Skip
                || request.ProtocolVersion == 2 || request.EntryId != Guid.Empty);
    }

    public static bool IsValidEntry(RoadIntroEntryState entry)
    {
        // ClassId must be present and at most 64 characters long, and counters must not be
        // negative.
        if (entry.Version != 1 || !Enum.IsDefined(entry.Phase) || entry.ClassId is null
            || entry.ClassId.Length > 64 || entry.CapturedTick < 0 || entry.CommittedRevision < 0)
        {
            return false;
        }
        if (entry.Phase == RoadIntroEntryPhase.Eligible)
        {
            // An Eligible entry must be entirely default: empty identifiers, an empty class, zero
            // counters and Query as its last action.
            return entry.EntryId == Guid.Empty && entry.LastRequestId == Guid.Empty
                && entry.ClassId.Length == 0 && entry.CapturedTick == 0
                && entry.CommittedRevision == 0 && entry.LastAction == RoadIntroBootstrapAction.Query;
        }
        // Pending maps to Prepare and Skipped to Skip. Every other phase expects Complete.
        RoadIntroBootstrapAction expectedAction = entry.Phase == RoadIntroEntryPhase.Pending
            ? RoadIntroBootstrapAction.Prepare
            : entry.Phase == RoadIntroEntryPhase.Skipped
                ? RoadIntroBootstrapAction.Skip
                : RoadIntroBootstrapAction.Complete;
        return entry.EntryId != Guid.Empty && entry.LastRequestId != Guid.Empty
            && !string.IsNullOrWhiteSpace(entry.ClassId)
            && entry.CommittedRevision > 0 && entry.LastAction == expectedAction;
    }

    public static byte[] WriteRequest(RoadIntroBootstrapRequest request) =>
        Write(request, IsValidRequest(request));

    public static byte[] WriteReply(RoadIntroBootstrapReply reply) =>
        Write(reply, IsValidReply(reply));

    public static bool TryReadRequest(ReadOnlySpan<byte> payload, out RoadIntroBootstrapRequest request) =>
        TryRead(payload, IsValidRequest, out request);

    public static bool TryReadReply(ReadOnlySpan<byte> payload, out RoadIntroBootstrapReply reply) =>
        TryRead(payload, IsValidReply, out reply);

    public static string WriteEntry(RoadIntroEntryState entry)
    {
        if (!IsValidEntry(entry)) throw new ArgumentException("Invalid road entry metadata.", nameof(entry));
        return JsonSerializer.Serialize(entry, JsonOptions);
    }

    public static RoadIntroEntryState ReadEntry(string json)
    {
        // Bounds the input by character count before parsing.
        if (json.Length > 2048) throw new InvalidDataException("Road entry metadata exceeds its bound.");
        RoadIntroEntryState? entry = JsonSerializer.Deserialize<RoadIntroEntryState>(json, JsonOptions);
        if (entry is null || !IsValidEntry(entry))
        {
            throw new InvalidDataException("Invalid road entry metadata.");
        }
        return entry;
    }

    /// <summary>
    /// The caller computes validity before the call, and the size bound is checked only after
    /// serializing.
    /// </summary>
    private static byte[] Write<T>(T value, bool valid)
    {
        if (!valid) throw new ArgumentException("Invalid road bootstrap message.");
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        if (payload.Length > MaximumPayloadBytes)
        {
            throw new ArgumentException("Road bootstrap message exceeds its bound.");
        }
        return payload;
    }
}
