using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace AiRuntimeReview.Contracts;

/// <summary>
/// Describes what a host offers. Required members must be present when deserializing, or
/// System.Text.Json throws instead of leaving them null.
/// </summary>
public sealed record RuntimeCapabilities
{
    public required string ProtocolVersion { get; init; }
    public required string HostId { get; init; }
    public required string HostKind { get; init; }
    public required string HostName { get; init; }
    public required string[] CaptureModes { get; init; }
    public required string[] CommandKinds { get; init; }
    /// <summary>
    /// Defaults to empty, so a host that lists no kinds here is read as having no mutating kinds.
    /// </summary>
    public string[] MutatingCommandKinds { get; init; } = [];
    public IReadOnlyList<RuntimeCommandDescriptor> CommandDescriptors { get; init; } = [];
    public IReadOnlyList<RuntimeCapturePreset> CapturePresets { get; init; } = [];
    public bool SupportsSnapshot { get; init; }
    public bool SupportsLayout { get; init; }
    public bool SupportsCommands { get; init; }
    public bool SupportsObservationTokens { get; init; }
    public bool RequiresAuth { get; init; }
    public string? AuthScheme { get; init; }
    public string ArtifactRootPath { get; init; }
    public RuntimeWindowCaptureCapability? WindowCapture { get; init; }
    public JsonObject? Metadata { get; init; }
}

/// <summary>
/// A positional record, so the four values are read through the constructor and written as x, y,
/// width and height.
/// </summary>
public sealed record RuntimeRect(double X, double Y, double Width, double Height);

/// <summary>
/// Rect may be null for an annotation that has no on-screen area.
/// </summary>
public sealed record RuntimeAnnotation(
    string Id,
    string Label,
    RuntimeRect? Rect,
    JsonObject? Data = null);

public sealed record RuntimeLayoutSnapshot
{
    public double Width { get; init; }
    public double Height { get; init; }
    /// <summary>
    /// Stays 1.0 when dpiScale is absent from the JSON. A layout 1920 wide at scale 1.5 stands for
    /// 2880 device pixels.
    /// </summary>
    public double DpiScale { get; init; } = 1.0;
    public JsonObject? Data { get; init; }
}

public sealed record RuntimeMeasurementSnapshot
{
    public IReadOnlyList<RuntimeAnnotation> FrameworkAnnotations { get; init; } = [];
    public JsonObject? Metadata { get; init; }
}

public sealed record RuntimeCaptureRequest(
    string RequestId,
    string CaptureMode,
    DateTimeOffset RequestedAtUtc,
    string OutputRootPath,
    JsonObject? Options = null);

public sealed record RuntimeCaptureResult
{
    public required string RequestId { get; init; }
    public required string Status { get; init; }
    /// <summary>
    /// The initializer runs on every construction, including deserialization. A payload without
    /// capturedAtUtc is therefore stamped with the reader's clock, not the capture time.
    /// </summary>
    public DateTimeOffset CapturedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public string? ScreenshotPounamuRef { get; init; }
    public string? ReportJsonPath { get; init; }
    public string? ReportHtmlPath { get; init; }
    public JsonObject? Artifacts { get; init; }
    public JsonObject? Diagnostics { get; init; }
}

public sealed record RuntimeArtifactBundle(
    string RootPath,
    string? ScreenshotPath,
    string? LayoutSnapshotPath,
    string? MeasurementSnapshotPath,
    string? EventLogPath,
    string? ReportJsonPath = null,
    string? ReportHtmlPath = null);

public sealed record RuntimeCommandDescriptor
{
    public required string Name { get; init; }
    public required string Description { get; init; }
    public bool Mutating { get; init; }
    public bool RequiresObservationToken { get; init; }
    public JsonObject? InputSchema { get; init; }
}

public sealed record RuntimeCapturePreset
{
    public required string Mode { get; init; }
    public required string Description { get; init; }
    public JsonObject? DefaultOptions { get; init; }
}

public sealed record RuntimeEventRecord
{
    public required string EventId { get; init; }
    /// <summary>
    /// Sequence numbers, not timestamps, give the order of events. A long keeps a long-running host
    /// from wrapping.
    /// </summary>
    public required long Sequence { get; init; }
    public required string Type { get; init; }
    public required DateTimeOffset TimestampUtc { get; init; }
    public JsonObject? Data { get; init; }
}

/// <summary>
/// Required timestamps mean a summary is only readable when both the request and capture times were
/// written.
/// </summary>
public sealed record RuntimeCaptureSummary
{
    public required string RequestId { get; init; }
    public required string CaptureMode { get; init; }
    public required string Status { get; init; }
    public required DateTimeOffset RequestedAtUtc { get; init; }
    public required DateTimeOffset CapturedAtUtc { get; init; }
    public string? OutputRootPath { get; init; }
    public string? ReportJsonPath { get; init; }
    public string? ReportHtmlPath { get; init; }
    public string? ScreenshotPounamuRef { get; init; }
    public string? Error { get; init; }
}

/// <summary>
/// CommandId links this request to its RuntimeCommandResult, which carries the same id.
/// </summary>
public sealed record RuntimeCommandRequest
{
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

/// <summary>
/// One full view of the host at a moment. The four required parts must all be present to
/// deserialize, and the recent lists default to empty rather than null.
/// </summary>
public sealed record RuntimeSnapshotEnvelope
{
    public required RuntimeCapabilities Capabilities { get; init; }
    public required RuntimeClientState ClientState { get; init; }
    public required RuntimeLayoutSnapshot LayoutSnapshot { get; init; }
    public required RuntimeMeasurementSnapshot MeasurementSnapshot { get; init; }
    public string? ViewKind { get; init; }
    public RuntimeArtifactBundle? ArtifactBundle { get; init; }
    public IReadOnlyList<RuntimeEventRecord> RecentEvents { get; init; } = [];
    public IReadOnlyList<RuntimeCaptureSummary> RecentCaptures { get; init; } = [];
    public JsonObject? Diagnostics { get; init; }
}

public sealed record RuntimeHostDescriptor
{
    public required string FileName { get; init; }
    public string? Arguments { get; init; }
    public string? WorkingDirectory { get; init; }
}

public sealed record RuntimeWindowCaptureCapability
{
    public bool Supported { get; init; }
    public bool VisibleOnly { get; init; }
    public bool IncludesCursor { get; init; }
    /// <summary>
    /// Defaults to true, so a payload that omits ignoresClipEdges reads as true rather than false.
    /// DefaultScale likewise reads as 1 when absent.
    /// </summary>
    public bool IgnoresClipEdges { get; init; } = true;
    public int DefaultScale { get; init; } = 1;
    public string? ExecutablePath { get; init; }
}

// Source-generated metadata for every contract, so serialization needs no runtime reflection. Any
// new contract type, or a collection type serialized at the top level, must get its own
// JsonSerializable attribute here. Null members are left out when writing, but empty arrays and
// lists are not null and are still written as [].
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
