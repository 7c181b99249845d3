/*
 * One entry of a host's event stream: id, sequence number, type string, UTC timestamp and optional
 * JSON data.
 */
using System.Text.Json.Nodes;

namespace AiRuntimeReview.Contracts;

public sealed record RuntimeEventRecord
{
    public required string EventId { get; init; }
    public required long Sequence { get; init; }
    public required string Type { get; init; }
    public required DateTimeOffset TimestampUtc { get; init; }
    public JsonObject? Data { get; init; }
}
