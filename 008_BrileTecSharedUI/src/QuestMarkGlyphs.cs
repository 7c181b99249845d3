/*
 * Maps quest mark kinds to a glyph character and a theme color, and draws marks either as shadowed
 * text or as vector shapes. GetGlyph and GetColor are pure lookups that both fall back to the
 * InProgress look for unknown kinds. DrawMark combines the two lookups and paints an ink shadow
 * one pixel down-right before the glyph. DrawVectorMark takes its color from the caller and
 * derives the ink from that color's alpha, so fading the color also fades the details.
 */
using System.Numerics;
using Hexa.NET.ImGui;

namespace BrileTec.Shared.UI;

/// <summary>
/// クエストマーク glyph 表現:
///   - Available = "!" + Accent  / InProgress = "·" + TextDim / TurnIn = "?" + Warning
///   - Vendor = "$" + AccentCyan / Done = "*" + TextDim (任意表示)
/// 影はテーマ中立の Ink 色で 1px ずらして描く。
/// </summary>
public static class QuestMarkGlyphs
{
    public const float DoneRowOpacity = 0.55f;

    public static string GetGlyph(QuestMarkKind kind) => kind switch
    {
        QuestMarkKind.Available => "!",
        QuestMarkKind.InProgress => "·",
        QuestMarkKind.TurnIn => "?",
        QuestMarkKind.Vendor => "$",
        QuestMarkKind.Done => "*",
        _ => "·",
    };

    public static Vector4 GetColor(QuestMarkKind kind) => kind switch
    {
        QuestMarkKind.Available => UITheme.Colors.Accent,
        QuestMarkKind.InProgress => UITheme.Colors.TextDim,
        QuestMarkKind.TurnIn => UITheme.Colors.Warning,
        QuestMarkKind.Vendor => UITheme.Colors.AccentCyan,
        QuestMarkKind.Done => UITheme.Colors.TextDim,
        _ => UITheme.Colors.TextDim,
    };

    /// <summary>
    /// ImGui drawList で 1 文字描画。先に 1px ずらした Ink 色の影を描く。
    /// </summary>
    public static void DrawMark(ImDrawListPtr drawList, Vector2 pos, QuestMarkKind kind, float alpha = 1f)
    {
        var glyph = GetGlyph(kind);
        var color = GetColor(kind);
        // Multiplies the theme color's own alpha instead of replacing it; for example, alpha 0.5
        // on an opaque color gives 0.5.
        var markColor = UITheme.WithAlpha(color, color.W * alpha);
        var ink = UITheme.WithAlpha(UITheme.Colors.Ink, 0.85f * alpha);
        // The shadow is drawn first so the colored glyph covers it, leaving only the offset edge
        // visible.
        drawList.AddText(pos + new Vector2(1, 1), ImGui.GetColorU32(ink), glyph);
        drawList.AddText(pos, ImGui.GetColorU32(markColor), glyph);
    }

    /// <summary>
    /// 文字の代わりに図形でマークを描く。
    ///
    /// - Available: 実心の丸 + 「!」（感嘆符は線 + 丸印の 2 図形）
    /// - TurnIn:    実心の四角（「?」の代替）
    /// - Done:      実心の丸 + チェック印（「*」の代替）
    /// - Vendor:    実心の丸 + 内線
    /// - 他:        外線の円（InProgress の「・」代替）
    /// </summary>
    public static void DrawVectorMark(ImDrawListPtr drawList, Vector2 center, float radius,
        QuestMarkKind kind, Vector4 color)
    {
        var fill = ImGui.GetColorU32(color);
        // Ink alpha follows color.W, so a translucent mark gets equally translucent details.
        var ink = ImGui.GetColorU32(UITheme.WithAlpha(UITheme.Colors.Ink, 0.92f * color.W));
        // The stroke is at least 1.8 px; for example, radius 8 gives 2.72.
        var stroke = MathF.Max(1.8f, radius * 0.34f);
        switch (kind)
        {
            case QuestMarkKind.Available:
                drawList.AddCircleFilled(center, radius, fill, 20);
                // Exclamation: a bar from 0.5 radius above the center to 0.12 below it, then a dot
                // at 0.48 below.
                drawList.AddLine(
                    new Vector2(center.X, center.Y - radius * 0.50f),
                    new Vector2(center.X, center.Y + radius * 0.12f),
                    ink, stroke);
                drawList.AddCircleFilled(
                    new Vector2(center.X, center.Y + radius * 0.48f),
                    MathF.Max(1f, radius * 0.18f), ink, 8);
                break;
            case QuestMarkKind.TurnIn:
                // Four segments turn the filled circle into a filled diamond.
                drawList.AddCircleFilled(center, radius, fill, 4);
                break;
            case QuestMarkKind.Done:
                drawList.AddCircleFilled(center, radius, fill, 20);
                // The check mark is two strokes meeting at corner: a short arm down to the right,
                // then a long arm up toward the top right.
                var start = new Vector2(center.X - radius * 0.46f, center.Y + radius * 0.02f);
                var corner = new Vector2(center.X - radius * 0.08f, center.Y + radius * 0.40f);
                var end = new Vector2(center.X + radius * 0.50f, center.Y - radius * 0.42f);
                drawList.AddLine(start, corner, ink, stroke);
                drawList.AddLine(corner, end, ink, stroke);
                break;
            case QuestMarkKind.Vendor:
                drawList.AddCircleFilled(center, radius, fill, 20);
                drawList.AddCircle(center, radius * 0.48f, ink, 16, MathF.Max(1f, radius * 0.16f));
                break;
            default:
                // The ring sits at 0.82 radius so that half the stroke lands near the nominal
                // edge; radius 10 puts the outer edge at about 9.9.
                drawList.AddCircle(center, radius * 0.82f, fill, 20, stroke);
                break;
        }
    }
}
