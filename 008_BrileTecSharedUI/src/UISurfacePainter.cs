/*
 * Paints layered ImGui surfaces (text wells, folio panels, action rims and soft radial lights)
 * into a caller-supplied draw list in screen coordinates. Each method stacks primitives in draw
 * order, usually a downward-offset shadow, then a fill, then an inset outline, so later primitives
 * sit on top. When EntrySurfaceLighting is passed, the flat fill is replaced by a hand-built mesh
 * whose vertex colours come from SampleEntrySurface, and DrawFolio hands that case to
 * DrawTextWell. All colours pass through Color, which applies the per-call alpha before packing.
 */
using System;
using System.Numerics;
using Hexa.NET.ImGui;

namespace BrileTec.Shared.UI;

public static class UISurfacePainter
{
    public static readonly Vector4 TextWellInk = UITheme.PaintColor(0.080f, 0.120f, 0.130f, 1f);
    public static readonly Vector4 FolioInk = UITheme.PaintColor(0.130f, 0.190f, 0.200f, 1f);
    static readonly Vector4 FolioHeader = UITheme.PaintColor(0.200f, 0.270f, 0.270f, 1f);
    static readonly Vector4 CopperEdge = UITheme.PaintColor(0.720f, 0.550f, 0.390f, 1f);
    static readonly Vector4 ActionEdge = UITheme.PaintColor(0.830f, 0.750f, 0.620f, 1f);

    public static void DrawTextWell(
        ImDrawListPtr draw,
        Vector2 min,
        Vector2 max,
        float alpha = 1.000f,
        float rounding = 15f,
        EntrySurfaceLighting? entry = null)
    {
        if (max.X <= min.X || max.Y <= min.Y)
            return;

        alpha = Math.Clamp(alpha, 0, 1);
        // The shadow is shifted 3 px down at the top and 5 px at the bottom, so it shows mostly
        // below the well.
        draw.AddRectFilled(min + new Vector2(0, 3), max + new Vector2(0, 5), Color(UITheme.Colors.Ink, 0.170f * alpha), rounding);
        if (entry is { } surface)
            DrawEntrySurface(draw, min, max, rounding, alpha, surface);
        else
            draw.AddRectFilled(min, max, Color(TextWellInk, 0.970f * alpha), rounding);
        // The outline is inset by 1 px, so its rounding drops by 1 to stay concentric, floored at
        // 0 for square wells.
        draw.AddRect(min + Vector2.One, max - Vector2.One, Color(ActionEdge, 0.470f * alpha), MathF.Max(0, rounding - 1));
    }

    public static void DrawFolio(
        ImDrawListPtr draw,
        Vector2 min,
        Vector2 max,
        float scale,
        float alpha = 1.000f,
        EntrySurfaceLighting? entry = null)
    {
        if (max.X - min.X < 4f || max.Y - min.Y < 4f)
            return;

        alpha = Math.Clamp(alpha, 0, 1);
        // Clamping keeps the rounding between 8 and 48 px and bounds every scaled offset below.
        scale = Math.Clamp(scale, 0.5f, 3f);
        float rounding = 16 * scale;
        if (entry is { } surface)
        {
            // With lighting, the folio draws as a text well with the folio's rounding and has no
            // header band or fibres.
            DrawTextWell(draw, min, max, alpha, rounding, surface);
            return;
        }
        draw.AddRectFilled(min + new Vector2(0, 4 * scale), max + new Vector2(0, 6 * scale), Color(UITheme.Colors.Ink, 0.200f * alpha), rounding);
        draw.AddRectFilled(min + Vector2.One, max - Vector2.One, Color(FolioInk, 0.880f * alpha), rounding);
        // The header band is 66 px tall at scale 1, capped 2 px above the bottom so it cannot
        // overrun a short folio.
        float header = MathF.Min(max.Y - 2, min.Y + 66 * scale);
        var fibre = Color(UITheme.Colors.TextHeader, 0.013f * alpha);
        // Clipping 2 px inside the panel keeps the header and fibre strokes off the outline; the
        // finally block keeps the clip stack balanced if drawing throws.
        draw.PushClipRect(min + new Vector2(2), max - new Vector2(2), intersect: true);
        try
        {
            draw.AddRectFilled(min + new Vector2(2), new Vector2(max.X - 2, header), Color(FolioHeader, 0.320f * alpha));
            float width = max.X - min.X - 16;
            float height = max.Y - min.Y - 16;
            for (int i = 0; i < 24; i++)
            {
                // The products of 83 and 47 with i are wrapped by the usable width and height,
                // which scatters the 24 fibres in a fixed pattern. For example, with a width of
                // 200, i = 3 gives 249 % 200 = 49, so x = min.X + 57.
                float x = min.X + 8 + i * 83 % width;
                float y = min.Y + 8 + i * 47 % height;
                // Each fibre is 8 × scale px long, cut off 8 px before the right edge.
                draw.AddLine(new Vector2(x, y), new Vector2(MathF.Min(x + 8 * scale, max.X - 8), y), fibre, 0.7f);
            }
        }
        finally
        {
            draw.PopClipRect();
        }
        draw.AddRect(min + Vector2.One, max - Vector2.One, Color(ActionEdge, 0.520f * alpha), rounding);
    }

    public static void DrawActionRim(
        ImDrawListPtr draw,
        Vector2 min,
        Vector2 max,
        float scale,
        bool hovered,
        bool focused,
        float alpha = 1.000f)
    {
        if (max.X <= min.X || max.Y <= min.Y) return;
        float rounding = 10 * Math.Clamp(scale, 0.5f, 3);
        // Focused rims draw at full strength with a 2 px stroke, hovered rims at 0.88, and idle
        // rims at 0.72.
        float visual = focused ? 1 : hovered ? 0.880f : 0.720f;
        draw.AddRect(min + Vector2.One, max - Vector2.One, Color(ActionEdge, visual * alpha), rounding,
            thickness: focused ? 2 : 1);
        // The copper underline sits 3 × scale above the bottom edge and is inset 16 × scale from
        // both sides. This scale is not clamped, unlike the rounding's.
        float arcInset = 16 * scale;
        draw.AddLine(new Vector2(min.X + arcInset, max.Y - 3 * scale),
            new Vector2(max.X - arcInset, max.Y - 3 * scale),
            Color(CopperEdge, (hovered || focused ? 0.800f : 0.520f) * alpha), thickness: 1.5f * scale);
    }

    public static Vector4 SampleEntrySurface(Vector2 point, Vector2 min, Vector2 max, EntrySurfaceLighting lighting)
    {
        // The fraction of the way down the rect is clamped to 0 to 1, and the divisor is at least
        // 1, which avoids dividing by zero on a flat rect.
        float verticalPhase = Math.Clamp((point.Y - min.Y) / MathF.Max(1, max.Y - min.Y), 0, 1);
        var baseTop = UITheme.PaintColor(0.100f, 0.155f, 0.160f, 0.965f);
        var baseBottom = UITheme.PaintColor(0.055f, 0.090f, 0.105f, 0.955f);
        var result = Vector4.Lerp(baseTop, baseBottom, UIMotion.Ease(verticalPhase));
        float phase = float.IsFinite(lighting.Phase) ? lighting.Phase : 0;
        // drift oscillates between 0 and 1 and shifts slightly with height, so the tint blends
        // from warm to cool as Phase advances.
        float drift = 0.5f + (0.5f * MathF.Sin(phase + verticalPhase * 1.2f));
        var driftTint = Vector4.Lerp(UITheme.PaintColor(0.220f, 0.160f, 0.100f, 1f),
            UITheme.PaintColor(0.100f, 0.190f, 0.250f, 1f), drift);
        // Only RGB get the tint at 1.5%. Alpha stays at the base gradient's 0.955 to 0.965.
        result.X += driftTint.X * 0.015f;
        result.Y += driftTint.Y * 0.015f;
        result.Z += driftTint.Z * 0.015f;
        if (float.IsFinite(lighting.Reflection.X) && float.IsFinite(lighting.Reflection.Y) &&
            float.IsFinite(lighting.ReflectionStrength))
        {
            // The falloff radius is at least 120 by 90 px, otherwise 42% of the width and 90% of
            // the height.
            var radius = new Vector2(MathF.Max(120, (max.X - min.X) * 0.420f), MathF.Max(90, (max.Y - min.Y) * 0.900f));
            var delta = (point - lighting.Reflection) / radius;
            // This is a Gaussian-style falloff. At the reflection point influence is 1. One radius
            // away horizontally, delta = (1, 0) gives exp(-3), about 0.05.
            float influence = MathF.Exp(-Vector2.Dot(delta, delta) * 3f);
            float boost = 0.0020f * influence * Math.Clamp(lighting.ReflectionStrength, 0, 1);
            result.X += boost * 0.8f;
            result.Y += boost;
            result.Z += boost;
        }
        return result;
    }

    static void DrawEntrySurface(ImDrawListPtr draw, Vector2 min, Vector2 max, float rounding, float alpha,
        EntrySurfaceLighting lighting)
    {
        // Rounding is clamped to half the shorter side, so opposite corners never overlap.
        float radius = Math.Clamp(rounding, 0, MathF.Min(max.X - min.X, max.Y - min.Y) * 0.5f);
        const int arcSteps = 8;
        const int samples = arcSteps * 4;
        const int columns = 24;
        var white = ImGui.GetFontTexUvWhitePixel();
        // The reservation covers 32 × 24 cells of two triangles each (4608 indices) and 33 × 25
        // vertices (825). Indices are written as 16-bit offsets from first.
        draw.PrimReserve(samples * columns * 2 * 3, (samples + 1) * (columns + 1));
        uint first = draw.VtxCurrentIdx;
        for (int ring = 0; ring <= samples; ring++)
        {
            // Rows 0 to 8 walk down through the top corner arc, rows 24 to 32 walk through the
            // bottom one, and the 16 rows between span the straight sides. Row 8 gives min.Y +
            // radius under both the first and the middle formula, so there is no seam.
            float y = ring <= arcSteps ? min.Y + radius * ring / arcSteps
                : ring >= arcSteps * 3 ? max.Y - radius * (samples - ring) / arcSteps
                : min.Y + radius + (max.Y - min.Y - radius * 2) * (ring - arcSteps) / (arcSteps * 2);
            float overhang = MathF.Max(0, radius - MathF.Min(y - min.Y, max.Y - y));
            // The row is indented by the corner circle's horizontal gap. With radius 10, the top
            // row has overhang 10 and inset 10, and the row at min.Y + 10 has inset 0.
            float inset = radius - MathF.Sqrt(MathF.Max(0, radius * radius - overhang * overhang));
            for (int column = 0; column <= columns; column++)
            {
                var point = new Vector2(
                    min.X + inset + (max.X - min.X - inset * 2) * column / columns, y);
                var tone = SampleEntrySurface(point, min, max, lighting);
                draw.PrimWriteVtx(point, white, Color(tone, tone.W * alpha));
                // The first row and first column have no cell above or to the left to close, so
                // they only add vertices.
                if (ring == 0 || column == 0) continue;
                uint current = first + (uint)(ring * (columns + 1) + column);
                uint left = current - 1;
                uint above = current - (columns + 1);
                uint aboveLeft = above - 1;
                draw.PrimWriteIdx((ushort)aboveLeft);
                draw.PrimWriteIdx((ushort)above);
                draw.PrimWriteIdx((ushort)current);
                draw.PrimWriteIdx((ushort)aboveLeft);
                draw.PrimWriteIdx((ushort)current);
                draw.PrimWriteIdx((ushort)left);
            }
        }
    }

    public static void DrawSoftLight(ImDrawListPtr draw, Vector2 center, Vector2 radius, Vector4 tone, float alpha)
    {
        if (alpha <= 0.0001f || radius.X <= 0 || radius.Y <= 0) return;
        const int steps = 8;
        const int segments = 48;
        var white = ImGui.GetFontTexUvWhitePixel();
        // The reservation covers 1 centre vertex plus 8 rings × 48 (385 vertices). Its indices are
        // 48 triangles for the centre fan plus 7 × 48 quads of 6 indices each, giving 2160.
        draw.PrimReserve(2160, 385);
        uint first = draw.VtxCurrentIdx;
        draw.PrimWriteVtx(center, white, Color(tone, alpha));
        for (int ring = 1; ring <= steps; ring++)
        {
            float scale = ring / (float)steps;
            // Ring alpha is weighted by 1 minus the eased ring fraction, so it follows the easing
            // curve outward from full strength at the centre.
            float weight = 1 - UIMotion.Ease(scale);
            for (int column = 0; column < segments; column++)
            {
                float angle = column * (MathF.PI * 2) / segments;
                draw.PrimWriteVtx(center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius * scale,
                    white, Color(tone, alpha * weight));
                uint current = first + 1 + (uint)((ring - 1) * segments + column);
                // The modulo wraps the last segment back to column 0 of the same ring, which
                // closes the loop.
                uint next = first + 1 + (uint)((ring - 1) * segments + (column + 1) % segments);
                if (ring == 1)
                {
                    draw.PrimWriteIdx((ushort)first);
                    draw.PrimWriteIdx((ushort)current);
                    draw.PrimWriteIdx((ushort)next);
                }
                else
                {
                    // The matching vertices on the previous ring sit exactly one segment count
                    // earlier.
                    uint inner = current - segments;
                    uint innerNext = next - segments;
                    draw.PrimWriteIdx((ushort)inner);
                    draw.PrimWriteIdx((ushort)current);
                    draw.PrimWriteIdx((ushort)next);
                    draw.PrimWriteIdx((ushort)inner);
                    draw.PrimWriteIdx((ushort)next);
                    draw.PrimWriteIdx((ushort)innerNext);
                }
            }
        }
    }

    /// <summary>
    /// The tone's alpha is adjusted by UITheme.WithAlpha, then packed into ImGui's 32-bit colour
    /// format.
    /// </summary>
    static uint Color(Vector4 tone, float alpha) => ImGui.ColorConvertFloat4ToU32(UITheme.WithAlpha(tone, alpha));
}
