/*
 * Describes one route segment with a width at each end, plus flags for optional route shaping.
 */
using System.Numerics;
using BrileTec.Shared.GameData;
namespace BrileTec.Shared.Navigation;

public readonly record struct RouteSpan(Vector2 A, Vector2 B, float WidthA, float WidthB, float Strength)
{
    public float HalfWidth => MathF.Max(WidthA, WidthB);
}
public readonly record struct RouteShaping(bool Warp, bool TaperStart, bool TaperEnd)
{
    public static RouteShaping None => default;
}
