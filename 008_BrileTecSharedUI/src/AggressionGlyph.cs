/*
 * Draws a horned face icon into an ImGui draw list from fixed shapes in unit space, scaled by
 * radius around center. Body shapes go down first and the ink eyes and teeth after, so the ink
 * paints over them.
 */
using Hexa.NET.ImGui;
using System;
using System.Numerics;

namespace BrileTec.Shared.UI
{
    public static class AggressionGlyph
    {
        /// <summary>
        /// Draws the aggression mark: horns, head and snout in the given colour,
        /// with slanted eyes and teeth in ink.
        /// </summary>
        public static void Draw(ImDrawListPtr draw, Vector2 center, float radius, Vector4 color)
        {
            // Maps unit coordinates to screen space: with radius 10, P(0, 1) lands 10 pixels below
            // center.
            Vector2 P(float x, float y) => center + new Vector2(x, y) * radius;

            var body = ImGui.GetColorU32(color);
            // Ink reuses the caller's alpha so the whole glyph fades together.
            var ink = ImGui.GetColorU32(UITheme.WithAlpha(UITheme.Colors.Ink, color.W));

            // Horns
            draw.AddTriangleFilled(P(-0.90f, -1.00f), P(-0.80f, 0.25f), P(-0.15f, -0.45f), body);
            draw.AddTriangleFilled(P(0.90f, -1.00f), P(0.15f, -0.45f), P(0.80f, 0.25f), body);
            // Head
            draw.AddQuadFilled(P(-0.75f, -0.35f), P(0.75f, -0.35f),
                               P(0.45f, 0.65f), P(-0.45f, 0.65f), body);
            // Snout
            draw.AddTriangleFilled(P(-0.45f, 0.30f), P(0.45f, 0.30f), P(0.0f, 1.00f), body);
            // Eyes
            draw.AddLine(P(-0.55f, -0.15f), P(-0.12f, 0.05f), ink,
                         MathF.Max(1f, radius * 0.16f));
            // Stroke width never drops below 1 pixel: at radius 4, 0.64 becomes 1.
            draw.AddLine(P(0.55f, -0.15f), P(0.12f, 0.05f), ink,
                         MathF.Max(1f, radius * 0.16f));
            // Teeth
            draw.AddTriangleFilled(P(-0.30f, 0.40f), P(-0.12f, 0.40f), P(-0.20f, 0.80f), ink);
            draw.AddTriangleFilled(P(0.12f, 0.40f), P(0.30f, 0.40f), P(0.20f, 0.80f), ink);
        }
    }
}
