/*
 * Request and reply records for a road intro bootstrap exchange, serialized with System.Text.Json;
 * both share RequestId, Action, WorldId and TransitionId fields.
 */
using System;
using System.Text.Json.Serialization;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Deserialization goes through the primary constructor; an omitted EntryId becomes Guid.Empty.
/// </summary>
[method: JsonConstructor]
public readonly record struct RoadIntroBootstrapRequest(
    Guid RequestId,
    RoadIntroBootstrapAction Action,
    Guid EntryId = default)
{
    /// <summary>
    /// Defaults to 1 unless an initializer sets it.
    /// </summary>
    public int ProtocolVersion { get; init; } = 1;

    public Guid SessionGeneration { get; init; }

    public Guid WorldId { get; init; }

    public Guid TransitionId { get; init; }
}

/// <summary>
/// Reply strings default to empty, and Entry and CapturedTick to null.
/// </summary>
public sealed record RoadIntroBootstrapReply(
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
    public int ProtocolVersion { get; init; } = 1;

    public Guid WorldId { get; init; }

    public Guid TransitionId { get; init; }
}
