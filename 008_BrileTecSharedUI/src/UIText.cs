using System.Numerics;
using Hexa.NET.ImGui;

namespace BrileTec.Shared.UI;

/// <summary>
/// Text roles of the shared UI: control labels (buttons, keycaps) and display text (bold amounts and emphasis). The
/// host assigns the font it loaded for each role; an unassigned role keeps the current font. Every push has its pop.
/// </summary>
public static class UIText
{
    public static ImFontPtr ControlFont { get; set; }

    /// <summary>The bold face used by <see cref="BoldColored"/> and measured by <see cref="MeasureDisplay"/>.</summary>
    public static ImFontPtr DisplayFont { get; set; }

    public static void PushControl() => ImGui.PushFont(ControlFont);

    public static void PopControl() => ImGui.PopFont();

    public static Vector2 MeasureControl(string text) => Measure(ControlFont, text);

    public static Vector2 MeasureDisplay(string text) => Measure(DisplayFont, text);

    public static void BoldColored(Vector4 color, string text)
    {
        ImGui.PushFont(DisplayFont);
        ImGui.TextColored(color, text);
        ImGui.PopFont();
    }

    private static Vector2 Measure(ImFontPtr font, string text)
    {
        ImGui.PushFont(font);
        var size = ImGui.CalcTextSize(text);
        ImGui.PopFont();
        return size;
    }
}
