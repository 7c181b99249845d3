/*
 * Framework annotations, empty by default, and optional JSON metadata from a measurement pass.
 */
using System.Text.Json.Nodes;

namespace AiRuntimeReview.Contracts;

public sealed record RuntimeMeasurementSnapshot
{
    public IReadOnlyList<RuntimeAnnotation> FrameworkAnnotations { get; init; } = [];
    public JsonObject? Metadata { get; init; }
}
