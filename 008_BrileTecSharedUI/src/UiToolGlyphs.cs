/*
 * Immediate-mode ImGui widgets that draw themed buttons and badges from vector glyphs instead of
 * textures. The three button shapes share one sequence: remember the cursor's screen position,
 * register an invisible hit item inside a disabled scope to read pressed, hovered and held, then
 * paint fill, border, glyph and any label onto the window draw list. ResolveActionFill replaces
 * the fill for glyphs with a danger or success meaning, and Draw turns each glyph into lines,
 * curves and fills in a unit space scaled by a radius. Tooltips go through the static
 * TooltipRenderer delegate, the only shared state, which the host app must assign; while it is
 * null, hovering shows nothing.
 */
using System;
using System.Numerics;
using Hexa.NET.ImGui;
using ImGui = Hexa.NET.ImGui.ImGui;

namespace BrileTec.Shared.UI;

public enum MouseGlyph { Left, Right, Middle, Wheel }

public enum UIActionGlyph { Skills, Inventory, Equipment, Build }

/// <summary>
/// Apart from TooltipRenderer these members keep no state, and the buttons must be called while an
/// ImGui window is current, since they use its cursor and draw list.
/// </summary>
public static class UiToolGlyphs
{
    // A square themed action button: pressed/hover fill plus a vector glyph.
    // Returns true only on click; selected = a sticky tool/mode is in effect.
    public static bool IconButton(
        string id, UiToolGlyph glyph, float edge, bool selected,
        Vector4 accent, string title,
        string? explanation = null, string? key = null, bool enabled = true)
    {
        var size = new Vector2(edge, edge);
        // The origin is captured before InvisibleButton, because submitting the item moves the
        // cursor on; all later painting is placed from this saved corner.
        var origin = ImGui.GetCursorScreenPos();
        // BeginDisabled and EndDisabled must stay paired even when enabled is true. Inside the
        // scope a disabled item never reports pressed or active, but hover is still read with
        // AllowWhenDisabled so a locked button can still explain itself.
        ImGui.BeginDisabled(!enabled);
        var pressed = ImGui.InvisibleButton(id, size);
        var hovered = ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled);
        // Active means the mouse went down on this item and is still held, which drives the darker
        // pressed fill.
        var held = ImGui.IsItemActive();
        ImGui.EndDisabled();
        var draw = ImGui.GetWindowDrawList();
        var end = origin + size;
        // Rounding is a quarter of the edge, capped at 8 px: a 24 px button gets 6, and a 40 px
        // button would get 10 but is held to 8.
        var rounding = MathF.Min(8f, edge * 0.25f);
        var fill = selected
            ? UITheme.WithAlpha(accent, held ? 0.62f : 0.48f)
            : UITheme.WithAlpha(UITheme.Colors.Ink, held ? 0.55f : hovered ? 0.42f : 0.30f);
        // For Close, Remove, Cancel and Approve the tone colours replace the fill computed above
        // even when selected, so on those buttons only the border and ink show selection.
        fill = ResolveActionFill(glyph, fill, hovered, held);
        draw.AddRectFilled(origin, end, ImGui.GetColorU32(fill), rounding);
        draw.AddRect(origin, end, ImGui.GetColorU32(selected
            ? UITheme.WithAlpha(accent, 0.95f)
            : UITheme.WithAlpha(UITheme.Colors.BorderGlow, hovered ? 0.55f : 0.22f)),
            rounding, 0, selected ? 1.6f : 1f);
        // Disabled wins over selected: a selected but disabled button still draws muted ink.
        var ink = !enabled ? UITheme.Colors.TextMuted
            : selected ? UITheme.Colors.TextHeader
            : UITheme.WithAlpha(UITheme.Colors.TextHeader, 0.88f);
        // The glyph radius is 0.30 of the edge, so a 32 px button draws a glyph about 19 px
        // across. That leaves room for glyph points that reach slightly past r, such as the Roam
        // arrow tips at 1.05r.
        Draw(draw, (origin + end) * 0.5f, edge * 0.30f, glyph, ink);
        if (hovered)
            Tooltip(title, explanation, key, enabled ? null : UiMarkKind.Locked);
        // Pressed is also tested against enabled, so a disabled button never reports a click to
        // the caller.
        return pressed && enabled;
    }

    // A wide themed rail button: full-height hit area with the glyph at the
    // left and the (width-ellipsized) label after it. The width is never
    // less than the height.
    public static bool RailButton(
        string id, UiToolGlyph glyph, string label, float width, float height,
        Vector4 accent, bool selected = false, string? explanation = null,
        bool enabled = true)
    {
        // Example: width 20 and height 30 give a 30 by 30 hit area, so the glyph always has its
        // square slot.
        var size = new Vector2(MathF.Max(height, width), height);
        var origin = ImGui.GetCursorScreenPos();
        ImGui.BeginDisabled(!enabled);
        var pressed = ImGui.InvisibleButton(id, size);
        var hovered = ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled);
        var held = ImGui.IsItemActive();
        ImGui.EndDisabled();
        var draw = ImGui.GetWindowDrawList();
        var end = origin + size;
        var rounding = MathF.Min(8f, height * 0.25f);
        // A selected rail keeps one flat accent fill; only the unselected state darkens on hover
        // and hold.
        var fill = selected
            ? UITheme.WithAlpha(accent, 0.45f)
            : UITheme.WithAlpha(UITheme.Colors.Ink, held ? 0.55f : hovered ? 0.4f : 0.28f);
        fill = ResolveActionFill(glyph, fill, hovered, held);
        draw.AddRectFilled(origin, end, ImGui.GetColorU32(fill), rounding);
        draw.AddRect(origin, end, ImGui.GetColorU32(UITheme.WithAlpha(
            selected ? accent : UITheme.Colors.BorderGlow, hovered || selected ? 0.6f : 0.2f)),
            rounding, 0, 1f);
        var ink = enabled ? UITheme.Colors.TextHeader : UITheme.Colors.TextMuted;
        // Layout is proportional to height. For height 32, glyphRadius is 8.32 and pad 7.68, so
        // the glyph centre sits 16 px in and its right edge at 24.32 px.
        var glyphRadius = height * 0.26f;
        var pad = height * 0.24f;
        Draw(draw, new Vector2(origin.X + pad + glyphRadius, (origin.Y + end.Y) * 0.5f),
            glyphRadius, glyph, ink);
        // The label starts one pad past the glyph's right edge; for height 32 that is 7.68 + 7.68
        // + 16.64 = 32 px from the left.
        var labelX = origin.X + pad * 2f + glyphRadius * 2f;
        // Room is measured to the right end minus a trailing pad. The floor of 1 keeps the width
        // positive when a narrow rail leaves no room at all.
        var clipped = UITheme.EllipsizeTextToWidth(label, MathF.Max(1f, end.X - labelX - pad));
        // Centres one text line vertically in the rail.
        draw.AddText(new Vector2(labelX, (origin.Y + end.Y - ImGui.GetTextLineHeight()) * 0.5f),
            ImGui.GetColorU32(ink), clipped);
        // The tooltip shows only when there is an explanation or the label was cut short. The
        // ordinal comparison spots an ellipsized label because it no longer equals the input. No
        // key hint is passed here.
        if (hovered && (explanation != null || !string.Equals(clipped, label, StringComparison.Ordinal)))
            Tooltip(label, explanation, null, enabled ? null : UiMarkKind.Locked);
        return pressed && enabled;
    }

    // A themed tile ("目標指定", map popout cell): frame, glyph drawn centred
    // above the bottom label. Hit area is the caller-sized rect.
    public static bool TileButton(
        string id, UiToolGlyph glyph, Vector2 size, bool selected,
        Vector4 accent, string label,
        string? explanation = null, string? key = null, bool enabled = true)
    {
        var origin = ImGui.GetCursorScreenPos();
        ImGui.BeginDisabled(!enabled);
        var pressed = ImGui.InvisibleButton(id, size);
        var hovered = ImGui.IsItemHovered(ImGuiHoveredFlags.AllowWhenDisabled);
        var held = ImGui.IsItemActive();
        ImGui.EndDisabled();
        var draw = ImGui.GetWindowDrawList();
        var end = origin + size;
        // Rounding uses the shorter side, so a wide, short tile does not get corners larger than
        // its height allows.
        var rounding = MathF.Min(8f, MathF.Min(size.X, size.Y) * 0.2f);
        var fill = selected
            ? UITheme.WithAlpha(accent, held ? 0.58f : 0.4f)
            : UITheme.WithAlpha(UITheme.Colors.Ink, held ? 0.55f : hovered ? 0.42f : 0.30f);
        fill = ResolveActionFill(glyph, fill, hovered, held);
        draw.AddRectFilled(origin, end, ImGui.GetColorU32(fill), rounding);
        draw.AddRect(origin, end, ImGui.GetColorU32(selected
            ? UITheme.WithAlpha(accent, 0.95f)
            : UITheme.WithAlpha(UITheme.Colors.BorderGlow, hovered ? 0.55f : 0.22f)),
            rounding, 0, selected ? 1.6f : 1f);
        var ink = !enabled ? UITheme.Colors.TextMuted
            : selected ? UITheme.Colors.TextHeader
            : UITheme.WithAlpha(UITheme.Colors.TextHeader, 0.88f);
        var textLine = ImGui.GetTextLineHeight();
        // The glyph zone is the height left after the text line and a 12 % margin. Example: a 64
        // by 64 tile with a 16 px line gives 64 − 16 − 7.68 = 40.32. The floor of 1 keeps very
        // short tiles from producing a zero or negative zone.
        var glyphZone = MathF.Max(1f, size.Y - textLine - size.Y * 0.12f);
        // Continuing the example, the glyph centre sits 22.2 px below the top and its radius is
        // min(64, 40.32) × 0.36 ≈ 14.5, so the glyph fits whichever of width or zone is tighter.
        Draw(draw, new Vector2((origin.X + end.X) * 0.5f, origin.Y + glyphZone * 0.55f),
            MathF.Min(size.X, glyphZone) * 0.36f, glyph, ink);
        // The label may use the width minus 4 px per side. It is measured after clipping, so
        // centring uses the width of the text actually drawn.
        var clipped = UITheme.EllipsizeTextToWidth(label, MathF.Max(1f, size.X - 8f));
        var labelWidth = ImGui.CalcTextSize(clipped).X;
        // The label is placed one line height plus 8 % of the tile height above the bottom edge,
        // inside the 12 % margin kept free of the glyph.
        draw.AddText(new Vector2(origin.X + (size.X - labelWidth) * 0.5f,
                end.Y - textLine - size.Y * 0.08f),
            ImGui.GetColorU32(ink), clipped);
        if (hovered)
            Tooltip(label, explanation, key, enabled ? null : UiMarkKind.Locked);
        return pressed && enabled;
    }

    // Removal needs immediate subtle recognition. The theme routes background,
    // border and text through one roled contract, so keep only the semantic
    // role and its interaction state here rather than editing colour literals.
    private static Vector4 ResolveActionFill(
        UiToolGlyph glyph, Vector4 fallback, bool hovered, bool held)
    {
        // The nullable tone makes every other glyph fall through with no tone; the cast on the
        // default arm gives the switch a nullable result type.
        var tone = glyph switch
        {
            UiToolGlyph.Close or UiToolGlyph.Remove or UiToolGlyph.Cancel => UIButtonTone.Danger,
            UiToolGlyph.Approve => UIButtonTone.Success,
            _ => (UIButtonTone?)null
        };
        // The property pattern both tests for null and unwraps the value into action; without a
        // tone the caller's fill comes back unchanged.
        if (tone is not { } action)
            return fallback;

        var colors = UITheme.ResolveButtonColors(action);
        // Held takes priority over hovered, matching the order the button fills use.
        return held ? colors.Held : hovered ? colors.Hovered : colors.Normal;
    }

    // A rounded themed badge frame; returns the cell centre.
    public static Vector2 DrawBadgeFrame(
        ImDrawListPtr d, Vector2 min, float size, Vector4 accent)
    {
        // The frame is square, with the corner radius at 0.28 of its side, so badges look alike at
        // any size.
        var max = min + new Vector2(size);
        var r = size * 0.28f;
        d.AddRectFilled(min, max, ImGui.GetColorU32(UITheme.WithAlpha(accent, 0.26f)), r);
        d.AddRect(min, max, ImGui.GetColorU32(UITheme.WithAlpha(accent, 0.75f)), r, 0, 1.2f);
        return (min + max) * 0.5f;
    }

    /// <summary>
    /// Badge glyphs are always drawn in header ink at 0.30 of the size, the same ratio IconButton
    /// uses. No item is registered, so a badge cannot be clicked or hovered.
    /// </summary>
    public static void DrawBadge(ImDrawListPtr d, Vector2 min, float size, UiToolGlyph glyph, Vector4 accent)
    {
        var center = DrawBadgeFrame(d, min, size, accent);
        Draw(d, center, size * 0.30f, glyph, UITheme.Colors.TextHeader);
    }

    // The app supplies the tooltip presenter so this shared glyph button
    // keeps its anatomy in one place.
    public static UiToolTooltipRenderer? TooltipRenderer { get; set; }

    /// <summary>
    /// With no renderer assigned, the null-conditional call makes this a silent no-op.
    /// </summary>
    public static void Tooltip(string title, string? explanation, string? key, UiMarkKind? mark = null)
        => TooltipRenderer?.Invoke(title, explanation, key, mark);

    // Vector glyph drawn into a radius-r circle centered at c.
    public static void Draw(ImDrawListPtr d, Vector2 c, float r, UiToolGlyph glyph, Vector4 color)
    {
        // Maps unit coordinates to pixels. ImGui screen y grows downward, so negative y is up:
        // with c = (100,100) and r = 10, P(0, −0.68) is (100, 93.2).
        Vector2 P(float x, float y) => c + new Vector2(x * r, y * r);
        var ink = ImGui.GetColorU32(color);
        // Base stroke width comes from the radius. Strokes meant to stand out multiply it by 1.2
        // to 1.5.
        var t = UiGlyphStroke.Regular(r);

        // Every UiToolGlyph member has a case, and there is no default, so a value cast from an
        // integer outside the enum draws nothing.
        switch (glyph)
        {
            case UiToolGlyph.Settings:
            {
                // Cog: eight radial teeth, outer rim and centre pivot.
                const int teeth = 8;
                for (var i = 0; i < teeth; i++)
                {
                    // Teeth step by 45°, running from 0.60r to the rim with 1.5 times the stroke.
                    // The ring at 0.53r sits just inside where they start, leaving a small gap.
                    var angle = i * MathF.PI * 2f / teeth;
                    var axis = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                    d.AddLine(c + axis * r * 0.60f, c + axis * r, ink, t * 1.5f);
                }
                d.AddCircle(c, r * 0.53f, ink, 24, t);
                d.AddCircle(c, r * 0.18f, ink, 16, t);
                break;
            }
            case UiToolGlyph.Compass:
            {
                // Compass rose: a ring with the north point filled and the
                // south point outlined, so orientation reads at a glance.
                d.AddCircle(c, r * 0.78f, ink, 24, t);
                // Both triangles share the base points (±0.23, 0.05), so the filled north half and
                // the outlined south half meet along one edge just below centre.
                d.AddTriangleFilled(P(0f, -0.68f), P(0.23f, 0.05f), P(-0.23f, 0.05f), ink);
                d.AddTriangle(P(0f, 0.68f), P(0.23f, 0.05f), P(-0.23f, 0.05f), ink, t);
                break;
            }
            case UiToolGlyph.Follow:
                // Figure with head, spine and legs, followed by two dots.
                d.AddCircle(P(-0.25f, -0.55f), r * 0.28f, ink, 12, t);
                d.AddLine(P(-0.25f, -0.25f), P(-0.25f, 0.45f), ink, t);
                d.AddLine(P(-0.25f, 0.45f), P(-0.60f, 0.95f), ink, t);
                d.AddLine(P(-0.25f, 0.45f), P(0.10f, 0.95f), ink, t);
                d.AddCircleFilled(P(0.62f, 0.55f), r * 0.20f, ink);
                d.AddCircleFilled(P(0.62f, -0.05f), r * 0.14f, ink);
                break;
            case UiToolGlyph.HoldHere:
                // Flag on a pole marking this position.
                d.AddLine(P(-0.5f, 1f), P(-0.5f, -1f), ink, t);
                // The pennant hangs from the top of the pole and tapers back to it at −0.2, and
                // the base line spans the pole's foot.
                d.AddTriangleFilled(P(-0.5f, -1f), P(0.8f, -0.6f), P(-0.5f, -0.2f), ink);
                d.AddLine(P(-0.9f, 1f), P(0.1f, 1f), ink, t);
                break;
            case UiToolGlyph.GuardPoint:
                // Map pin: a ring over a pointed tether.
                d.AddCircle(P(0f, -0.3f), r * 0.55f, ink, 16, t);
                d.AddLine(P(-0.42f, 0.05f), P(0f, 1f), ink, t);
                d.AddLine(P(0.42f, 0.05f), P(0f, 1f), ink, t);
                d.AddCircleFilled(P(0f, -0.3f), r * 0.18f, ink);
                break;
            case UiToolGlyph.GuardAlly:
                // Ally held as the shield: shield frame over a protected ally.
                Shield(d, c, r, ink, t);
                d.AddCircleFilled(P(0f, -0.05f), r * 0.20f, ink);
                break;
            case UiToolGlyph.Roam:
                // Free roam: a four-way compass star.
                for (var i = 0; i < 4; i++)
                {
                    // Steps of 90° give right, down, left and up in screen space. Each shaft
                    // starts at 0.20r, and each arrowhead tip reaches 1.05r, slightly past the
                    // radius.
                    var angle = i * MathF.PI / 2f;
                    var axis = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                    var perp = new Vector2(-axis.Y, axis.X);
                    d.AddLine(c + axis * r * 0.20f, c + axis * r, ink, t);
                    d.AddTriangleFilled(
                        c + axis * r * 1.05f,
                        c + axis * r * 0.65f + perp * r * 0.30f,
                        c + axis * r * 0.65f - perp * r * 0.30f,
                        ink);
                }
                break;
            case UiToolGlyph.AttackOnSight:
                // Crossed blades plus the guard, the classic combat icon.
                d.AddLine(P(-0.9f, 0.9f), P(0.8f, -0.8f), ink, t * 1.2f);
                d.AddLine(P(0.9f, 0.9f), P(-0.8f, -0.8f), ink, t * 1.2f);
                d.AddLine(P(-0.9f, 0.45f), P(-0.45f, 0.9f), ink, t);
                d.AddLine(P(0.9f, 0.45f), P(0.45f, 0.9f), ink, t);
                break;
            case UiToolGlyph.DefendIntercept:
                // Kite shield with an upward chevron.
                Shield(d, c, r, ink, t);
                d.AddLine(P(-0.35f, 0.15f), P(0f, -0.25f), ink, t);
                d.AddLine(P(0.35f, 0.15f), P(0f, -0.25f), ink, t);
                break;
            case UiToolGlyph.FightBack:
                // Plain shield: only fight when attacked.
                Shield(d, c, r, ink, t);
                break;
            case UiToolGlyph.AttackMove:
                // March forward while engaging, filled arrowhead.
                d.AddLine(P(-0.95f, 0.6f), P(0.5f, -0.5f), ink, t * 1.2f);
                d.AddTriangleFilled(P(0.95f, -0.9f), P(0.25f, -0.7f), P(0.7f, -0.2f), ink);
                d.AddLine(P(-0.55f, 0.1f), P(-0.2f, 0.55f), ink, t);
                break;
            case UiToolGlyph.HoldPosition:
                // Anchored in place: outlined square around a filled dot.
                d.AddRect(P(-0.8f, -0.8f), P(0.8f, 0.8f), ink, r * 0.15f, 0, t);
                d.AddCircleFilled(c, r * 0.25f, ink);
                break;
            case UiToolGlyph.Regroup:
                // Rally mark: everyone converges on one point.
                d.AddCircleFilled(c, r * 0.22f, ink);
                for (var i = 0; i < 3; i++)
                {
                    // Starting at −π/2 puts the first arm at the top, then lower right and lower
                    // left. The arrowhead tips stop at 0.35r, just outside the 0.22r centre dot.
                    var angle = -MathF.PI / 2f + i * MathF.PI * 2f / 3f;
                    var axis = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                    var perp = new Vector2(-axis.Y, axis.X);
                    d.AddLine(c + axis * r, c + axis * r * 0.5f, ink, t);
                    d.AddTriangleFilled(
                        c + axis * r * 0.35f,
                        c + axis * r * 0.62f + perp * r * 0.20f,
                        c + axis * r * 0.62f - perp * r * 0.20f,
                        ink);
                }
                break;
            case UiToolGlyph.FallBack:
                // Leftward withdrawal arrow.
                d.AddLine(P(0.9f, 0f), P(-0.4f, 0f), ink, t * 1.2f);
                d.AddTriangleFilled(P(-0.95f, 0f), P(-0.35f, -0.55f), P(-0.35f, 0.55f), ink);
                break;
            case UiToolGlyph.Stop:
                d.AddRectFilled(P(-0.62f, -0.62f), P(0.62f, 0.62f), ink, r * 0.12f);
                break;
            case UiToolGlyph.Orders:
                // Command composer rows: bullets with trailing strokes.
                for (var i = 0; i < 3; i++)
                {
                    // The three rows sit at y = −0.6, 0 and 0.6, spaced evenly about the centre.
                    var dy = -0.6f + i * 0.6f;
                    d.AddCircleFilled(P(-0.75f, dy), r * 0.12f, ink);
                    d.AddLine(P(-0.45f, dy), P(0.85f, dy), ink, t);
                }
                break;
            case UiToolGlyph.Units:
                // Formation: one head over two others, on a baseline.
                d.AddCircle(P(0f, -0.45f), r * 0.30f, ink, 12, t);
                d.AddCircle(P(-0.62f, 0.25f), r * 0.26f, ink, 12, t);
                d.AddCircle(P(0.62f, 0.25f), r * 0.26f, ink, 12, t);
                d.AddLine(P(-0.9f, 0.9f), P(0.9f, 0.9f), ink, t);
                break;
            case UiToolGlyph.Map:
                // Folded map sheet.
                d.AddQuad(P(-0.95f, -0.7f), P(-0.3f, -0.9f), P(-0.3f, 0.7f), P(-0.95f, 0.9f), ink, t);
                d.AddQuad(P(-0.3f, -0.9f), P(0.3f, -0.7f), P(0.3f, 0.9f), P(-0.3f, 0.7f), ink, t);
                d.AddQuad(P(0.3f, -0.7f), P(0.95f, -0.9f), P(0.95f, 0.7f), P(0.3f, 0.9f), ink, t);
                break;
            case UiToolGlyph.TacticalView:
                // Eye: outer lens curves with an inner pupil.
                d.AddBezierQuadratic(P(-1f, 0f), P(0f, -1f), P(1f, 0f), ink, t);
                d.AddBezierQuadratic(P(-1f, 0f), P(0f, 1f), P(1f, 0f), ink, t);
                d.AddCircleFilled(c, r * 0.28f, ink);
                break;
            case UiToolGlyph.Close:
            case UiToolGlyph.Cancel:
                // Close and Cancel share this cross and also map to the danger tone in
                // ResolveActionFill, so the two render the same.
                d.AddLine(P(-0.7f, -0.7f), P(0.7f, 0.7f), ink, t * 1.2f);
                d.AddLine(P(0.7f, -0.7f), P(-0.7f, 0.7f), ink, t * 1.2f);
                break;
            case UiToolGlyph.Undo:
                // Counter-clockwise return arc with arrowhead.
                d.AddBezierCubic(P(0.8f, 0.7f), P(0.9f, -0.5f), P(-0.2f, -0.7f), P(-0.55f, -0.25f), ink, t);
                d.AddTriangleFilled(P(-0.95f, 0.05f), P(-0.2f, -0.05f), P(-0.7f, -0.6f), ink);
                break;
            case UiToolGlyph.Remove:
                // Remove reuses the HoldPosition square outline but replaces the dot with a bar,
                // and it also picks up the danger fill.
                d.AddRect(P(-0.8f, -0.8f), P(0.8f, 0.8f), ink, r * 0.15f, 0, t);
                d.AddLine(P(-0.45f, 0f), P(0.45f, 0f), ink, t * 1.2f);
                break;
            case UiToolGlyph.Approve:
                // Both strokes meet at (−0.2, 0.65) to form the tick.
                d.AddLine(P(-0.8f, 0.05f), P(-0.2f, 0.65f), ink, t * 1.3f);
                d.AddLine(P(-0.2f, 0.65f), P(0.85f, -0.6f), ink, t * 1.3f);
                break;
            case UiToolGlyph.Wall:
                // Brick courses with offset joints.
                d.AddRect(P(-0.95f, -0.7f), P(0.95f, 0.7f), ink, 0f, 0, t);
                // The horizontal joint splits two courses. The upper course has its joint at the
                // centre and the lower one at ±0.45, so the joints are staggered.
                d.AddLine(P(-0.95f, 0f), P(0.95f, 0f), ink, t);
                d.AddLine(P(0f, -0.7f), P(0f, 0f), ink, t);
                d.AddLine(P(-0.45f, 0f), P(-0.45f, 0.7f), ink, t);
                d.AddLine(P(0.45f, 0f), P(0.45f, 0.7f), ink, t);
                break;
            case UiToolGlyph.Floor:
                // Isometric plate with plank cross.
                d.AddQuad(P(0f, -0.8f), P(0.95f, 0f), P(0f, 0.8f), P(-0.95f, 0f), ink, t);
                d.AddLine(P(-0.48f, -0.4f), P(0.48f, 0.4f), ink, t);
                d.AddLine(P(0.48f, -0.4f), P(-0.48f, 0.4f), ink, t);
                break;
            case UiToolGlyph.Door:
                // Portal: leaves, peaked header and seam.
                d.AddLine(P(-0.7f, 1f), P(-0.7f, -0.2f), ink, t);
                d.AddLine(P(0.7f, 1f), P(0.7f, -0.2f), ink, t);
                d.AddBezierQuadratic(P(-0.7f, -0.2f), P(0f, -1.2f), P(0.7f, -0.2f), ink, t);
                d.AddLine(P(0f, -0.65f), P(0f, 1f), ink, t);
                break;
            case UiToolGlyph.Tower:
                // Wide belfry with filled merlons.
                d.AddRect(P(-0.5f, -0.35f), P(0.5f, 1f), ink, 0f, 0, t);
                d.AddLine(P(-0.75f, -0.35f), P(0.75f, -0.35f), ink, t);
                // Three merlons of width 0.35, 0.34 and 0.35 sit on the parapet line, leaving two
                // gaps between them.
                d.AddRectFilled(P(-0.75f, -0.85f), P(-0.4f, -0.35f), ink);
                d.AddRectFilled(P(-0.17f, -0.85f), P(0.17f, -0.35f), ink);
                d.AddRectFilled(P(0.4f, -0.85f), P(0.75f, -0.35f), ink);
                break;
            case UiToolGlyph.Trap:
                // Spike strip flush with the floor: three cones on a baseline.
                d.AddLine(P(-0.95f, 0.7f), P(0.95f, 0.7f), ink, t);
                for (var i = 0; i < 3; i++)
                {
                    // Spike centres fall at x = −0.6, 0 and 0.6. Each base is 0.5 wide, so
                    // neighbouring spikes leave a 0.1 gap.
                    var spikeX = -0.6f + i * 0.6f;
                    d.AddTriangleFilled(P(spikeX - 0.25f, 0.65f), P(spikeX, -0.75f), P(spikeX + 0.25f, 0.65f), ink);
                }
                break;
            case UiToolGlyph.Timer:
            case UiToolGlyph.Extend:
                // Timer and Extend share the clock face. The hands run from the centre up to −0.6
                // and toward the lower right.
                d.AddCircle(c, r * 0.9f, ink, 20, t);
                d.AddLine(c, P(0f, -0.6f), ink, t);
                d.AddLine(c, P(0.45f, 0.1f), ink, t);
                // Extend adds a small plus to the clock face.
                if (glyph == UiToolGlyph.Extend)
                {
                    // The plus is centred at (0.7, −0.7). It overlaps the face's top-right edge at
                    // 0.9r and reaches to r.
                    d.AddLine(P(0.7f, -1f), P(0.7f, -0.4f), ink, t);
                    d.AddLine(P(0.4f, -0.7f), P(1f, -0.7f), ink, t);
                }
                break;
            case UiToolGlyph.Register:
                // Banner with a notched tail and a cross on it.
                d.AddLine(P(-0.6f, -0.95f), P(0.6f, -0.95f), ink, t);
                d.AddLine(P(-0.6f, -0.95f), P(-0.6f, 0.95f), ink, t);
                d.AddLine(P(0.6f, -0.95f), P(0.6f, 0.95f), ink, t);
                d.AddLine(P(-0.6f, 0.95f), P(0f, 0.45f), ink, t);
                d.AddLine(P(0.6f, 0.95f), P(0f, 0.45f), ink, t);
                d.AddLine(P(-0.28f, -0.3f), P(0.28f, -0.3f), ink, t);
                d.AddLine(P(0f, -0.58f), P(0f, -0.02f), ink, t);
                break;
        }
    }

    // Kite-ish shield frame used by the guard/defend glyphs.
    private static void Shield(ImDrawListPtr d, Vector2 c, float r, uint ink, float s)
    {
        // Uses the same unit-to-pixel mapping as Draw, and the caller supplies the stroke width s.
        Vector2 P(float x, float y) => c + new Vector2(x * r, y * r);
        d.AddLine(P(-0.8f, -0.8f), P(0.8f, -0.8f), ink, s);
        d.AddLine(P(-0.8f, -0.8f), P(-0.8f, 0.05f), ink, s);
        d.AddLine(P(0.8f, -0.8f), P(0.8f, 0.05f), ink, s);
        // The two side curves meet at the bottom point (0, 1), which is the shield's tip.
        d.AddBezierQuadratic(P(-0.8f, 0.05f), P(-0.55f, 0.75f), P(0f, 1f), ink, s);
        d.AddBezierQuadratic(P(0.8f, 0.05f), P(0.55f, 0.75f), P(0f, 1f), ink, s);
    }
}

// The chrome's vector glyph vocabulary.
public enum UiToolGlyph
{
    /// <summary>
    /// Close, Remove, Cancel and Approve also choose a fill tone in ResolveActionFill; the other
    /// members keep the button's own fill.
    /// </summary>
    Follow,
    HoldHere,
    GuardPoint,
    GuardAlly,
    Roam,
    AttackOnSight,
    DefendIntercept,
    FightBack,
    AttackMove,
    HoldPosition,
    Regroup,
    FallBack,
    Stop,
    Orders,
    Units,
    Map,
    TacticalView,
    Close,
    Undo,
    Remove,
    Cancel,
    Approve,
    Wall,
    Floor,
    Door,
    Tower,
    Trap,
    Timer,
    Extend,
    Register,
    Settings,
    Compass
}

/// <summary>
/// Tooltip invokes this with mark set to UiMarkKind.Locked when the button is disabled and null
/// otherwise. Only IconButton and TileButton pass a key.
/// </summary>
public delegate void UiToolTooltipRenderer(
    string title, string? explanation, string? key, UiMarkKind? mark);

public enum StartupTextRole
{
    Title,
    Meta,
    Tip,
    Eyebrow
}
