/*
 * Defines the JSON wire contract for the road intro bootstrap exchange: a request record, a reply
 * record, and a static codec that checks, serializes and parses them, along with stored entry
 * state. Every write validates first and then enforces the 4096-byte bound. Every read bounds the
 * payload, deserializes with strict options and then applies the same validator, so both sides
 * reject the same shapes. A custom resolver keeps version-2-only fields out of version 1 output.
 * CharacterScope derives the fixed-length scope id that replies carry.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Request with value equality. The three-argument constructor and Deconstruct cover only the
/// version 1 shape, while SessionGeneration, WorldId and TransitionId are set through init
/// properties for version 2.
/// </summary>
public readonly record struct RoadIntroBootstrapRequest
{
    [JsonConstructor]
    public RoadIntroBootstrapRequest(Guid RequestId, RoadIntroBootstrapAction Action, Guid EntryId = default)
    {
        this.RequestId = RequestId;
        this.Action = Action;
        this.EntryId = EntryId;
        // Defaults to version 1. A caller's initializer or an incoming protocolVersion property of
        // 2 overrides it through the init setter after construction, and the version 2 fields are
        // written only once it reads 2.
        ProtocolVersion = 1;
    }

    public Guid RequestId { get; init; }
    public RoadIntroBootstrapAction Action { get; init; }
    public Guid EntryId { get; init; }
    public int ProtocolVersion { get; init; }
    /// <summary>
    /// Written only when ProtocolVersion is 2, and IsValidRequest rejects it on a version 1
    /// request.
    /// </summary>
    public Guid SessionGeneration { get; init; }
    public Guid WorldId { get; init; }
    public Guid TransitionId { get; init; }

    public void Deconstruct(out Guid RequestId, out RoadIntroBootstrapAction Action, out Guid EntryId)
    {
        RequestId = this.RequestId;
        Action = this.Action;
        EntryId = this.EntryId;
    }
}

/// <summary>
/// Reply counterpart to the request. Entry and CapturedTick are nullable, so under WhenWritingNull
/// an absent value is left out of the output.
/// </summary>
public sealed record RoadIntroBootstrapReply
{
    public RoadIntroBootstrapReply(
        Guid RequestId,
        RoadIntroBootstrapAction Action,
        RoadIntroBootstrapStatus Status,
        Guid SessionGeneration,
        string CharacterScopeId = "",
        string ClassId = "",
        RoadIntroEntryState? Entry = null,
        bool Durable = false,
        bool CapabilityAvailable = false,
        int? CapturedTick = null)
    {
        this.RequestId = RequestId;
        this.Action = Action;
        this.Status = Status;
        this.SessionGeneration = SessionGeneration;
        this.CharacterScopeId = CharacterScopeId;
        this.ClassId = ClassId;
        this.Entry = Entry;
        this.Durable = Durable;
        this.CapabilityAvailable = CapabilityAvailable;
        this.CapturedTick = CapturedTick;
        // As with the request, version 1 is the default. WorldId and TransitionId are written only
        // for version 2 replies and are rejected when set on version 1 ones.
        ProtocolVersion = 1;
    }

    public Guid RequestId { get; init; }
    public RoadIntroBootstrapAction Action { get; init; }
    public RoadIntroBootstrapStatus Status { get; init; }
    public Guid SessionGeneration { get; init; }
    public string CharacterScopeId { get; init; }
    public string ClassId { get; init; }
    public RoadIntroEntryState? Entry { get; init; }
    public bool Durable { get; init; }
    public bool CapabilityAvailable { get; init; }
    public int? CapturedTick { get; init; }
    public int ProtocolVersion { get; init; }
    public Guid WorldId { get; init; }
    public Guid TransitionId { get; init; }

    public void Deconstruct(
        out Guid RequestId,
        out RoadIntroBootstrapAction Action,
        out RoadIntroBootstrapStatus Status,
        out Guid SessionGeneration,
        out string CharacterScopeId,
        out string ClassId,
        out RoadIntroEntryState? Entry,
        out bool Durable,
        out bool CapabilityAvailable,
        out int? CapturedTick)
    {
        RequestId = this.RequestId;
        Action = this.Action;
        Status = this.Status;
        SessionGeneration = this.SessionGeneration;
        CharacterScopeId = this.CharacterScopeId;
        ClassId = this.ClassId;
        Entry = this.Entry;
        Durable = this.Durable;
        CapabilityAvailable = this.CapabilityAvailable;
        CapturedTick = this.CapturedTick;
    }
}

public static partial class RoadIntroBootstrapProtocol
{
    /// <summary>
    /// Upper bound in bytes for a serialized request or reply, checked before parsing and after
    /// writing.
    /// </summary>
    public const int MaximumPayloadBytes = 4096;
    /// <summary>
    /// Strict options: web defaults give camelCase names, unknown or duplicate properties fail
    /// parsing, constructor parameters without defaults must be present, nesting is capped at 8 and
    /// null values are left out of the output.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        AllowDuplicateProperties = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        TypeInfoResolver = CreateResolver(),
        MaxDepth = 8
    };

    public static string CharacterScope(string persistenceKey)
    {
        // Hashes the prefixed key with SHA-256 and renders the 32 bytes as 64 lowercase hex
        // characters, which exactly fills the 64-character limit IsValidReply allows for
        // CharacterScopeId. The same key always yields the same id.
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("road-intro-v1:" + persistenceKey)));
    }

    /// <summary>
    /// Only the two message types are altered; entry state and every other type keep the default
    /// contract.
    /// </summary>
    private static IJsonTypeInfoResolver CreateResolver()
    {
        DefaultJsonTypeInfoResolver resolver = new();
        resolver.Modifiers.Add(info =>
        {
            if (info.Type != typeof(RoadIntroBootstrapRequest) && info.Type != typeof(RoadIntroBootstrapReply))
            {
                return;
            }
            foreach (JsonPropertyInfo property in info.Properties)
            {
                // Names are matched in camelCase because the web naming policy has already renamed
                // them. sessionGeneration is version-2-only for requests but always written for
                // replies.
                bool v2Field = property.Name is "protocolVersion" or "worldId" or "transitionId" ||
                    info.Type == typeof(RoadIntroBootstrapRequest) && property.Name == "sessionGeneration";
                if (v2Field)
                {
                    // ShouldSerialize affects writing only. On reading, a version 1 payload simply
                    // lacks these properties, so they stay empty and ProtocolVersion stays at 1
                    // from the constructor.
                    property.ShouldSerialize = (owner, _) => owner switch
                    {
                        RoadIntroBootstrapRequest request => request.ProtocolVersion == 2,
                        RoadIntroBootstrapReply reply => reply.ProtocolVersion == 2,
                        _ => false
                    };
                }
            }
        });
        return resolver;
    }

    /// <summary>
    /// Checks run in order: base fields, the AcknowledgeWorld case, then the fields other actions
    /// must leave empty, then per-action id requirements.
    /// </summary>
    public static bool IsValidRequest(RoadIntroBootstrapRequest request)
    {
        if (request.RequestId == Guid.Empty || !Enum.IsDefined(request.Action) ||
            request.ProtocolVersion is not (1 or 2))
        {
            return false;
        }
        // AcknowledgeWorld exists only in version 2 and needs all four ids. For example, a version
        // 2 request with an empty TransitionId returns false here.
        if (request.Action == RoadIntroBootstrapAction.AcknowledgeWorld)
        {
            return request.ProtocolVersion == 2 &&
                   request.EntryId != Guid.Empty && request.SessionGeneration != Guid.Empty &&
                   request.WorldId != Guid.Empty && request.TransitionId != Guid.Empty;
        }
        // Every other action must leave world and transition ids empty, and version 1 carries no
        // session generation at all.
        if (request.WorldId != Guid.Empty || request.TransitionId != Guid.Empty ||
            request.ProtocolVersion == 1 && request.SessionGeneration != Guid.Empty)
        {
            return false;
        }
        // In version 2, every action except Query must name the session generation it acts on.
        if (request.ProtocolVersion == 2 &&
            request.Action != RoadIntroBootstrapAction.Query && request.SessionGeneration == Guid.Empty)
        {
            return false;
        }
        // Complete names the entry it completes in either version.
        if (request.Action == RoadIntroBootstrapAction.Complete && request.EntryId == Guid.Empty)
        {
            return false;
        }
        // V1 Skip carries a real entry because V1 could not fence Query carrier across rotations.
        // V2 Skip proves only its captured generation, never a later world's physical carrier.
        return request.Action != RoadIntroBootstrapAction.Skip || request.ProtocolVersion == 2 ||
               request.EntryId != Guid.Empty;
    }

    /// <summary>
    /// Accepts only version 1 entries whose fields agree with their phase: an Eligible entry is
    /// fully zeroed, and any other phase is fully populated.
    /// </summary>
    public static bool IsValidEntry(RoadIntroEntryState entry)
    {
        if (entry.Version != 1 || !Enum.IsDefined(entry.Phase) || entry.ClassId is null ||
            entry.ClassId.Length > 64 || entry.CapturedTick < 0 ||
            entry.CommittedRevision < 0)
        {
            return false;
        }
        // Eligible means nothing has been recorded yet, so the ids, class, tick and revision must
        // all be zero or empty and the last action must be Query.
        if (entry.Phase == RoadIntroEntryPhase.Eligible)
        {
            return entry.EntryId == Guid.Empty && entry.LastRequestId == Guid.Empty &&
                   entry.ClassId.Length == 0 && entry.CapturedTick == 0 &&
                   entry.CommittedRevision == 0 && entry.LastAction == RoadIntroBootstrapAction.Query;
        }
        // Maps each recorded phase to the action that produces it. Any defined phase other than
        // Pending and Skipped is treated as completed.
        RoadIntroBootstrapAction expected = entry.Phase switch
        {
            RoadIntroEntryPhase.Pending => RoadIntroBootstrapAction.Prepare,
            RoadIntroEntryPhase.Skipped => RoadIntroBootstrapAction.Skip,
            _ => RoadIntroBootstrapAction.Complete
        };
        // A recorded entry needs both ids, a non-blank class id, a positive revision and the
        // matching last action. For example, Phase Skipped with LastAction Complete fails.
        return entry.EntryId != Guid.Empty && entry.LastRequestId != Guid.Empty &&
               !string.IsNullOrWhiteSpace(entry.ClassId) && entry.CommittedRevision > 0 &&
               entry.LastAction == expected;
    }

    /// <summary>
    /// Throws ArgumentException instead of writing a request the validator rejects, so a sender
    /// cannot emit what TryReadRequest would refuse.
    /// </summary>
    public static byte[] WriteRequest(RoadIntroBootstrapRequest request)
    {
        return Write(request, IsValidRequest(request));
    }

    public static byte[] WriteReply(RoadIntroBootstrapReply reply)
    {
        return Write(reply, IsValidReply(reply));
    }

    public static bool TryReadRequest(ReadOnlySpan<byte> payload, out RoadIntroBootstrapRequest request)
    {
        return TryRead(payload, IsValidRequest, out request);
    }
    public static bool TryReadReply(ReadOnlySpan<byte> payload, out RoadIntroBootstrapReply reply)
    {
        return TryRead(payload, IsValidReply, out reply);
    }

    /// <summary>
    /// Entry state is validated before serializing. The result is a string, and no byte bound is
    /// applied here.
    /// </summary>
    public static string WriteEntry(RoadIntroEntryState entry)
    {
        if (!IsValidEntry(entry))
        {
            throw new ArgumentException("Invalid road entry metadata.", nameof(entry));
        }
        return JsonSerializer.Serialize(entry, JsonOptions);
    }

    public static RoadIntroEntryState ReadEntry(string json)
    {
        // Bounds the input at 2048 characters before any parsing. Unlike TryRead, failures throw,
        // and a JsonException from malformed text reaches the caller.
        if (json.Length > 2048)
        {
            throw new InvalidDataException("Road entry metadata exceeds its bound.");
        }
        // A literal JSON null yields null here, and the following check turns that into
        // InvalidDataException.
        RoadIntroEntryState entry = JsonSerializer.Deserialize<RoadIntroEntryState>(json, JsonOptions)!;
        if (entry is null || !IsValidEntry(entry))
        {
            throw new InvalidDataException("Invalid road entry metadata.");
        }
        return entry;
    }

    /// <summary>
    /// A reply answers a request (non-empty id) with a defined action and status in version 1 or
    /// 2; world and transition ids belong to version 2 only, the scope and class ids are at most
    /// 64 characters, a captured tick is never negative and an entry must itself be valid.
    /// </summary>
    public static bool IsValidReply(RoadIntroBootstrapReply reply)
    {
        if (reply is null || reply.RequestId == Guid.Empty || !Enum.IsDefined(reply.Action) ||
            !Enum.IsDefined(reply.Status) || reply.ProtocolVersion is not (1 or 2))
        {
            return false;
        }
        if (reply.ProtocolVersion == 1 && (reply.WorldId != Guid.Empty || reply.TransitionId != Guid.Empty))
        {
            return false;
        }
        // A null CapturedTick compares false against 0, so an absent tick passes and only a
        // negative one fails.
        if (reply.CharacterScopeId is null || reply.CharacterScopeId.Length > 64 ||
            reply.ClassId is null || reply.ClassId.Length > 64 || reply.CapturedTick < 0)
        {
            return false;
        }
        return reply.Entry is null || IsValidEntry(reply.Entry);
    }

    /// <summary>
    /// Oversized, malformed, unknown-member or invalid payloads all give false, never an exception.
    /// </summary>
    private static bool TryRead<T>(ReadOnlySpan<byte> payload, Func<T, bool> isValid, out T value)
    {
        // value holds the default on every false return, so callers must check the result before
        // using it.
        value = default!;
        if (payload.IsEmpty || payload.Length > MaximumPayloadBytes)
        {
            return false;
        }
        try
        {
            // Parses the UTF-8 bytes directly. Unknown members, duplicates, excess depth or a
            // missing required value raise JsonException, which is caught below.
            T? parsed = JsonSerializer.Deserialize<T>(payload, JsonOptions);
            if (parsed is null || !isValid(parsed))
            {
                return false;
            }
            value = parsed;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static byte[] Write<T>(T value, bool valid)
    {
        if (!valid)
        {
            throw new ArgumentException("Invalid road bootstrap message.");
        }
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions);
        // The size is known only after encoding, so an oversized message is rejected with an
        // exception rather than sent or truncated.
        if (payload.Length > MaximumPayloadBytes)
        {
            throw new ArgumentException("Road bootstrap message exceeds its bound.");
        }
        return payload;
    }
}
