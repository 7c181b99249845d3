/*
 * Defines the JSON wire shapes for runtime commands: a request that names a command kind with
 * optional arguments, and a result that reports its status, error, timing, data and artifact
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace AiRuntimeReview.Contracts;

public sealed record RuntimeCommandRequest
{
    [JsonPropertyName("protocolVersion")]
    public string? ProtocolVersion { get; init; }

    [JsonPropertyName("kind")]
    public string Kind { get; init; } = string.Empty;

    [JsonPropertyName("observationToken")]
    public string? ObservationToken { get; init; }

    [JsonPropertyName("args")]
    public JsonObject? Args { get; init; }
}

public sealed record RuntimeCommandResult
{
    [JsonPropertyName("kind")]
    public string Kind { get; init; } = string.Empty;

    [JsonPropertyName("status")]
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("errorCode")]
    public string? ErrorCode { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    /// <summary>
    /// Both timestamps default to the moment the record is created, so a result built without
    /// setting them shows almost no duration.
    /// </summary>
    [JsonPropertyName("startedAtUtc")]
    public DateTimeOffset StartedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("completedAtUtc")]
    public DateTimeOffset CompletedAtUtc { get; init; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("data")]
    public JsonObject? Data { get; init; }

    /// <summary>
    /// Defaults to an empty array, so callers can enumerate it without a null check. The setter
    /// allows the list to be replaced after construction.
    /// </summary>
    [JsonPropertyName("artifactPaths")]
    public IReadOnlyList<string> ArtifactPaths { get; set; } = Array.Empty<string>();
}
