/*
 * Draws the in-game currency coin from stacked ImGui circles, a gleam line and a diamond, and
 * places it inline before gold bold text. Amount reserves a square slot one line-height wide with
 * Dummy. It paints the coin into that slot through the window draw list and then continues on the
 * same line. MeasureWidth returns the matching total width, so callers can size layouts before
 * drawing.
 */
using System.Numerics;
using Hexa.NET.ImGui;

namespace BrileTec.Shared.UI
{
    /// <summary>
    /// 復刻版内通貨の共通マーク。現実の通貨記号ではなく、山吹色の擬貨として描きます。
    /// </summary>
    public static class CurrencyGlyph
    {
        /// <summary>
        /// The sum mirrors Amount's layout: one line-height slot, the 7 px SameLine gap, then the
        /// text width.
        /// </summary>
        public static float MeasureWidth(string text)
            => ImGui.GetTextLineHeight() + 7f + UIText.MeasureDisplay(text).X;

        public static void Draw(ImDrawListPtr drawList, Vector2 center, float radius)
        {
            if (!float.IsFinite(radius) || radius <= 0f) return;
            // The faint outer halo is only drawn at radius 8 or more.
            if (radius >= 8f)
                drawList.AddCircleFilled(center, radius + 2f, ImGui.GetColorU32(UITheme.WithAlpha(UITheme.Colors.Gold, 0.08f)), 24);
            // Order matters: an offset ink disc acts as a drop shadow, then come the rim, the gold
            // face shifted up-left, and finally the inner ring, gleam and diamond on top.
            drawList.AddCircleFilled(center + new Vector2(0f, radius * 0.16f), radius, ImGui.GetColorU32(UITheme.Colors.Ink), 20);
            drawList.AddCircleFilled(center, radius, ImGui.GetColorU32(UITheme.Colors.CoinRim), 20);
            drawList.AddCircleFilled(center - new Vector2(radius * 0.06f, radius * 0.12f), radius * 0.83f, ImGui.GetColorU32(UITheme.Colors.Gold), 20);
            drawList.AddCircle(center, radius * 0.62f, ImGui.GetColorU32(UITheme.Colors.CoinShade), 20, MathF.Max(1f, radius * 0.12f));
            drawList.AddLine(
                center + new Vector2(-radius * 0.43f, -radius * 0.53f),
                center + new Vector2(radius * 0.2f, -radius * 0.67f),
                ImGui.GetColorU32(UITheme.Colors.CoinGleam),
                MathF.Max(1.5f, radius * 0.17f));
            drawList.AddQuadFilled(
                center + new Vector2(0f, -radius * 0.36f),
                center + new Vector2(radius * 0.2f, 0f),
                center + new Vector2(0f, radius * 0.36f),
                center + new Vector2(-radius * 0.2f, 0f),
                ImGui.GetColorU32(UITheme.Colors.CoinShade));
        }

        public static void Amount(string text)
        {
            var line = ImGui.GetTextLineHeight();
            var start = ImGui.GetCursorScreenPos();
            ImGui.Dummy(new Vector2(line, line));
            // Example: a 20 px line gives radius 8.4, centered at (10, 10) inside the reserved
            // slot.
            Draw(ImGui.GetWindowDrawList(), start + new Vector2(line * 0.5f), line * 0.42f);
            ImGui.SameLine(0f, 7f);
            UIText.BoldColored(UITheme.Colors.Gold, text);
        }
    }
}
