/*
 * Defines a JSON-serializable snapshot of a runtime host's client state: its identity, connection,
 * active view, viewport and canvas geometry, most recent capture and free-form metadata.
 * Attributes map each property to a camelCase JSON key.
 */
using System;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace AiRuntimeReview.Contracts;

/// <summary>
/// Required strings default to empty, so a payload that lacks those keys still gives non-null
/// values.
/// </summary>
public sealed record RuntimeClientState
{
    [JsonPropertyName("hostId")]
    public string HostId { get; init; } = string.Empty;

    [JsonPropertyName("hostKind")]
    public string HostKind { get; init; } = string.Empty;

    [JsonPropertyName("hostName")]
    public string HostName { get; init; } = string.Empty;

    /// <summary>
    /// Unlike the other properties, this one has a public setter, so the timestamp can be changed
    /// after construction. It defaults to the moment the instance is created.
    /// </summary>
    [JsonPropertyName("capturedAtUtc")]
    public DateTimeOffset CapturedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("connectionState")]
    public string ConnectionState { get; init; } = string.Empty;

    [JsonPropertyName("activeView")]
    public string? ActiveView { get; init; }

    /// <summary>
    /// Viewport and canvas values are nullable, so they stay null when the payload omits them.
    /// </summary>
    [JsonPropertyName("viewportWidth")]
    public double? ViewportWidth { get; init; }

    [JsonPropertyName("viewportHeight")]
    public double? ViewportHeight { get; init; }

    [JsonPropertyName("canvasWidth")]
    public double? CanvasWidth { get; init; }

    [JsonPropertyName("canvasHeight")]
    public double? CanvasHeight { get; init; }

    [JsonPropertyName("canvasScale")]
    public double? CanvasScale { get; init; }

    [JsonPropertyName("canvasOffsetX")]
    public double? CanvasOffsetX { get; init; }

    [JsonPropertyName("canvasOffsetY")]
    public double? CanvasOffsetY { get; init; }

    [JsonPropertyName("latestCaptureId")]
    public string? LatestCaptureId { get; init; }

    /// <summary>
    /// The latest capture can be carried as an id, a summary or a full result. Each is set on its
    /// own.
    /// </summary>
    [JsonPropertyName("latestCaptureSummary")]
    public RuntimeCaptureSummary? LatestCaptureSummary { get; init; }

    [JsonPropertyName("latestCapture")]
    public RuntimeCaptureResult? LatestCapture { get; init; }

    [JsonPropertyName("metadata")]
    public JsonObject? Metadata { get; init; }
}
