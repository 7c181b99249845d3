/*
 * A capture mode a host advertises, its description and optional JSON default options.
 */
using System.Text.Json.Nodes;

namespace AiRuntimeReview.Contracts;

public sealed record RuntimeCapturePreset
{
    public required string Mode { get; init; }
    public required string Description { get; init; }
    public JsonObject? DefaultOptions { get; init; }
}
