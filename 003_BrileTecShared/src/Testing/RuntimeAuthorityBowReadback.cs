/*
 * Immutable record of a bow center point, direction and release tick.
 */
namespace BrileTec.Shared.Testing;

public sealed record RuntimeAuthorityBowReadback(
    float CenterX,
    float CenterY,
    float CenterZ,
    float DirectionX,
    float DirectionY,
    float DirectionZ,
    int ReleaseTick);
