/*
 * Holds window and panel styling values: paddings, rounding, border sizes, header metrics, header
 * style and colours. The constructor clamps every size so later layout never sees a negative
 * value, and the padding and spacing vectors never fall below 1 on either axis. Colours and the
 * header style are stored unchanged. The struct is immutable after construction;
 * default(UIWindowPresentation) skips the constructor, so all its values are zero, including
 * padding and spacing.
 */
using System.Numerics;

namespace BrileTec.Shared.UI;

/// <summary>
/// Presentation tokens used to style ImGui window/panel chrome uniformly
/// (borders, backgrounds, spacing). This is Stride-independent.
/// </summary>
public readonly struct UIWindowPresentation {
    public UIWindowPresentation(
        Vector2 windowPadding,
        Vector2 itemSpacing,
        Vector2 sectionPadding,
        float windowRounding,
        float windowBorderSize,
        float sectionRounding,
        float sectionBorderSize,
        float frameRounding,
        float headerHeight,
        float headerControlSize,
        float headerControlInset,
        float sectionGap,
        float separatorInset,
        UIWindowHeaderStyle headerStyle,
        Vector4 windowBackground,
        Vector4 borderColor,
        Vector4 sectionBackground,
        Vector4 sectionBorderColor,
        Vector4 headerBackground,
        Vector4 headerBackgroundFocused
    ) {
        // Each axis is clamped on its own: a windowPadding of (0, 8) becomes (1, 8), so spacing
        // between elements never collapses to zero.
        WindowPadding = new Vector2(MathF.Max(1f, windowPadding.X), MathF.Max(1f, windowPadding.Y));
        ItemSpacing = new Vector2(MathF.Max(1f, itemSpacing.X), MathF.Max(1f, itemSpacing.Y));
        SectionPadding = new Vector2(MathF.Max(1f, sectionPadding.X), MathF.Max(1f, sectionPadding.Y));
        // Rounding, border, header, gap and inset values are only floored at 0, so a negative
        // input such as -3 becomes 0 while 0 itself is allowed.
        WindowRounding = MathF.Max(0f, windowRounding);
        WindowBorderSize = MathF.Max(0f, windowBorderSize);
        SectionRounding = MathF.Max(0f, sectionRounding);
        SectionBorderSize = MathF.Max(0f, sectionBorderSize);
        FrameRounding = MathF.Max(0f, frameRounding);
        HeaderHeight = MathF.Max(0f, headerHeight);
        HeaderControlSize = MathF.Max(0f, headerControlSize);
        HeaderControlInset = MathF.Max(0f, headerControlInset);
        SectionGap = MathF.Max(0f, sectionGap);
        SeparatorInset = MathF.Max(0f, separatorInset);
        // Colour vectors are not clamped, so components outside 0 to 1 pass through as given.
        HeaderStyle = headerStyle;
        WindowBackground = windowBackground;
        BorderColor = borderColor;
        SectionBackground = sectionBackground;
        SectionBorderColor = sectionBorderColor;
        HeaderBackground = headerBackground;
        HeaderBackgroundFocused = headerBackgroundFocused;
    }

    /// <summary>
    /// Every property is get-only and set once by the constructor, so a copy of the struct always
    /// keeps the clamped values.
    /// </summary>
    public Vector2 WindowPadding { get; }
    public Vector2 ItemSpacing { get; }
    public Vector2 SectionPadding { get; }
    public float WindowRounding { get; }
    public float WindowBorderSize { get; }
    public float SectionRounding { get; }
    public float SectionBorderSize { get; }
    public float FrameRounding { get; }
    public float HeaderHeight { get; }
    public float HeaderControlSize { get; }
    public float HeaderControlInset { get; }
    public float SectionGap { get; }
    public float SeparatorInset { get; }
    public UIWindowHeaderStyle HeaderStyle { get; }
    public Vector4 WindowBackground { get; }
    public Vector4 BorderColor { get; }
    public Vector4 SectionBackground { get; }
    public Vector4 SectionBorderColor { get; }
    public Vector4 HeaderBackground { get; }
    public Vector4 HeaderBackgroundFocused { get; }
}
