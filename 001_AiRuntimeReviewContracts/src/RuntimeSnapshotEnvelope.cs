/*
 * Bundles one snapshot of a running host. Capabilities, client state, layout and measurements are
 * required, while view kind, artifacts and diagnostics are optional.
 */
using System.Text.Json.Nodes;

namespace AiRuntimeReview.Contracts;

public sealed record RuntimeSnapshotEnvelope
{
    public required RuntimeCapabilities Capabilities { get; init; }
    public required RuntimeClientState ClientState { get; init; }
    public required RuntimeLayoutSnapshot LayoutSnapshot { get; init; }
    public required RuntimeMeasurementSnapshot MeasurementSnapshot { get; init; }
    public string? ViewKind { get; init; }
    public RuntimeArtifactBundle? ArtifactBundle { get; init; }
    /// <summary>
    /// Recent events and captures default to empty and can be replaced after construction.
    /// </summary>
    public IReadOnlyList<RuntimeEventRecord> RecentEvents { get; set; } = [];
    public IReadOnlyList<RuntimeCaptureSummary> RecentCaptures { get; set; } = [];
    public JsonObject? Diagnostics { get; init; }
}
