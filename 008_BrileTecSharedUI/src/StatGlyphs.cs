/*
 * Turns free-form stat keys into a fixed set of stat kinds, then maps each kind to a short text
 * prefix, a colour, or a small vector drawing. ResolveKind is the one classifier, and GetGlyph and
 * GetColor(string) both route through it, so a given key always gets the same prefix and colour.
 * DrawStatEmblem paints a tinted disc with a thin rim, then hands the inner artwork to
 * DrawVectorMark, which can also be called on its own. Nothing is stored between calls; each call
 * reads only its arguments and theme colours.
 */
using System;
using System.Numerics;
using Hexa.NET.ImGui;

namespace BrileTec.Shared.UI;

/// <summary>
/// The project-wide stat-prefix ramp (Health + · Mana * · Energy > · Attack X · Magic * ·
/// Defense # · Speed >> · Critical ! · Resistance O), plus the matching colours and vector marks.
/// </summary>
public static class StatGlyphs
{
    /// <summary>
    /// Text prefixes returned by GetGlyph. Mana, Magic and Default hold the same text.
    /// </summary>
    public const string Health = "+";
    public const string Mana = "*";
    public const string Energy = ">";
    public const string Attack = "X";
    public const string Magic = "*";
    /// <summary>Defense / armor.</summary>
    public const string Defense = "#";
    /// <summary>
    /// The only two-character prefix, so a layout that lines up prefixes cannot assume one
    /// character each.
    /// </summary>
    public const string Speed = ">>";
    public const string Critical = "!";
    /// <summary>Resistance.</summary>
    public const string Resistance = "O";
    public const string Default = "*";

    /// <summary>The symbol semantic a stat key represents.</summary>
    public static StatGlyphKind ResolveKind(string statKey)
    {
        // A null key becomes empty, which matches none of the checks below and so resolves to
        // Default.
        string k = statKey ?? string.Empty;
        // Checks run top to bottom and the first match wins, so their order settles overlaps.
        // Matching is a case-insensitive substring search, except that "heal" must be the whole
        // key: "HealthRegen" matches through "health", while "HealPower" matches nothing here.
        if (k.Contains("health", System.StringComparison.OrdinalIgnoreCase)
            || k.Equals("heal", System.StringComparison.OrdinalIgnoreCase))
        {
            return StatGlyphKind.Health;
        }

        if (k.Contains("mana", System.StringComparison.OrdinalIgnoreCase))
        {
            return StatGlyphKind.Mana;
        }

        if (k.Contains("energy", System.StringComparison.OrdinalIgnoreCase))
        {
            return StatGlyphKind.Energy;
        }

        // Resistance is tested before magic because "MagicResistance" also contains "magic"; with
        // this order it becomes Resistance, while "MagicPower" still falls through to Magic.
        if (k.Contains("magicresistance", System.StringComparison.OrdinalIgnoreCase)
            || k.Contains("resistance", System.StringComparison.OrdinalIgnoreCase)
            || k.Contains("resist", System.StringComparison.OrdinalIgnoreCase))
        {
            return StatGlyphKind.Resistance;
        }

        if (k.Contains("magic", System.StringComparison.OrdinalIgnoreCase))
        {
            return StatGlyphKind.Magic;
        }

        if (k.Contains("defense", System.StringComparison.OrdinalIgnoreCase)
            || k.Contains("armor", System.StringComparison.OrdinalIgnoreCase))
        {
            return StatGlyphKind.Defense;
        }

        // Tested before attack, so "AttackSpeed" resolves to Speed.
        if (k.Contains("speed", System.StringComparison.OrdinalIgnoreCase)
            || k.Contains("haste", System.StringComparison.OrdinalIgnoreCase))
        {
            return StatGlyphKind.Speed;
        }

        // Tested before the damage check, so "CritDamage" resolves to Critical, not Attack.
        if (k.Contains("crit", System.StringComparison.OrdinalIgnoreCase))
        {
            return StatGlyphKind.Critical;
        }

        if (k.Contains("attack", System.StringComparison.OrdinalIgnoreCase)
            || k.Contains("damage", System.StringComparison.OrdinalIgnoreCase))
        {
            return StatGlyphKind.Attack;
        }

        return StatGlyphKind.Default;
    }

    /// <summary>The stat-ramp glyph for a stat key; falls back to <see cref="Default"/>.</summary>
    public static string GetGlyph(string statKey) => ResolveKind(statKey) switch
    {
        StatGlyphKind.Health => Health,
        StatGlyphKind.Mana => Mana,
        StatGlyphKind.Energy => Energy,
        StatGlyphKind.Attack => Attack,
        StatGlyphKind.Magic => Magic,
        StatGlyphKind.Defense => Defense,
        StatGlyphKind.Speed => Speed,
        StatGlyphKind.Critical => Critical,
        StatGlyphKind.Resistance => Resistance,
        _ => Default,
    };

    /// <summary>Carry colour for a stat key's glyph (see <c>UITheme.Colors</c> semantic map).</summary>
    public static System.Numerics.Vector4 GetColor(string statKey) => GetColor(ResolveKind(statKey));

    /// <summary>Carry colour for a resolved symbol kind.</summary>
    public static System.Numerics.Vector4 GetColor(StatGlyphKind kind) => kind switch
    {
        StatGlyphKind.Health => UITheme.Colors.Health,
        StatGlyphKind.Mana => UITheme.Colors.Magic,
        StatGlyphKind.Energy => UITheme.Colors.Warning,
        StatGlyphKind.Attack => UITheme.Colors.Attack,
        StatGlyphKind.Defense => UITheme.Colors.Armor,
        StatGlyphKind.Magic => UITheme.Colors.Magic,
        StatGlyphKind.Speed => UITheme.Colors.Success,
        StatGlyphKind.Critical => UITheme.Colors.Crit,
        _ => UITheme.Colors.TextMuted,
    };

    /// <summary>
    /// Draws a round badge of diameter edge: a disc tinted toward the stat colour, a rim, and the
    /// stat's mark inside. A given color replaces the kind's colour for the tint, the rim and the
    /// mark. With edge 32 the disc radius is 16, the rim radius 15 and the mark radius 9.92.
    /// </summary>
    public static void DrawStatEmblem(
        ImDrawListPtr drawList,
        Vector2 center,
        float edge,
        StatGlyphKind kind,
        Vector4? color = null)
    {
        // NaN, infinite, zero and negative sizes return before anything is drawn.
        if (!float.IsFinite(edge) || edge <= 0f)
        {
            return;
        }

        Vector4 accent = color ?? GetColor(kind);
        float radius = edge * 0.5f;
        // The disc is the chip surface colour blended toward the accent by 0.14, and the rim is
        // the accent at 0.55 alpha.
        uint outer = ImGui.GetColorU32(UITheme.Blend(UITheme.Colors.InfoChipSurface, accent, 0.14f));
        uint stroke = ImGui.GetColorU32(UITheme.WithAlpha(accent, 0.55f));
        drawList.AddCircleFilled(center, radius, outer, 24);
        // Insetting the rim by one pixel keeps its one-pixel line inside the disc; MathF.Max stops
        // the radius going negative on tiny edges.
        drawList.AddCircle(center, MathF.Max(0f, radius - 1f), stroke, 24, 1f);
        // The vector mark sits inside the disc at 0.31 of the edge.
        DrawVectorMark(drawList, center, edge * 0.31f, kind, accent);
    }

    /// <summary>Hand-drawn mark for a stat semantic, filled in <paramref name="color"/> — the
    /// shared vector artwork behind <see cref="DrawStatEmblem"/>, usable standalone at any
    /// center/radius.</summary>
    public static void DrawVectorMark(
        ImDrawListPtr drawList,
        Vector2 center,
        float radius,
        StatGlyphKind kind,
        Vector4? color = null)
    {
        Vector4 accent = color ?? GetColor(kind);
        uint fill = ImGui.GetColorU32(accent);
        // The pen scales with the mark but never drops below 1.4 pixels: radius 10 gives 2.4,
        // while radius 4 gives 0.96, which is raised to 1.4. The cases below scale it up or down.
        float stroke = MathF.Max(1.4f, radius * 0.24f);
        switch (kind)
        {
            case StatGlyphKind.Health:
                // Heart: two lobes, a tapering base, and a highlight nick.
                drawList.AddCircleFilled(center + new Vector2(-radius * 0.39f, -radius * 0.3f), radius * 0.58f, fill, 12);
                drawList.AddCircleFilled(center + new Vector2(radius * 0.39f, -radius * 0.3f), radius * 0.58f, fill, 12);
                // The triangle's top edge at y = 0 spans 0.88r to each side and overlaps the lower
                // halves of both lobes, which reach down to 0.28r; its apex at y = r is the
                // heart's point.
                drawList.AddTriangleFilled(
                    center + new Vector2(-radius * 0.88f, 0f),
                    center + new Vector2(radius * 0.88f, 0f),
                    center + new Vector2(0f, radius),
                    fill);
                drawList.AddLine(
                    center + new Vector2(-radius * 0.59f, -radius * 0.45f),
                    center + new Vector2(-radius * 0.29f, -radius * 0.57f),
                    ImGui.GetColorU32(UITheme.Blend(accent, UITheme.Colors.TextHeader, 0.55f)),
                    stroke * 0.7f);
                break;

            case StatGlyphKind.Mana:
                // Diamond gem.
                drawList.AddQuadFilled(
                    center + new Vector2(0f, -radius),
                    center + new Vector2(radius * 0.68f, 0f),
                    center + new Vector2(0f, radius),
                    center + new Vector2(-radius * 0.68f, 0f),
                    fill);
                break;

            case StatGlyphKind.Energy:
                // Lightning bolt: three meeting segments (zigzag), thick pen.
                drawList.AddLine(center + new Vector2(radius * 0.28f, -radius), center + new Vector2(-radius * 0.24f, -radius * 0.06f), fill, stroke * 1.25f);
                // Each segment starts where the one before it ended, so the three strokes join
                // into one zigzag from (0.28r, -r) down to (-0.3r, r).
                drawList.AddLine(center + new Vector2(-radius * 0.24f, -radius * 0.06f), center + new Vector2(radius * 0.24f, radius * 0.06f), fill, stroke * 1.25f);
                drawList.AddLine(center + new Vector2(radius * 0.24f, radius * 0.06f), center + new Vector2(-radius * 0.3f, radius), fill, stroke * 1.25f);
                break;

            case StatGlyphKind.Attack:
                // A diagonal blade over a dark ink rail, with a gold crossguard and an edge highlight.
                drawList.AddLine(
                    center + new Vector2(-radius * 0.72f, radius * 0.72f),
                    center + new Vector2(radius * 0.54f, -radius * 0.54f),
                    ImGui.GetColorU32(UITheme.Colors.Ink),
                    stroke * 2.2f);
                // The ink rail is drawn first and is 2.2 pens wide, so the blade quad covers most
                // of it and leaves its lower-left end showing past the blade.
                drawList.AddQuadFilled(
                    center + new Vector2(-radius * 0.4f, radius * 0.08f),
                    center + new Vector2(radius * 0.4f, -radius * 0.74f),
                    center + new Vector2(radius * 0.72f, -radius * 0.42f),
                    center + new Vector2(-radius * 0.08f, radius * 0.4f),
                    fill);
                drawList.AddTriangleFilled(
                    center + new Vector2(radius * 0.4f, -radius * 0.74f),
                    center + new Vector2(radius * 0.83f, -radius * 0.85f),
                    center + new Vector2(radius * 0.72f, -radius * 0.42f),
                    fill);
                // The crossguard runs at right angles to the blade and uses the theme gold, not
                // the stat colour.
                drawList.AddLine(
                    center + new Vector2(-radius * 0.71f, -radius * 0.02f),
                    center + new Vector2(radius * 0.02f, radius * 0.71f),
                    ImGui.GetColorU32(UITheme.Colors.Gold),
                    stroke);
                drawList.AddLine(
                    center + new Vector2(-radius * 0.12f, radius * 0.1f),
                    center + new Vector2(radius * 0.56f, -radius * 0.58f),
                    ImGui.GetColorU32(UITheme.Blend(accent, UITheme.Colors.TextHeader, 0.55f)),
                    stroke * 0.6f);
                break;

            case StatGlyphKind.Magic:
                // Four-point star (concave diamond) with a small highlight facet.
                drawList.AddQuadFilled(
                    center + new Vector2(0f, -radius),
                    center + new Vector2(radius * 0.42f, 0f),
                    center + new Vector2(0f, radius),
                    center + new Vector2(-radius * 0.42f, 0f),
                    fill);
                // The first quad is tall and narrow (half-width 0.42r), this one wide and flat
                // (half-height 0.38r); together they make the star's four points.
                drawList.AddQuadFilled(
                    center + new Vector2(-radius, 0f),
                    center + new Vector2(0f, -radius * 0.38f),
                    center + new Vector2(radius, 0f),
                    center + new Vector2(0f, radius * 0.38f),
                    fill);
                drawList.AddTriangleFilled(
                    center + new Vector2(0f, -radius * 0.78f),
                    center + new Vector2(radius * 0.26f, 0f),
                    center,
                    ImGui.GetColorU32(UITheme.Blend(accent, UITheme.Colors.TextHeader, 0.5f)));
                break;

            case StatGlyphKind.Defense:
                // Kite/heater shield with a slim interior rail.
                Vector2 top = center + new Vector2(0f, -radius);
                Vector2 left = center + new Vector2(-radius * 0.7f, -radius * 0.48f);
                Vector2 right = center + new Vector2(radius * 0.7f, -radius * 0.48f);
                Vector2 point = center + new Vector2(0f, radius);
                // The corners are passed in outline order (top, right, point, left), with the
                // shoulders 0.48r above centre and the point r below it.
                drawList.AddQuadFilled(top, right, point, left, fill);
                // Refilling the left half in the accent blended toward ink shades that side of the
                // shield.
                drawList.AddTriangleFilled(top, point, left, ImGui.GetColorU32(UITheme.Blend(accent, UITheme.Colors.Ink, 0.23f)));
                // Shield outline in dark ink, central rail in a lighter blend.
                drawList.AddQuad(top, right, point, left, ImGui.GetColorU32(UITheme.Colors.Ink), stroke * 0.75f);
                drawList.AddLine(top + new Vector2(0f, radius * 0.18f), point - new Vector2(0f, radius * 0.32f), ImGui.GetColorU32(UITheme.Blend(accent, UITheme.Colors.TextHeader, 0.42f)), stroke * 0.6f);
                break;

            case StatGlyphKind.Speed:
                // Two chevrons sweeping right.
                for (int chevron = 0; chevron < 2; chevron++)
                {
                    // Chevron 0 starts at x = -0.58r and chevron 1 at 0.14r. Each tip lies 0.56r
                    // to the right of its start, at -0.02r and 0.70r.
                    float offset = -radius * 0.58f + chevron * radius * 0.72f;
                    drawList.AddLine(center + new Vector2(offset, -radius * 0.72f), center + new Vector2(offset + radius * 0.56f, 0f), fill, stroke);
                    drawList.AddLine(center + new Vector2(offset + radius * 0.56f, 0f), center + new Vector2(offset, radius * 0.72f), fill, stroke);
                }

                break;

            case StatGlyphKind.Critical:
                // Warning triangle outline with a round point inside.
                drawList.AddTriangle(
                    center + new Vector2(0f, -radius),
                    center + new Vector2(radius * 0.86f, radius * 0.72f),
                    center + new Vector2(-radius * 0.86f, radius * 0.72f),
                    fill,
                    stroke);
                drawList.AddCircleFilled(center + new Vector2(0f, radius * 0.16f), radius * 0.18f, fill, 8);
                break;

            case StatGlyphKind.Resistance:
                // Nested target rings.
                drawList.AddCircle(center, radius * 0.9f, fill, 18, stroke);
                drawList.AddCircle(center, radius * 0.38f, fill, 14, stroke);
                break;

            default:
                // A four-segment circle has its corners on the axes, so unlisted kinds get a
                // diamond outline.
                drawList.AddCircle(center, radius * 0.86f, fill, 4, stroke);
                break;
        }
    }
}
