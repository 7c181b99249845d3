/*
 * Defines the immutable data records that the runtime review tooling passes around: screen
 * rectangles, labelled annotations, artifact file paths, command requests and results, and
 * window-capture capability. It also defines a source-generated System.Text.Json context that
 * turns these records into camelCase, indented JSON and leaves out null properties. Every property
 * is either positional or init-only, so an instance is set once and changed only by copying it
 * with `with`.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace AiRuntimeReview.Contracts;

public sealed record RuntimeRect(double X, double Y, double Width, double Height);

/// <summary>
/// A null Rect or Data is left out of the written JSON entirely rather than written as null.
/// </summary>
public sealed record RuntimeAnnotation(
    string Id,
    string Label,
    RuntimeRect? Rect,
    JsonObject? Data = null);

/// <summary>
/// Only RootPath must be given. A missing artifact gets a null path, which is then omitted from the
/// JSON.
/// </summary>
public sealed record RuntimeArtifactBundle(
    string RootPath,
    string? ScreenshotPath,
    string? LayoutSnapshotPath,
    string? MeasurementSnapshotPath,
    string? EventLogPath,
    string? ReportJsonPath = null,
    string? ReportHtmlPath = null);

public sealed record RuntimeCommandRequest
{
    /// <summary>
    /// Being `required`, CommandId and Kind must be set in the object initializer, or the code will
    /// not compile.
    /// </summary>
    public required string CommandId { get; init; }
    public required string Kind { get; init; }
    public JsonObject? Arguments { get; init; }
    public string? ArtifactOutputPath { get; init; }
}

public sealed record RuntimeCommandResult
{
    public required string CommandId { get; init; }
    public required string Status { get; init; }
    public string? ArtifactPath { get; init; }
    public JsonObject? Data { get; init; }
    public string? Error { get; init; }
}

public sealed record RuntimeWindowCaptureCapability
{
    public bool Supported { get; init; }
    public bool VisibleOnly { get; init; }
    public bool IncludesCursor { get; init; }
    /// <summary>
    /// Because of these initializers, an instance built without setting them, or read from JSON
    /// that lacks them, reports true and a scale of 1.
    /// </summary>
    public bool IgnoresClipEdges { get; init; } = true;
    public int DefaultScale { get; init; } = 1;
    public string? ExecutablePath { get; init; }
}

// The `IReadOnlyList` and `string[]` registrations let whole collections be serialized directly.
// Registering `JsonObject` covers the free-form Arguments and Data payloads.
[JsonSourceGenerationOptions(
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(RuntimeCapabilities))]
[JsonSerializable(typeof(RuntimeClientState))]
[JsonSerializable(typeof(RuntimeLayoutSnapshot))]
[JsonSerializable(typeof(RuntimeMeasurementSnapshot))]
[JsonSerializable(typeof(RuntimeCaptureRequest))]
[JsonSerializable(typeof(RuntimeCaptureResult))]
[JsonSerializable(typeof(RuntimeArtifactBundle))]
[JsonSerializable(typeof(RuntimeCommandDescriptor))]
[JsonSerializable(typeof(RuntimeCapturePreset))]
[JsonSerializable(typeof(RuntimeEventRecord))]
[JsonSerializable(typeof(RuntimeCaptureSummary))]
[JsonSerializable(typeof(RuntimeCommandRequest))]
[JsonSerializable(typeof(RuntimeCommandResult))]
[JsonSerializable(typeof(RuntimeSnapshotEnvelope))]
[JsonSerializable(typeof(RuntimeHostDescriptor))]
[JsonSerializable(typeof(RuntimeRect))]
[JsonSerializable(typeof(RuntimeAnnotation))]
[JsonSerializable(typeof(RuntimeWindowCaptureCapability))]
[JsonSerializable(typeof(IReadOnlyList<RuntimeAnnotation>))]
[JsonSerializable(typeof(IReadOnlyList<RuntimeCommandDescriptor>))]
[JsonSerializable(typeof(IReadOnlyList<RuntimeCapturePreset>))]
[JsonSerializable(typeof(IReadOnlyList<RuntimeEventRecord>))]
[JsonSerializable(typeof(IReadOnlyList<RuntimeCaptureSummary>))]
[JsonSerializable(typeof(IReadOnlyList<string>))]
[JsonSerializable(typeof(string[]))]
[JsonSerializable(typeof(JsonObject))]
public sealed partial class AiRuntimeReviewJsonContext : JsonSerializerContext;
