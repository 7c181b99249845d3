/*
 * Computes rectangles and corner radii for header and control highlights without drawing anything.
 * Both sheen resolvers inset the source rectangle and keep its top part up to a clamped height
 * ratio. They guarantee at least 1 px of height and then pass the result through
 * ResolveControlRounding so the radius fits. Each returns top-corner-only flags in a
 * HeaderSheenGeometry.
 */
using System.Numerics;
using Hexa.NET.ImGui;

namespace BrileTec.Shared.UI;

/// <summary>
/// canonical header と内部コントロールの角丸・艶を分離して決める goldenable な形状計算。
/// </summary>
public static class HeaderChromeGeometry
{
    public static float ResolveControlRounding(float requestedRounding, Vector2 size, float inset = 0f)
    {
        var width = MathF.Max(0f, size.X - inset * 2f);
        var height = MathF.Max(0f, size.Y - inset * 2f);
        // The radius is capped just under half the shorter side, and a negative request becomes 0.
        // For example, a 40×20 box allows at most 9.5.
        var limit = MathF.Max(0f, MathF.Min(width, height) * 0.5f - 0.5f);
        return MathF.Min(MathF.Max(0f, requestedRounding), limit);
    }

    public static HeaderSheenGeometry ResolveHeaderSheenGeometry(
        Vector2 headerMin,
        Vector2 headerMax,
        float requestedRounding,
        float insetX,
        float insetY,
        float heightRatio = 0.44f)
    {
        var width = MathF.Max(0f, headerMax.X - headerMin.X);
        var height = MathF.Max(0f, headerMax.Y - headerMin.Y);
        // Insets are limited to 45% of each dimension, so at least 10% of the width and height
        // remains between them.
        var cx = Math.Clamp(insetX, 0f, width * 0.45f);
        var cy = Math.Clamp(insetY, 0f, height * 0.45f);
        var clampedRatio = Math.Clamp(heightRatio, 0.2f, 0.96f);
        var min = new Vector2(headerMin.X + cx, headerMin.Y + cy);
        // The bottom edge is the nearer of the inset bottom and the ratio line. Example: with
        // height 50, ratio 0.44 and insetY 4, the top is at +4 and the bottom at +22 from
        // headerMin.Y.
        var proposedMaxY = MathF.Min(headerMax.Y - cy, headerMin.Y + height * clampedRatio);
        var max = new Vector2(headerMax.X - cx, MathF.Max(min.Y + 1f, proposedMaxY));
        var rounding = ResolveControlRounding(requestedRounding, new Vector2(max.X - min.X, max.Y - min.Y));
        return new(min, max, rounding, ImDrawFlags.RoundCornersTopLeft | ImDrawFlags.RoundCornersTopRight);
    }

    public static HeaderSheenGeometry ResolveControlGlossGeometry(
        Vector2 controlMin,
        Vector2 controlMax,
        float requestedRounding,
        float inset,
        float heightRatio = 0.42f)
    {
        var width = MathF.Max(0f, controlMax.X - controlMin.X);
        var height = MathF.Max(0f, controlMax.Y - controlMin.Y);
        var edgeInset = Math.Clamp(inset, 0f, MathF.Min(width, height) * 0.45f);
        var clampedRatio = Math.Clamp(heightRatio, 0.2f, 0.96f);
        var min = new Vector2(controlMin.X + edgeInset, controlMin.Y + edgeInset);
        // Unlike the header version, the bottom here ignores the inset and uses only the ratio,
        // floored at 1 px below the top.
        var max = new Vector2(controlMax.X - edgeInset, MathF.Max(min.Y + 1f, controlMin.Y + height * clampedRatio));
        var rounding = ResolveControlRounding(requestedRounding, new Vector2(max.X - min.X, max.Y - min.Y));
        return new(min, max, rounding, ImDrawFlags.RoundCornersTopLeft | ImDrawFlags.RoundCornersTopRight);
    }
}

public readonly record struct HeaderSheenGeometry(
    Vector2 Min,
    Vector2 Max,
    float Rounding,
    ImDrawFlags CornerFlags)
{
    /// <summary>
    /// True only when both sides exceed half a pixel.
    /// </summary>
    public bool HasArea => Max.X > Min.X + 0.5f && Max.Y > Min.Y + 0.5f;
}
