/*
 * Plain data records serialized with System.Text.Json: what a window capture can do, labelled
 * screen regions, and the file paths saved for one capture. Each property is pinned to a camelCase
 * JSON name, so renaming a C# property keeps the wire format, but editing a JsonPropertyName
 * string breaks existing JSON.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace AiRuntimeReview.Contracts;

public sealed record RuntimeWindowCaptureCapability
{
    [JsonPropertyName("supportsSelfRender")]
    public bool SupportsSelfRender { get; init; }

    [JsonPropertyName("supportsHwndDelegation")]
    public bool SupportsHwndDelegation { get; init; }

    /// <summary>
    /// Settable after construction, unlike the init-only flags; JSON without this key leaves
    /// "other".
    /// </summary>
    [JsonPropertyName("framework")]
    public string Framework { get; set; } = "other";

    [JsonPropertyName("windowHandle")]
    public string? WindowHandle { get; init; }

    [JsonPropertyName("processId")]
    public int? ProcessId { get; init; }

    [JsonPropertyName("metadata")]
    public JsonObject? Metadata { get; init; }
}

/// <summary>
/// The properties are redeclared so each can carry a JSON name, and each initializer copies its
/// constructor parameter, so new RuntimeRect(1, 2, 30, 40) gives X=1 and Width=30.
/// </summary>
public sealed record RuntimeRect(double X, double Y, double Width, double Height)
{
    [JsonPropertyName("x")]
    public double X { get; init; } = X;

    [JsonPropertyName("y")]
    public double Y { get; init; } = Y;

    [JsonPropertyName("width")]
    public double Width { get; init; } = Width;

    [JsonPropertyName("height")]
    public double Height { get; init; } = Height;
}

public sealed record RuntimeAnnotation
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = string.Empty;

    [JsonPropertyName("label")]
    public string Label { get; init; } = string.Empty;

    [JsonPropertyName("category")]
    public string Category { get; init; } = string.Empty;

    [JsonPropertyName("source")]
    public string Source { get; set; } = "other";

    /// <summary>
    /// These two are mutable, so changing one after the record is used as a dictionary or set key
    /// changes its value equality and hash.
    /// </summary>
    [JsonPropertyName("importance")]
    public string Importance { get; set; } = "medium";

    [JsonPropertyName("hostRect")]
    public RuntimeRect? HostRect { get; init; }

    [JsonPropertyName("screenRect")]
    public RuntimeRect? ScreenRect { get; init; }

    /// <summary>
    /// Record equality compares this JsonObject by reference, not by content.
    /// </summary>
    [JsonPropertyName("metadata")]
    public JsonObject? Metadata { get; init; }
}

/// <summary>
/// Paths default to an empty string rather than null, so unset paths serialize as "".
/// </summary>
public sealed record RuntimeArtifactBundle
{
    [JsonPropertyName("rootPath")]
    public string RootPath { get; set; } = string.Empty;

    [JsonPropertyName("rawImagePath")]
    public string RawImagePath { get; set; } = string.Empty;

    [JsonPropertyName("annotatedImagePath")]
    public string AnnotatedImagePath { get; set; } = string.Empty;

    [JsonPropertyName("manifestPath")]
    public string ManifestPath { get; set; } = string.Empty;

    [JsonPropertyName("layoutPath")]
    public string LayoutPath { get; set; } = string.Empty;

    [JsonPropertyName("measurementPath")]
    public string MeasurementPath { get; set; } = string.Empty;

    [JsonPropertyName("thumbnailPath")]
    public string ThumbnailPath { get; set; } = string.Empty;
}
