/*
 * Draws window chrome with Dear ImGui draw lists. Behind a window's content it draws a drop
 * shadow, an optional fill and dimming when the window is unfocused; in front of the content it
 * draws a keyboard-focus ring; a flat header band is drawn separately. PaintCurrentWindow runs the
 * backdrop and then the foreground frame, both reading size, position and draw list from the
 * current ImGui window, so they must be called while a window is active. Corner radii come from
 * ResolveWindowRoundingForTesting, except in PaintCustomHeaderBand, which uses the radius it is
 * given.
 */
using System;
using System.Numerics;
using Hexa.NET.ImGui;

namespace BrileTec.Shared.UI;

public static class WindowChromePainter
{
    /// <summary>
    /// Serves both as the ring's inset from the window edge and as its stroke width. ImGui centres
    /// strokes on the path, so a 2-pixel stroke on a path 2 pixels in covers 1 to 3 pixels inside
    /// the edge.
    /// </summary>
    public const float FocusRingThickness = 2f;

    public static void PaintCurrentWindow(
        UISkinProfile profile,
        bool focused,
        Vector4? edgeBorderColor = null,
        float? shadowAlpha = null,
        UIWindowHeaderStyle headerStyle = UIWindowHeaderStyle.Decorated,
        Vector4? backgroundFillColor = null)
    {
        PaintCurrentWindowBackdrop(profile, focused, shadowAlpha, backgroundFillColor);
        PaintCurrentWindowForegroundFrame(profile, focused, edgeBorderColor, headerStyle);
    }

    public static void PaintCurrentWindowBackdrop(
        UISkinProfile profile,
        bool focused,
        float? shadowAlpha = null,
        Vector4? backgroundFillColor = null)
    {
        var wsz = ImGui.GetWindowSize();
        // Windows under 2 pixels on either side return before any clip rect is pushed, so the
        // early return needs no matching pop.
        if (wsz.X < 2f || wsz.Y < 2f)
        {
            return;
        }

        var origin = ImGui.GetWindowPos();
        var rounding = ResolveWindowRoundingForTesting(ImGui.GetStyle().WindowRounding, wsz);
        var drawList = ImGui.GetWindowDrawList();
        var wmin = origin;
        var wmax = origin + wsz;
        var viewport = ImGui.GetMainViewport();
        var clipMin = viewport.Pos;
        var clipMax = viewport.Pos + viewport.Size;
        // Drawing is limited to the main viewport intersected with the current clip rect; the pop
        // in finally keeps the draw list's clip stack balanced even if a draw call throws.
        drawList.PushClipRect(clipMin, clipMax, true);
        try
        {
            // An explicit shadowAlpha overrides the profile's, and values at or below 0.001 skip
            // the shadow. The shadow uses 58 percent of that alpha and is shifted 2 right and 3
            // down; for example, alpha 0.5 gives ink at 0.29.
            var a = shadowAlpha ?? profile.ShadowAlpha;
            if (a > 0.001f)
            {
                var sh = UITheme.WithAlpha(UITheme.Colors.Ink, a * 0.58f);
                drawList.AddRectFilled(wmin + new Vector2(2f, 3f), wmax + new Vector2(2f, 3f), ImGui.GetColorU32(sh), rounding);
            }

            if (backgroundFillColor is { } bg)
            {
                drawList.AddRectFilled(wmin, wmax, ImGui.GetColorU32(bg), rounding);
            }

            // Drawn last, so for an unfocused window the 10 percent ink layer darkens any fill
            // drawn just before it.
            if (!focused)
            {
                var dim = UITheme.WithAlpha(UITheme.Colors.Ink, 0.10f);
                drawList.AddRectFilled(wmin, wmax, ImGui.GetColorU32(dim), rounding);
            }
        }
        finally
        {
            drawList.PopClipRect();
        }
    }

    public static void PaintCurrentWindowForegroundFrame(
        UISkinProfile profile,
        bool focused,
        Vector4? edgeBorderColor = null,
        UIWindowHeaderStyle headerStyle = UIWindowHeaderStyle.Decorated)
    {
        var wsz = ImGui.GetWindowSize();
        if (wsz.X < 2f || wsz.Y < 2f)
        {
            return;
        }

        var origin = ImGui.GetWindowPos();
        var rounding = ResolveWindowRoundingForTesting(ImGui.GetStyle().WindowRounding, wsz);
        var drawList = ImGui.GetWindowDrawList();
        var wmin = origin;
        var wmax = origin + wsz;
        var viewport = ImGui.GetMainViewport();
        var clipMin = viewport.Pos;
        var clipMax = viewport.Pos + viewport.Size;
        drawList.PushClipRect(clipMin, clipMax, true);
        try
        {
            // Decorative chrome that lives in front of content (keyboard focus only).
            if (focused && ImGui.GetIO().NavVisible)
            {
                // NavVisible is ImGui's flag for the navigation highlight being shown, so the ring
                // appears only while that highlight is visible on the focused window.
                var focusRingColor = UITheme.WithAlpha(UITheme.Colors.FocusRing, 0.88f);
                // Rounding is reduced by the inset and clamped at 0 so the inner ring follows the
                // window corner; for example, rounding 6 gives a ring radius of 4.
                const float inset = FocusRingThickness;
                drawList.AddRect(
                    wmin + new Vector2(inset),
                    wmax - new Vector2(inset),
                    ImGui.GetColorU32(focusRingColor),
                    MathF.Max(0f, rounding - inset),
                    ImDrawFlags.None,
                    FocusRingThickness);
            }
        }
        finally
        {
            drawList.PopClipRect();
        }
    }

    /// <summary>
    /// Draws the clean rectangular header band at the top of a window. Pure data in, draw-list calls only:
    /// a single fill. Presentation goes in; presentation comes out — no domain logic, no
    /// service access. Rounding follows <see cref="ResolveWindowRounding"/> so the band stays within the
    /// window corner radius.
    /// </summary>
    public static void PaintHeaderBand(
        Vector2 windowPos,
        Vector2 windowSize,
        UIWindowPresentation presentation,
        bool focused,
        float headerHeightOverride = 0f,
        bool collapsed = false)
    {
        // Returns when the presentation has no header height, even if headerHeightOverride is
        // positive; the override only replaces a positive height.
        if (presentation.HeaderHeight <= 0f || windowSize.X < 2f || windowSize.Y < 2f)
        {
            return;
        }

        var headerHeight = headerHeightOverride > 0f ? headerHeightOverride : presentation.HeaderHeight;
        var drawList = ImGui.GetWindowDrawList();
        var bandMin = windowPos;
        var bandMax = new Vector2(windowPos.X + windowSize.X, windowPos.Y + headerHeight);
        var fill = UITheme.Blend(
            presentation.WindowBackground,
            focused ? presentation.HeaderBackgroundFocused : presentation.HeaderBackground,
            0.08f);
        // Capped against the whole window size rather than the band, so the band's top corners
        // match the window's corners.
        var rounding = ResolveWindowRoundingForTesting(ImGui.GetStyle().WindowRounding, windowSize);
        PaintCustomHeaderBand(
            drawList,
            bandMin,
            bandMax,
            rounding,
            fill,
            presentation.BorderColor,
            presentation.WindowBorderSize,
            0f,
            presentation.BorderColor,
            collapsed);
    }

    public static void PaintCustomHeaderBand(
        ImDrawListPtr drawList,
        Vector2 bandMin,
        Vector2 bandMax,
        float requestedRounding,
        Vector4 fillColor,
        Vector4 borderColor,
        float borderThickness,
        float sheenAlpha,
        Vector4 dividerColor,
        bool collapsed = false)
    {
        _ = borderColor;
        _ = borderThickness;
        _ = dividerColor;
        _ = sheenAlpha;

        drawList.AddRectFilled(
            bandMin,
            bandMax,
            ImGui.GetColorU32(fillColor),
            requestedRounding,
            ResolveHeaderBandFillCornerFlags(collapsed));
    }

    internal static float ResolveHeaderBandRoundingForTesting(float requestedRounding, Vector2 bandSize)
    {
        return ResolveWindowRoundingForTesting(requestedRounding, bandSize);
    }

    /// <summary>
    /// A collapsed window shows only its header, so all four corners are rounded; when expanded
    /// only the top two are, leaving a square edge where the band meets the content below.
    /// </summary>
    public static ImDrawFlags ResolveHeaderBandFillCornerFlags(bool collapsed)
    {
        return collapsed
            ? ImDrawFlags.RoundCornersTopLeft | ImDrawFlags.RoundCornersTopRight | ImDrawFlags.RoundCornersBottomLeft |
              ImDrawFlags.RoundCornersBottomRight
            : ImDrawFlags.RoundCornersTopLeft | ImDrawFlags.RoundCornersTopRight;
    }

    /// <summary>
    /// Grows the rectangle by the inset on every side and the radius by the same amount before
    /// capping, with negative insets counted as 0. For example, inset 2, rounding 6 and rect 40 by
    /// 20 give 8 against a cap of 11.5, so the result is 8.
    /// </summary>
    internal static float ResolveExpandedFrameRoundingForTesting(float requestedRounding, Vector2 rectSize, float outwardInset)
    {
        var inset = MathF.Max(0f, outwardInset);
        return ResolveWindowRoundingForTesting(
            requestedRounding + inset,
            rectSize + new Vector2(inset * 2f, inset * 2f));
    }

    /// <summary>
    /// Caps a requested corner rounding so child/rect fills and border strokes stay valid inside the window
    /// corner without exceeding the part's own dimensions.
    /// </summary>
    public static float ResolveWindowRounding(float requestedRounding, Vector2 rectSize) =>
        ResolveWindowRoundingForTesting(requestedRounding, rectSize);

    /// <summary>
    /// The cap is half the short side minus half a pixel, never below 0. For example, 100 by 30
    /// with 20 requested gives min(20, 14.5) = 14.5. Zero or negative sizes return 0, and negative
    /// requests become 0.
    /// </summary>
    internal static float ResolveWindowRoundingForTesting(float requestedRounding, Vector2 rectSize)
    {
        var w = MathF.Max(0f, rectSize.X);
        var h = MathF.Max(0f, rectSize.Y);
        if (w <= 0f || h <= 0f)
        {
            return 0f;
        }

        var shortSide = MathF.Min(w, h);
        var max = MathF.Max(0f, (shortSide * 0.5f) - 0.5f);
        return MathF.Min(MathF.Max(0f, requestedRounding), max);
    }

}
