/*
 * Describes a span of geometry indices by its starting offset and element count.
 */
namespace BrileTec.Shared.WorldObjects;

public sealed record ObjectGeometryIndexRange
{
    public int Start { get; init; }

    public int Count { get; init; }
}
