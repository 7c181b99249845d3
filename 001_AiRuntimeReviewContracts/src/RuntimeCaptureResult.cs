/*
 * Outcome of one capture, matched to its request by RequestId, with optional report paths, a
 * screenshot reference and JSON artifacts and diagnostics.
 */
using System.Text.Json.Nodes;

namespace AiRuntimeReview.Contracts;

public sealed record RuntimeCaptureResult
{
    public required string RequestId { get; init; }
    public required string Status { get; init; }
    /// <summary>
    /// Stamped with the UTC time at construction and may be reassigned.
    /// </summary>
    public DateTimeOffset CapturedAtUtc { get; set; } = DateTimeOffset.UtcNow;
    public string? ScreenshotPounamuRef { get; init; }
    public string? ReportJsonPath { get; init; }
    public string? ReportHtmlPath { get; init; }
    public JsonObject? Artifacts { get; init; }
    public JsonObject? Diagnostics { get; init; }
}
