/*
 * Draws a progress indicator as an arched curve made of ImGui line segments. Point maps a fraction
 * t to a position offset from the origin by width·t horizontally and depth·sin²(πt) vertically.
 * Draw cleans its inputs, strokes the full track, then strokes the filled part over it. Stroke
 * samples the curve in 96 steps, and the line thickness tapers toward both ends.
 */
using System.Numerics;
using Hexa.NET.ImGui;

namespace BrileTec.Shared.UI
{
    public static class BrandProgress
    {
        public static readonly Vector4 Copper = new(0.71f, 0.46f, 0.31f, 1f);
        public static readonly Vector4 Steel = new(0.43f, 0.59f, 0.72f, 1f);
        private static readonly Vector4 Track = new(0.18f, 0.23f, 0.27f, 1f);

        public static Vector2 Point(Vector2 origin, float width, float depth, float t)
        {
            // A non-finite t is treated as 0, so NaN never reaches the vertex positions.
            t = float.IsFinite(t) ? Math.Clamp(t, 0f, 1f) : 0f;
            var arch = MathF.Sin(MathF.PI * t);
            // Example: t = 0.5 gives arch 1, so the point lands at (width/2, depth) from the
            // origin; t = 0 and t = 1 have zero vertical offset.
            return origin + new Vector2(width * t, depth * arch * arch);
        }

        public static void Draw(
            ImDrawListPtr draw,
            Vector2 origin,
            float width,
            float depth,
            float progress,
            Vector4 tone,
            float alpha = 1f)
        {
            if (!float.IsFinite(width) || width <= 0f || !float.IsFinite(depth)) return;
            progress = float.IsFinite(progress) ? Math.Clamp(progress, 0f, 1f) : 0f;
            alpha = float.IsFinite(alpha) ? Math.Clamp(alpha, 0f, 1f) : 0f;
            // The track is drawn first so that the tone stroke covers it.
            Stroke(draw, origin, width, depth, 1f, Track, alpha);
            if (progress > 0f) Stroke(draw, origin, width, depth, progress, tone, alpha);
        }

        private static void Stroke(ImDrawListPtr draw, Vector2 origin, float width, float depth, float end, Vector4 tone, float alpha)
        {
            var color = ImGui.GetColorU32(UITheme.WithAlpha(tone, alpha));
            var prev = origin;
            for (int i = 1; i <= 96; i++)
            {
                var t = Math.Min(end, i / 96f);
                var point = Point(origin, width, depth, t);
                // The base thickness is width/75 clamped to 3–8 px, then scaled from 45% at the
                // ends to 100% mid-curve. For example, width 300 gives 4 px in the middle and 1.8
                // px at the ends.
                var thickness = Math.Clamp(width / 75f, 3f, 8f) * (0.45f + 0.55f * MathF.Sin(MathF.PI * t));
                draw.AddLine(prev, point, color, thickness);
                prev = point;
                // Stops at the segment that reaches end, so a progress of 0.5 draws exactly 48
                // segments.
                if (t >= end) break;
            }
        }
    }
}
