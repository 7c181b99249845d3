/*
 * Asks for one capture in a given mode, written under OutputRootPath.
 */
using System.Text.Json.Nodes;

namespace AiRuntimeReview.Contracts;

public sealed record RuntimeCaptureRequest(
    string RequestId,
    string CaptureMode,
    DateTimeOffset RequestedAtUtc,
    string OutputRootPath,
    JsonObject? Options = null);
