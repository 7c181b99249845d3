/*
 * Draws small inline marks for info rows as ImGui vector shapes, with GetAsciiFallback giving a
 * short text form for each. Inline and InlineRankBar each reserve space in the current layout with
 * Dummy, read that item's rectangle back, and paint at that spot in the window draw list.
 * DrawVectorMark places every shape relative to a centre and radius, so a mark works at any size.
 * These calls need an ImGui window being built, since they use its layout and draw list.
 */
using System;
using System.Numerics;
using Hexa.NET.ImGui;

namespace BrileTec.Shared.UI;

/// <summary>
/// Authored info-row marks: inline vector draws painted in the momentary row color, replacing
/// ad-hoc single-codepoint glyphs. <see cref="GetAsciiFallback"/> gives a plain-text stand-in
/// for each mark.
/// </summary>
public static class UiMarkGlyphs
{
    /// <summary>
    /// Unlisted kinds fall back to "*", the same as Bullet; Ready is the only two-character result.
    /// </summary>
    public static string GetAsciiFallback(UiMarkKind kind) => kind switch
    {
        UiMarkKind.Bullet => "*",
        UiMarkKind.Cooldown => "~",
        UiMarkKind.Cast => ">",
        UiMarkKind.Range => "-",
        UiMarkKind.Radius => "o",
        UiMarkKind.Duration => ":",
        UiMarkKind.Effect => "+",
        UiMarkKind.Aura => "^",
        UiMarkKind.Ready => "OK",
        UiMarkKind.NotReady => "X",
        UiMarkKind.Locked => "#",
        UiMarkKind.RankFilled => "=",
        UiMarkKind.RankEmpty => ".",
        UiMarkKind.Active => "A",
        UiMarkKind.Passive => "P",
        UiMarkKind.Leave => "<",
        UiMarkKind.Flame => "&",
        _ => "*",
    };

    /// <summary>
    /// Draws the mark inline in the current row: a Text-height cell, vertically centred and
    /// painted in <paramref name="color"/>.
    /// </summary>
    public static void Inline(UiMarkKind kind, Vector4 color, float scale = 1f)
    {
        // The cell is the font size times scale, at least 4 pixels: a 16-pixel font at scale 1
        // gives a 16-pixel square and a mark radius of 8.
        float size = MathF.Max(4f, ImGui.GetFontSize() * scale);
        // Dummy must come first: it moves the layout on and becomes the last item, whose rectangle
        // GetItemRectMin/Max then report.
        ImGui.Dummy(new Vector2(size, size));
        Vector2 min = ImGui.GetItemRectMin();
        Vector2 max = ImGui.GetItemRectMax();
        DrawVectorMark(ImGui.GetWindowDrawList(), (min + max) * 0.5f, size * 0.5f, kind, color);
    }

    /// <summary>Draws a rank bar: <paramref name="filled"/> bars in
    /// <paramref name="color"/>, the remainder muted.</summary>
    public static void InlineRankBar(int filled, int total, Vector4 color, float scale = 1f)
    {
        // A zero or negative total returns before any space is reserved, so the row gains no item.
        if (total <= 0)
        {
            return;
        }

        float thickness = MathF.Max(4f, ImGui.GetFontSize() * scale);
        // strokeWidth also serves as the gap between bars.
        float strokeWidth = MathF.Max(1f, thickness * 0.18f);
        float barWidth = thickness * 0.9f;
        // The per-bar share unless that share is sub-legible, in which case hold the
        // unscaled width.
        float available = ImGui.GetContentRegionAvail().X;
        // Given room, bars shrink to an equal share of the width left after the gaps, and never
        // grow past 0.9 thickness. Font 16 gives thickness 16, a gap of 2.88 and a width of 14.4;
        // with 60 pixels and 5 bars the share is (60 - 11.52) / 5 = 9.696, and the row is exactly
        // 60. A share of 1 pixel or less keeps 14.4.
        if (available > 1f)
        {
            float share = (available - strokeWidth * (total - 1)) / total;
            if (share > 1f)
            {
                barWidth = MathF.Min(barWidth, share);
            }
        }

        ImGui.Dummy(new Vector2((barWidth * total) + (strokeWidth * (total - 1)), thickness));
        ImDrawListPtr draw = ImGui.GetWindowDrawList();
        Vector2 origin = ImGui.GetItemRectMin();
        // Bars fill the band from 0.28 to 0.78 of the thickness, which is 4.48 to 12.48 pixels for
        // a 16-pixel row.
        float top = origin.Y + (thickness * 0.28f);
        float bottom = origin.Y + (thickness * 0.78f);
        uint fillColor = ImGui.GetColorU32(color);
        // Empty bars reuse the colour with alpha capped at 0.3, and never above the colour's own
        // alpha.
        uint emptyColor = ImGui.GetColorU32(UITheme.WithAlpha(color, MathF.Min(0.3f, color.W)));
        for (int bar = 0; bar < total; bar++)
        {
            // A bar is filled when its index is below filled, so filled ≥ total fills every bar
            // and filled ≤ 0 fills none.
            float left = origin.X + (bar * (barWidth + strokeWidth));
            draw.AddRectFilled(
                new Vector2(left, top),
                new Vector2(left + barWidth, bottom),
                bar < filled ? fillColor : emptyColor,
                MathF.Max(1f, thickness * 0.1f));
        }
    }

    public static void DrawVectorMark(
        ImDrawListPtr drawList,
        Vector2 center,
        float radius,
        UiMarkKind kind,
        Vector4 color)
    {
        uint fill = ImGui.GetColorU32(color);
        float stroke = MathF.Max(1.3f, radius * 0.26f);
        switch (kind)
        {
            case UiMarkKind.Bullet:
            case UiMarkKind.RankFilled:
                // A four-segment filled circle is a solid diamond; RankEmpty draws the same
                // diamond as an outline.
                drawList.AddCircleFilled(center, radius * 0.72f, fill, 4);
                break;

            case UiMarkKind.RankEmpty:
                drawList.AddCircle(center, radius * 0.72f, fill, 4, stroke);
                break;

            case UiMarkKind.Effect:
                drawList.AddCircle(center, radius * 0.8f, fill, 4, stroke);
                drawList.AddCircleFilled(center, radius * 0.22f, fill, 8);
                break;

            case UiMarkKind.Cooldown:
                // The arc runs from 0.9 to 5.6 radians. With y pointing down, this leaves a gap of
                // about 1.58 radians on the right side; the short line near the arc's 5.6 end
                // serves as its tick.
                drawList.PathArcTo(center, radius * 0.76f, 0.9f, 5.6f, 20);
                // PathStroke strokes the points PathArcTo queued, then clears the path.
                drawList.PathStroke(fill, ImDrawFlags.None, stroke);
                drawList.AddLine(center + new Vector2(radius * 0.2f, -radius * 0.62f), center + new Vector2(radius * 0.62f, -radius * 0.3f), fill, stroke);
                break;

            case UiMarkKind.Cast:
                drawList.AddTriangleFilled(center + new Vector2(-radius * 0.46f, -radius * 0.68f), center + new Vector2(radius * 0.7f, 0f), center + new Vector2(-radius * 0.46f, radius * 0.68f), fill);
                break;

            case UiMarkKind.Range:
                drawList.AddLine(center + new Vector2(-radius * 0.8f, 0f), center + new Vector2(radius * 0.4f, 0f), fill, stroke);
                // The arrowhead's base at 0.28r overlaps the shaft, which ends at 0.4r, so the two
                // join with no gap.
                drawList.AddTriangleFilled(center + new Vector2(radius * 0.28f, -radius * 0.42f), center + new Vector2(radius * 0.82f, 0f), center + new Vector2(radius * 0.28f, radius * 0.42f), fill);
                break;

            case UiMarkKind.Radius:
                drawList.AddCircle(center, radius * 0.86f, fill, 18, stroke);
                drawList.AddCircleFilled(center, radius * 0.24f, fill, 10);
                break;

            case UiMarkKind.Duration:
                drawList.AddCircle(center, radius * 0.84f, fill, 18, stroke);
                drawList.AddLine(center, center + new Vector2(0f, -radius * 0.56f), fill, stroke);
                drawList.AddLine(center, center + new Vector2(radius * 0.42f, 0f), fill, stroke);
                break;

            case UiMarkKind.Aura:
                for (int ray = 0; ray < 4; ray++)
                {
                    // Angles 0, π/2, π and 3π/2 point right, down, left and up. Each ray runs from
                    // 0.26r to 0.92r, leaving a gap around the 0.24r dot.
                    float angle = ray * MathF.PI * 0.5f;
                    Vector2 direction = new(MathF.Cos(angle), MathF.Sin(angle));
                    drawList.AddLine(center + (direction * radius * 0.26f), center + (direction * radius * 0.92f), fill, stroke);
                }

                drawList.AddCircleFilled(center, radius * 0.24f, fill, 10);
                break;

            case UiMarkKind.Ready:
                Vector2 p0 = center + new Vector2(-radius * 0.7f, radius * 0.02f);
                Vector2 p1 = center + new Vector2(-radius * 0.14f, radius * 0.56f);
                Vector2 p2 = center + new Vector2(radius * 0.74f, -radius * 0.6f);
                drawList.AddLine(p0, p1, fill, stroke);
                drawList.AddLine(p1, p2, fill, stroke);
                break;

            case UiMarkKind.NotReady:
                drawList.AddLine(center + new Vector2(-radius * 0.62f, -radius * 0.62f), center + new Vector2(radius * 0.62f, radius * 0.62f), fill, stroke);
                drawList.AddLine(center + new Vector2(-radius * 0.62f, radius * 0.62f), center + new Vector2(radius * 0.62f, -radius * 0.62f), fill, stroke);
                break;

            case UiMarkKind.Locked:
                // Padlock: shackle arc above a filled body, so the state reads by
                // silhouette, not by stroke colour alone.
                drawList.PathArcTo(center + new Vector2(0f, -radius * 0.18f), radius * 0.42f, MathF.PI, MathF.PI * 2f, 12);
                drawList.PathStroke(fill, ImDrawFlags.None, stroke);
                // The arc from π to 2π is the upper half, centred 0.18r above centre, so its ends
                // meet the body's top edge at -0.18r.
                drawList.AddRectFilled(center + new Vector2(-radius * 0.6f, -radius * 0.18f), center + new Vector2(radius * 0.6f, radius * 0.72f), fill, MathF.Max(1f, radius * 0.16f));
                break;

            case UiMarkKind.Active:
                drawList.AddRectFilled(center + new Vector2(-radius * 0.62f, -radius * 0.62f), center + new Vector2(radius * 0.62f, radius * 0.62f), fill, MathF.Max(1f, radius * 0.18f));
                break;

            case UiMarkKind.Passive:
                // Same rounded square as Active, outlined rather than filled.
                drawList.AddRect(center + new Vector2(-radius * 0.62f, -radius * 0.62f), center + new Vector2(radius * 0.62f, radius * 0.62f), fill, MathF.Max(1f, radius * 0.18f), ImDrawFlags.None, stroke);
                break;

            case UiMarkKind.Flame:
                // Teardrop flame: a round belly at the bottom curving up to a single point.
                drawList.PathClear();
                // The path starts at the bottom tip (0, 0.98r). The first curve rises to the top
                // point (-0.1r, -0.98r), and the second returns to the start.
                drawList.PathLineTo(center + new Vector2(0f, radius * 0.98f));
                drawList.PathBezierCubicCurveTo(
                    center + new Vector2(-radius * 0.92f, radius * 0.3f),
                    center + new Vector2(-radius * 0.34f, -radius * 0.36f),
                    center + new Vector2(-radius * 0.1f, -radius * 0.98f),
                    12);
                drawList.PathBezierCubicCurveTo(
                    center + new Vector2(radius * 0.16f, -radius * 0.34f),
                    center + new Vector2(radius * 0.92f, -radius * 0.1f),
                    center + new Vector2(0f, radius * 0.98f),
                    12);
                // PathFillConvex fills the queued points as one convex polygon and clears the
                // path, so the outline must stay convex.
                drawList.PathFillConvex(fill);
                break;

            case UiMarkKind.Leave:
                drawList.AddRect(center + new Vector2(-radius * 0.56f, -radius * 0.78f), center + new Vector2(radius * 0.56f, radius * 0.78f), fill, MathF.Max(1f, radius * 0.1f), ImDrawFlags.None, stroke);
                // The leaf hangs from the frame's left edge, and its right side drops to 0.98r,
                // below the frame's bottom at 0.78r.
                drawList.AddQuadFilled(center + new Vector2(-radius * 0.56f, -radius * 0.78f), center + new Vector2(radius * 0.14f, -radius * 0.58f), center + new Vector2(radius * 0.14f, radius * 0.98f), center + new Vector2(-radius * 0.56f, radius * 0.78f), fill);
                drawList.AddCircleFilled(center + new Vector2(radius * 0.36f, radius * 0.06f), MathF.Max(1f, radius * 0.12f), fill, 8);
                break;

            default:
                drawList.AddCircle(center, radius * 0.72f, fill, 12, stroke);
                break;
        }
    }
}
