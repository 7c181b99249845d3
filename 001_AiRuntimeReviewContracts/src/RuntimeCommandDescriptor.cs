/*
 * Describes one command a host accepts: its name and description, its Mutating and
 * RequiresObservationToken flags, and an optional JSON input schema.
 */
using System.Text.Json.Nodes;

namespace AiRuntimeReview.Contracts;

public sealed record RuntimeCommandDescriptor
{
    public required string Name { get; init; }
    public required string Description { get; init; }
    public bool Mutating { get; init; }
    public bool RequiresObservationToken { get; init; }
    public JsonObject? InputSchema { get; init; }
}
