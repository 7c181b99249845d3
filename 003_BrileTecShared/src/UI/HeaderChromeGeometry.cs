/*
 * Computes rectangles and corner radii for decorative highlights drawn over window headers and
 * controls. Both geometry methods shrink a source rectangle by clamped insets, cut its height to a
 * clamped fraction, then pass the result through ResolveControlRounding so corners never exceed a
 * half-height capsule. Each result carries top-corner-only rounding flags for ImGui.
 */
using System.Numerics;
using Hexa.NET.ImGui;

namespace BrileTec.Shared.UI;

public static class HeaderChromeGeometry {
    /// <summary>
    /// Rounding is capped at half the smaller inner side minus 0.5, and negative requests become 0.
    /// Example: size (20,10), inset 2 gives 16 by 6 and a cap of 2.5, so a request of 4 yields 2.5.
    /// </summary>
    public static float ResolveControlRounding(float requestedRounding, Vector2 size, float inset = 0.0f) {
        float availableWidth = MathF.Max(0.0f, size.X - (inset * 2.0f));
        float availableHeight = MathF.Max(0.0f, size.Y - (inset * 2.0f));
        float capsuleRounding = MathF.Max(0.0f, (MathF.Min(availableWidth, availableHeight) * 0.5f) - 0.5f);
        return MathF.Min(MathF.Max(0.0f, requestedRounding), capsuleRounding);
    }

    public static HeaderSheenGeometry ResolveHeaderSheenGeometry(
        Vector2 headerMin,
        Vector2 headerMax,
        float requestedRounding,
        float insetX,
        float insetY,
        float heightRatio = 0.44f
    ) {
        float headerWidth = MathF.Max(0.0f, headerMax.X - headerMin.X);
        float headerHeight = MathF.Max(0.0f, headerMax.Y - headerMin.Y);
        float clampedInsetX = Math.Clamp(insetX, 0.0f, headerWidth * 0.45f);
        float clampedInsetY = Math.Clamp(insetY, 0.0f, headerHeight * 0.45f);
        float clampedHeightRatio = Math.Clamp(heightRatio, 0.2f, 0.96f);
        var min = new Vector2(headerMin.X + clampedInsetX, headerMin.Y + clampedInsetY);
        // The bottom is the nearer of the lower inset edge and height times ratio. Example: header
        // (0,0)-(100,30), insets 4 and 3, ratio 0.44 gives min (4,3), bottom min(27, 13.2) = 13.2,
        // and rounding capped at 4.6.
        float bottom = MathF.Min(headerMax.Y - clampedInsetY, headerMin.Y + (headerHeight * clampedHeightRatio));
        var max = new Vector2(headerMax.X - clampedInsetX, MathF.Max(min.Y + 1.0f, bottom));
        float rounding = ResolveControlRounding(requestedRounding, new Vector2(max.X - min.X, max.Y - min.Y));
        return new HeaderSheenGeometry(min, max, rounding, ImDrawFlags.RoundCornersTop);
    }

    public static HeaderSheenGeometry ResolveControlGlossGeometry(
        Vector2 controlMin,
        Vector2 controlMax,
        float requestedRounding,
        float inset,
        float heightRatio = 0.42f
    ) {
        float width = MathF.Max(0.0f, controlMax.X - controlMin.X);
        float height = MathF.Max(0.0f, controlMax.Y - controlMin.Y);
        float clampedInset = Math.Clamp(inset, 0.0f, MathF.Min(width, height) * 0.45f);
        float clampedHeightRatio = Math.Clamp(heightRatio, 0.2f, 0.96f);
        var min = new Vector2(controlMin.X + clampedInset, controlMin.Y + clampedInset);
        // The bottom is only height times ratio, not capped at the lower inset edge, and is at
        // least one unit below min.
        var max = new Vector2(controlMax.X - clampedInset, MathF.Max(min.Y + 1.0f, controlMin.Y + (height * clampedHeightRatio)));
        float rounding = ResolveControlRounding(requestedRounding, new Vector2(max.X - min.X, max.Y - min.Y));
        return new HeaderSheenGeometry(min, max, rounding, ImDrawFlags.RoundCornersTop);
    }
}
