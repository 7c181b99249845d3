using System;
using System.Numerics;
using Hexa.NET.ImGui;

namespace BrileTec.Shared.UI;

/// <summary>
/// The shared palette, sizes and themed controls. Painters take their colours from <see cref="Colors"/> by role and
/// fade or mix them with <see cref="WithAlpha"/> and <see cref="Blend"/>; buttons route fill, border and text through
/// one roled contract, <see cref="ResolveButtonColors"/>.
/// </summary>
public static class UITheme
{
    /// <summary>Role colours: dark teal ink surfaces, copper edges, warm text.</summary>
    public static class Colors
    {
        public static readonly Vector4 Ink = PaintColor(0.035f, 0.055f, 0.063f, 1f);
        public static readonly Vector4 Text = PaintColor(0.860f, 0.880f, 0.860f, 1f);
        public static readonly Vector4 TextHeader = PaintColor(0.950f, 0.930f, 0.880f, 1f);
        public static readonly Vector4 TextMuted = PaintColor(0.620f, 0.660f, 0.640f, 1f);
        public static readonly Vector4 TextDim = PaintColor(0.480f, 0.520f, 0.520f, 1f);
        public static readonly Vector4 Accent = PaintColor(0.860f, 0.620f, 0.360f, 1f);
        public static readonly Vector4 AccentCyan = PaintColor(0.380f, 0.780f, 0.840f, 1f);
        public static readonly Vector4 Success = PaintColor(0.420f, 0.780f, 0.460f, 1f);
        public static readonly Vector4 Warning = PaintColor(0.950f, 0.720f, 0.280f, 1f);
        public static readonly Vector4 Danger = PaintColor(0.900f, 0.320f, 0.280f, 1f);
        public static readonly Vector4 Crit = PaintColor(1.000f, 0.520f, 0.200f, 1f);
        public static readonly Vector4 Health = PaintColor(0.860f, 0.300f, 0.320f, 1f);
        public static readonly Vector4 Magic = PaintColor(0.520f, 0.560f, 0.980f, 1f);
        public static readonly Vector4 Attack = PaintColor(0.920f, 0.460f, 0.300f, 1f);
        public static readonly Vector4 Armor = PaintColor(0.620f, 0.700f, 0.780f, 1f);
        public static readonly Vector4 Gold = PaintColor(0.970f, 0.710f, 0.120f, 1f);
        public static readonly Vector4 CoinRim = PaintColor(0.660f, 0.440f, 0.100f, 1f);
        public static readonly Vector4 CoinShade = PaintColor(0.780f, 0.530f, 0.080f, 1f);
        public static readonly Vector4 CoinGleam = PaintColor(1.000f, 0.930f, 0.660f, 1f);
        public static readonly Vector4 Border = PaintColor(0.720f, 0.550f, 0.390f, 0.550f);
        public static readonly Vector4 BorderGlow = PaintColor(0.830f, 0.750f, 0.620f, 1f);
        public static readonly Vector4 ButtonBorder = PaintColor(0.720f, 0.550f, 0.390f, 0.800f);
        public static readonly Vector4 FocusRing = PaintColor(0.550f, 0.850f, 0.950f, 1f);
        public static readonly Vector4 ChildBackground = PaintColor(0.080f, 0.120f, 0.130f, 0.940f);
        public static readonly Vector4 CardSurface = PaintColor(0.130f, 0.190f, 0.200f, 1f);
        public static readonly Vector4 ControlBackgroundHover = PaintColor(0.200f, 0.270f, 0.270f, 1f);
        public static readonly Vector4 InfoChipSurface = PaintColor(0.110f, 0.160f, 0.170f, 1f);
    }

    public static class Sizes
    {
        public static readonly Vector2 WindowPadding = new(12f, 10f);
    }

    /// <summary>Fill, border and text of a themed button; the fill follows the interaction state.</summary>
    public readonly record struct ButtonColors(Vector4 Normal, Vector4 Hovered, Vector4 Held, Vector4 Border, Vector4 Text);

    /// <summary>An authored colour, 0–1 per channel.</summary>
    public static Vector4 PaintColor(float r, float g, float b, float a) => new(r, g, b, a);

    /// <summary>The colour with its alpha replaced (callers multiply by the colour's own alpha when they mean to fade it).</summary>
    public static Vector4 WithAlpha(Vector4 color, float alpha) => new(color.X, color.Y, color.Z, alpha);

    /// <summary>Mixes <paramref name="amount"/> of <paramref name="to"/> into <paramref name="from"/>, alpha included.</summary>
    public static Vector4 Blend(Vector4 from, Vector4 to, float amount) => Vector4.Lerp(from, to, amount);

    public static ButtonColors ResolveButtonColors(UIButtonTone tone)
    {
        switch (tone)
        {
            case UIButtonTone.Neutral:
                return new ButtonColors(Colors.CardSurface, Colors.ControlBackgroundHover,
                    Blend(Colors.ControlBackgroundHover, Colors.Accent, 0.25f), Colors.ButtonBorder, Colors.Text);
            case UIButtonTone.Subtle:
                // The same ink washes the unselected tool buttons use.
                return new ButtonColors(WithAlpha(Colors.Ink, 0.30f), WithAlpha(Colors.Ink, 0.42f),
                    WithAlpha(Colors.Ink, 0.55f), WithAlpha(Colors.BorderGlow, 0.22f), Colors.TextHeader);
            default:
                // Accent, Success, Warning and Danger mix their role colour into the card surface, stronger as the
                // pointer engages.
                var role = tone switch
                {
                    UIButtonTone.Accent => Colors.Accent,
                    UIButtonTone.Success => Colors.Success,
                    UIButtonTone.Warning => Colors.Warning,
                    _ => Colors.Danger,
                };
                return new ButtonColors(Blend(Colors.CardSurface, role, 0.35f), Blend(Colors.CardSurface, role, 0.50f),
                    Blend(Colors.CardSurface, role, 0.65f), WithAlpha(role, 0.80f), Colors.TextHeader);
        }
    }

    /// <summary>
    /// A themed button: the label (its text before "##"; the whole label is the id) sits left after the frame padding
    /// in the control font, ellipsized to the width. A zero size takes the label's natural size; a negative one is
    /// measured back from the available edge. True on a click.
    /// </summary>
    public static bool Button(string label, UIButtonTone tone, Vector2 size)
    {
        UIText.PushControl();
        var padding = ImGui.GetStyle().FramePadding;
        var natural = ImGui.CalcTextSize(label, true) + padding * 2f;
        var pressed = ImGui.InvisibleButton(label, new Vector2(size.X == 0f ? natural.X : size.X, size.Y == 0f ? natural.Y : size.Y));
        var hovered = ImGui.IsItemHovered();
        var held = ImGui.IsItemActive();
        var min = ImGui.GetItemRectMin();
        var max = ImGui.GetItemRectMax();
        var colors = ResolveButtonColors(tone);
        var rounding = ImGui.GetStyle().FrameRounding;
        var draw = ImGui.GetWindowDrawList();
        draw.AddRectFilled(min, max, ImGui.GetColorU32(held ? colors.Held : hovered ? colors.Hovered : colors.Normal), rounding);
        draw.AddRect(min, max, ImGui.GetColorU32(colors.Border), rounding);
        var cut = label.IndexOf("##", StringComparison.Ordinal);
        var shown = cut >= 0 ? label[..cut] : label;
        if (shown.Length > 0)
        {
            var text = EllipsizeTextToWidth(shown, MathF.Max(1f, max.X - min.X - padding.X * 2f));
            draw.AddText(new Vector2(min.X + padding.X, (min.Y + max.Y - ImGui.GetTextLineHeight()) * 0.5f), ImGui.GetColorU32(colors.Text), text);
        }

        UIText.PopControl();
        return pressed;
    }

    /// <summary>
    /// The text if it fits <paramref name="maxWidth"/> in the current font, else its longest prefix that fits with "..."
    /// appended (never splitting a surrogate pair); "..." alone when nothing does.
    /// </summary>
    public static string EllipsizeTextToWidth(string text, float maxWidth)
    {
        const string ellipsis = "...";
        if (string.IsNullOrEmpty(text) || ImGui.CalcTextSize(text).X <= maxWidth)
            return text;

        for (var end = text.Length - 1; end > 0; end--)
        {
            if (char.IsHighSurrogate(text[end - 1]))
                continue;
            var candidate = text[..end].TrimEnd() + ellipsis;
            if (ImGui.CalcTextSize(candidate).X <= maxWidth)
                return candidate;
        }

        return ellipsis;
    }
}
