/*
 * Immediate-mode ImGui helpers that draw game controls and status marks from vector shapes on the
 * window draw list, without separate icon images. Most controls first submit a plain or invisible
 * item for layout and input, then read that item's rectangle and paint icons, text and badges over
 * it, so the drawing must follow the submission. Stroke widths come from UiGlyphStroke for both
 * the action icons and the mouse glyph, and the action button draws its shortcut badge through
 * UiKeycap. Text measurement and drawing sit between UIText.PushControl and PopControl calls,
 * which are always paired.
 */
using System;
using Hexa.NET.ImGui;
using System.Numerics;

#pragma warning disable CS9113

namespace BrileTec.Shared.UI;

public static partial class BrandMarkSmall
{
    /// <summary>
    /// Holds one colored layer as point positions with index, boundary and fringe arrays.
    /// </summary>
    private sealed record Layer(Vector4 Color, Vector2[] Points, int[] Indices, int[] Boundary, Vector2[] Fringe);
}

public static class CompactMapControl
{
    /// <summary>
    /// Takes the larger of a scaled 24 pixel floor and the font height plus scaled padding; at
    /// scale 1 with an 18 pixel font this gives max(24, 26) = 26.
    /// </summary>
    public static float Height(float scale, float fontHeight) =>
        MathF.Max(24f * scale, fontHeight + 8f * scale);
}

public static class UIActionGlyphs
{
    /// <summary>
    /// Sums label width, the shortcut width plus 20 when a shortcut exists, one font size for the
    /// icon, frame padding on both sides and 18 pixels of spacing.
    /// </summary>
    public static float Measure(string label, string shortcut = "") =>
        UIText.MeasureControl(label).X + (shortcut.Length > 0 ? UIText.MeasureControl(shortcut).X + 20f : 0) + ImGui.GetFontSize() + ImGui.GetStyle().FramePadding.X * 2f + 18f;
    public static bool Button(string id, string label, UIActionGlyph glyph, string shortcut = "", UIButtonTone tone = UIButtonTone.Subtle)
    {
        var height = MathF.Max(ImGui.GetFrameHeight(), 32f);
        // Clamps the measured width to the free width, but never below 1, so a narrow column
        // shrinks the button and the label is ellipsized below.
        var width = MathF.Min(Measure(label, shortcut), MathF.Max(1f, ImGui.GetContentRegionAvail().X));
        // The "##" prefix gives the themed button an empty visible label, so it paints only the
        // background; the icon and text are drawn over it afterwards.
        var interacted = UITheme.Button("##" + id, tone, new Vector2(width, height));
        // These read the rectangle of the last submitted item, so they must directly follow the
        // button call.
        var min = ImGui.GetItemRectMin(); var max = ImGui.GetItemRectMax();
        var draw = ImGui.GetWindowDrawList(); var size = ImGui.GetFontSize(); var x = min.X + ImGui.GetStyle().FramePadding.X;
        // The icon is centered half a font size in from the left padding, with a radius of 0.48
        // font sizes.
        Draw(draw, new(x + size * 0.5f, (min.Y + max.Y) * 0.5f), size * 0.48f, glyph, UITheme.Colors.TextHeader);
        UIText.PushControl();
        // The badge width is the shortcut text plus 12 pixels of keycap room; zero means no
        // shortcut badge.
        var badge = shortcut.Length > 0 ? ImGui.CalcTextSize(shortcut).X + 12 : 0f;
        // Beside the icon, the label keeps the 18 pixels that Measure adds, or 32 and the badge with a shortcut.
        var labelText = UITheme.EllipsizeTextToWidth(label, MathF.Max(1f, width - size - badge - (badge > 0 ? 32f : 18f)));
        // The label starts 7 pixels past the icon's width and is centered vertically on the
        // button.
        draw.AddText(new(x + size + 7f, (min.Y + max.Y - ImGui.GetTextLineHeight()) * 0.5f), ImGui.GetColorU32(UITheme.Colors.TextHeader), labelText);
        // The badge is right-aligned 7 pixels from the edge and inset 5 pixels top and bottom.
        if (badge > 0) UiKeycap.Draw(draw, new(max.X - badge - 7, min.Y + 5), new(max.X - 7, max.Y - 5), shortcut, 4, UITheme.WithAlpha(UITheme.Colors.Ink, 0.35f), null, UITheme.Colors.TextMuted);
        UIText.PopControl();
        return interacted;
    }
    public static void Draw(ImDrawListPtr d, Vector2 c, float r, UIActionGlyph glyph, Vector4 color)
    {
        var col = ImGui.GetColorU32(color); var width = UiGlyphStroke.Regular(r);
        // Equipment, Inventory and Build have their own shapes; every other glyph value falls to
        // the last branch, a rectangle split by a vertical line.
        if (glyph == UIActionGlyph.Equipment) { d.AddQuad(c + new Vector2(-r, -r * .5f), c + new Vector2(r, -r * .5f), c + new Vector2(r * .6f, r), c + new Vector2(-r * .6f, r), col, width); d.AddCircle(c + new Vector2(0, -r * .6f), r * .35f, col, 12, width); }
        else if (glyph == UIActionGlyph.Inventory) { d.AddRect(c + new Vector2(-r, -r * .4f), c + new Vector2(r, r), col, r * .25f, 0, width); d.AddBezierCubic(c + new Vector2(-r * .5f, -r * .4f), c + new Vector2(-r * .5f, -r * 1.3f), c + new Vector2(r * .5f, -r * 1.3f), c + new Vector2(r * .5f, -r * .4f), col, width); }
        else if (glyph == UIActionGlyph.Build) { d.AddRect(c + new Vector2(-r * .7f, -r * .1f), c + new Vector2(r * .7f, r), col, 0, 0, width); d.AddTriangle(c + new Vector2(-r, -r * .1f), c + new Vector2(0, -r), c + new Vector2(r, -r * .1f), col, width); }
        else { d.AddRect(c - new Vector2(r, r * .8f), c + new Vector2(r, r * .8f), col, r * .1f, 0, width); d.AddLine(c - new Vector2(0, r * .8f), c + new Vector2(0, r * .8f), col, width); d.AddLine(c + new Vector2(-r * .7f, -r * .35f), c + new Vector2(-r * .3f, -r * .35f), col, width); }
    }
}

/// <summary>Scalable check-mark choice shared by settings and authored multiple-choice questions.</summary>
public static class UICheckChoice
{
    /// <summary>
    /// The card height is the larger of the checkbox plus two paddings and the wrapped title and
    /// description plus two paddings; with a 16 pixel font the box is max(22, 20) = 22 and padding
    /// 8.8, so the card is at least 39.6 pixels tall.
    /// </summary>
    public static bool Draw(string id, string label, string description, bool selected)
    {
        // Text width is the full width minus the box and three paddings: left edge, between box
        // and text, and right edge.
        float fontSize = ImGui.GetFontSize(), box = MathF.Max(22f, fontSize * 1.25f), padding = fontSize * .55f, full = MathF.Max(1f, ImGui.GetContentRegionAvail().X), available = MathF.Max(1f, full - box - padding * 3f);
        // Description height includes a 3 pixel gap under the title; a null or empty description
        // counts as zero and is not drawn.
        float titleH = ImGui.CalcTextSize(label, false, available).Y, descriptionH = string.IsNullOrEmpty(description) ? 0f : ImGui.CalcTextSize(description, false, available).Y + 3f;
        // The cursor position after the invisible button is saved so it can be restored once the
        // text has moved the cursor around.
        var start = ImGui.GetCursorScreenPos(); var result = ImGui.InvisibleButton(id, new Vector2(full, MathF.Max(box + padding * 2f, titleH + descriptionH + padding * 2f))); var after = ImGui.GetCursorScreenPos(); var draw = ImGui.GetWindowDrawList();
        draw.AddRectFilled(start, start + new Vector2(full, MathF.Max(box + padding * 2f, titleH + descriptionH + padding * 2f)), ImGui.GetColorU32(selected ? UITheme.Colors.ControlBackgroundHover : UITheme.Colors.CardSurface), 5f);
        var boxMin = start + new Vector2(padding, (MathF.Max(box + padding * 2f, titleH + descriptionH + padding * 2f) - box) * .5f);
        draw.AddRect(boxMin, boxMin + new Vector2(box), ImGui.GetColorU32(selected ? UITheme.Colors.Accent : UITheme.Colors.ButtonBorder), 3f, 0, 2f);
        // The check mark is two strokes at fixed fractions of the box, so it scales with the font.
        if (selected) { var mark = ImGui.GetColorU32(UITheme.Colors.Accent); draw.AddLine(boxMin + new Vector2(box * .19f, box * .5f), boxMin + new Vector2(box * .43f, box * .75f), mark, 3f); draw.AddLine(boxMin + new Vector2(box * .43f, box * .75f), boxMin + new Vector2(box * .83f, box * .23f), mark, 3f); }
        // The wrap position is in window-local coordinates, hence GetCursorPosX after the
        // screen-space cursor has been placed.
        var textPos = start + new Vector2(box + padding * 2f, padding); ImGui.SetCursorScreenPos(textPos); ImGui.PushTextWrapPos(ImGui.GetCursorPosX() + available); ImGui.TextUnformatted(label);
        if (descriptionH > 0f) { ImGui.SetCursorScreenPos(textPos + new Vector2(0, titleH + 3f)); ImGui.PushStyleColor(ImGuiCol.Text, UITheme.Colors.TextMuted); ImGui.TextUnformatted(description); ImGui.PopStyleColor(); }
        // Restores the cursor below the card and submits an empty item so ImGui counts the
        // restored position as part of the layout.
        ImGui.PopTextWrapPos(); ImGui.SetCursorScreenPos(after); ImGui.Dummy(Vector2.Zero);
        return result;
    }

    public static bool Checkbox(string label, ref bool value)
    {
        // The id comes from the label, so two checkboxes with the same label share an id; the
        // value flips only when the card reports a click.
        if (!Draw("check_" + label, label, "", value)) return false;
        value = !value;
        return true;
    }

    public static bool ClockButton(string id, string label)
    {
        // Five leading spaces reserve room for the clock icon drawn at the left, and a width of -1
        // fills the available width.
        var result = UITheme.Button("     " + label + "##" + id, UIButtonTone.Neutral, new(-1, MathF.Max(34f, ImGui.GetFontSize() * 2f)));
        var min = ImGui.GetItemRectMin(); var max = ImGui.GetItemRectMax();
        // The clock uses fixed pixel sizes 17 pixels from the left edge and does not scale with
        // the font.
        var center = new Vector2(min.X + 17f, (min.Y + max.Y) * .5f);
        var color = ImGui.GetColorU32(UITheme.Colors.Text);
        var draw = ImGui.GetWindowDrawList();
        draw.AddCircle(center, 7f, color, 16, 1.8f);
        draw.AddLine(center, center + new Vector2(0, -4f), color, 1.8f);
        draw.AddLine(center, center + new Vector2(3f, 2f), color, 1.8f);
        return result;
    }
}

/// <summary>Geometry knobs shared by drawn status glyphs; these deliberately avoid the UI font atlas.</summary>
public static class UiGlyphStroke
{
    /// <summary>
    /// Stroke width scales with radius but has a floor; at radius 10 Regular gives 2.2 and Bold
    /// 3.4, while at radius 4 Regular stays at 1.3.
    /// </summary>
    public static float Regular(float radius) => MathF.Max(1.3f, radius * .22f);
    public static float Bold(float radius) => MathF.Max(1.8f, radius * .34f);
}

/// <summary>Consistent question-mark button.</summary>
public static class UiHelpGlyph
{
    public static bool Button(string id, float size = 0f)
    {
        // Zero or a negative size falls back to the font size plus 6, with a 24 pixel floor.
        size = size > 0 ? size : MathF.Max(24f, ImGui.GetFontSize() + 6f);
        var start = ImGui.GetCursorScreenPos();
        var clicked = ImGui.InvisibleButton("##help_" + id, new Vector2(size));
        Draw(ImGui.GetWindowDrawList(), start, size);
        return clicked;
    }

    public static void Draw(ImDrawListPtr draw, Vector2 start, float size, float alpha = 1f, float expansion = 1f)
    {
        // Expansion scales only the circle, while alpha fades both the circle and the question
        // mark.
        draw.AddCircleFilled(start + new Vector2(size * .5f), size * .45f * expansion, ImGui.GetColorU32(UITheme.WithAlpha(UITheme.Colors.Ink, alpha)));
        UIText.PushControl();
        var textSize = ImGui.CalcTextSize("?");
        draw.AddText(start + (new Vector2(size) - textSize) * .5f, ImGui.GetColorU32(UITheme.WithAlpha(UITheme.Colors.TextHeader, alpha)), "?");
        UIText.PopControl();
    }
}

/// <summary>Cheap keycap measurements and translucent geometry that do not load a separate font atlas or file.</summary>
public static class UiKeycap
{
    public static Vector2 Measure(string label, Vector2 padding, float? fontSize = null)
    {
        var measured = ImGui.CalcTextSize(label);
        // With an explicit font size the measurement taken at the current font is scaled by the
        // ratio, skipped when the current size is zero.
        if (fontSize is float explicitSize && ImGui.GetFontSize() > 0f) measured *= explicitSize / ImGui.GetFontSize();
        return measured + padding * 2f;
    }

    public static unsafe void Draw(ImDrawListPtr drawList, Vector2 min, Vector2 max, string label,
        float rounding, Vector4 fill, Vector4? border, Vector4 text, float? fontSize = null, float borderThickness = 1f)
    {
        // A blank label draws nothing at all, not even the fill.
        if (string.IsNullOrWhiteSpace(label)) return;
        drawList.AddRectFilled(min, max, ImGui.GetColorU32(fill), rounding);
        if (border is Vector4 edge) drawList.AddRect(min, max, ImGui.GetColorU32(edge), rounding, 0, borderThickness);
        // Mouse button names match regardless of case and are drawn as a mouse shape with a radius
        // of 0.32 of the cap height instead of text.
        MouseGlyph? mouse = label.ToUpperInvariant() switch { "LMB" => MouseGlyph.Left, "RMB" => MouseGlyph.Right, "MMB" => MouseGlyph.Middle, "WHEEL" or "MWHEEL" => MouseGlyph.Wheel, _ => null };
        if (mouse is MouseGlyph glyph) { DrawMouse(drawList, (min + max) * .5f, (max.Y - min.Y) * .32f, glyph, text); return; }
        var size = fontSize ?? ImGui.GetFontSize();
        // MathF.Max keeps the divisor at least 1 so a zero font size cannot divide by zero.
        var measured = ImGui.CalcTextSize(label) * (size / MathF.Max(1f, ImGui.GetFontSize()));
        // The text origin is rounded to whole pixels so centered labels stay sharp.
        var origin = new Vector2(MathF.Round(min.X + (max.X - min.X - measured.X) * .5f), MathF.Round(min.Y + (max.Y - min.Y - measured.Y) * .5f));
        drawList.AddText(ImGui.GetFont(), size, origin, ImGui.GetColorU32(text), label);
    }

    /// <summary>Schematic mouse glyph for keymap rows; geometry is deliberately independent of the font atlas.</summary>
    public static void DrawMouse(ImDrawListPtr drawList, Vector2 center, float radius, MouseGlyph glyph, Vector4 color)
    {
        // A non-finite or non-positive radius draws nothing.
        if (!float.IsFinite(radius) || radius <= 0) return;
        var col = ImGui.GetColorU32(color);
        var line = UiGlyphStroke.Regular(radius);
        var size = new Vector2(radius * .62f, radius);
        var belly = radius * .6f;
        drawList.AddRect(center - size, center + size, col, belly, 0, line);
        // The divider sits slightly above center, and the upper vertical stroke splits the body
        // into two buttons above it.
        var divider = center.Y - radius * .15f;
        drawList.AddLine(new(center.X, center.Y - size.Y), new(center.X, divider), col, line);
        drawList.AddLine(new(center.X - size.X, divider), new(center.X + size.X, divider), col, line);
        switch (glyph)
        {
            // The filled button is inset by one stroke width so it stays inside the outline.
            case MouseGlyph.Left: drawList.AddRectFilled(center - size + new Vector2(line, line), new(center.X - line * .5f, divider - line), col, belly * .8f, ImDrawFlags.RoundCornersTopLeft); break;
            case MouseGlyph.Right: drawList.AddRectFilled(new(center.X + line * .5f, center.Y - size.Y + line), new(center.X + size.X - line, divider - line), col, belly * .8f, ImDrawFlags.RoundCornersTopRight); break;
            // Middle and wheel share the same filled bar between the buttons.
            case MouseGlyph.Middle: case MouseGlyph.Wheel: drawList.AddRectFilled(new(center.X - radius * .14f, center.Y - radius * .78f), new(center.X + radius * .14f, center.Y - radius * .32f), col, radius * .1f); break;
        }
    }
}

/// <summary>10-level intensity marker.</summary>
public static class UiReferenceScale
{
    /// <summary>
    /// Clamps to 0 through 10 before scaling; a rating of 7 gives 0.7, 12 gives 1 and -3 gives 0.
    /// </summary>
    public static float FillFraction(int rating) => Math.Clamp(rating, 0, 10) / 10f;

    public static void Draw(int rating, float width)
    {
        float height = MathF.Max(4f, ImGui.GetFontSize() * .3f);
        var start = ImGui.GetCursorScreenPos();
        width = MathF.Max(1f, width);
        // Dummy advances the layout by the bar size, while drawing uses the position captured
        // before it.
        ImGui.Dummy(new Vector2(width, height));
        var draw = ImGui.GetWindowDrawList();
        draw.AddRectFilled(start, start + new Vector2(width, height), ImGui.GetColorU32(UITheme.Colors.Ink), height * .5f);
        float fillWidth = width * FillFraction(rating);
        // A zero rating skips the fill; rounding is capped at half the fill width, so with width
        // 100 and rating 1 a 10 pixel fill at height 4 uses rounding min(2, 5) = 2.
        if (fillWidth > 0)
            draw.AddRectFilled(start, start + new Vector2(fillWidth, height), ImGui.GetColorU32(UITheme.Blend(
                    UITheme.Colors.Ink, UITheme.Colors.AccentCyan, .65f)), MathF.Min(height * .5f, fillWidth * .5f));
    }
}

/// <summary>
/// Immutable value of a phase, a reflection offset and its strength, compared by value across all
/// three fields.
/// </summary>
public readonly record struct EntrySurfaceLighting(float Phase, Vector2 Reflection, float ReflectionStrength);
