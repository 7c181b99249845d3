/*
 * Size of the captured layout plus optional JSON detail. DpiScale defaults to 1.0 and stays
 * settable.
 */
using System.Text.Json.Nodes;

namespace AiRuntimeReview.Contracts;

public sealed record RuntimeLayoutSnapshot
{
    public double Width { get; init; }
    public double Height { get; init; }
    public double DpiScale { get; set; } = 1.0;
    public JsonObject? Data { get; init; }
}
