/*
 * Condensed record of one capture that pairs the request's mode and time with the result's status,
 * capture time and output locations. Error is optional text.
 */
namespace AiRuntimeReview.Contracts;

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
