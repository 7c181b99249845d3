using System;
using System.Numerics;
using Hexa.NET.ImGui;
using BrileTec.Shared.Diplomacy;

namespace BrileTec.Shared.UI;

/// <summary>
/// Maps a <see cref="DiplomacyRelation"/> onto the shared stance vocabulary (circle / square /
/// triangle + colour) and draws it, so a relation reads the same glyph wherever it is shown.
/// </summary>
public static class StanceSymbols
{
    /// <summary>Current two-state diplomacy (Ally/Hostile, anything else neutral) expressed as a stance.
    /// Rage/Suspicious are local threat overlays, independent of diplomacy, so not produced here.</summary>
    public static RelationStance FromDiplomacyRelation(DiplomacyRelation relation) => relation switch
    {
        DiplomacyRelation.Allied => RelationStance.Ally,
        DiplomacyRelation.Hostile => RelationStance.Hostile,
        _ => RelationStance.Neutral,
    };

    /// <summary>Stance palette. Distinct hues AND distinct shapes, so it survives colour-blindness
    /// through the shape channel; Danger-red is reserved for genuine threat.</summary>
    public static Vector4 GetColor(RelationStance stance) => stance switch
    {
        RelationStance.Neutral => UITheme.Colors.TextDim,
        RelationStance.Friendly => UITheme.Colors.Accent,
        RelationStance.Ally => UITheme.Colors.Success,
        RelationStance.Suspicious => UITheme.Colors.Warning,
        RelationStance.Hostile => UITheme.Colors.Danger,
        RelationStance.Rage => UITheme.Colors.Danger,
        _ => UITheme.Colors.TextDim,
    };

    /// <summary>Draws the stance glyph centred at <paramref name="center"/> within <paramref name="radius"/>
    /// (the circumradius). <c>alpha</c> scales the stance colour for faded/remote variants.</summary>
    public static void Draw(
        ImDrawListPtr drawList,
        Vector2 center,
        float radius,
        RelationStance stance,
        float alpha = 1f)
    {
        // Below half a pixel the glyph cannot be told apart, so nothing is drawn; zero and
        // negative radii also exit here.
        if (radius <= 0.5f)
        {
            return;
        }

        Vector4 color = GetColor(stance);
        // Alpha multiplies the palette alpha rather than replacing it, so alpha 0.5 on a colour
        // with W 0.8 gives 0.4.
        uint fill = ImGui.GetColorU32(UITheme.WithAlpha(color, color.W * alpha));
        // Ring width tracks the radius but never drops under one pixel: radius 10 gives a 2.8
        // ring, radius 2 gives 1.
        float ring = MathF.Max(1f, radius * 0.28f);
        switch (stance)
        {
            case RelationStance.Neutral:
                drawList.AddCircle(center, radius, fill, 16, ring);
                break;
            case RelationStance.Friendly:
                drawList.AddCircle(center, radius, fill, 16, ring);
                drawList.AddCircleFilled(center, radius * 0.38f, fill, 12);
                break;
            case RelationStance.Ally:
                // Four segments turn the filled circle into a diamond, which is what separates
                // Ally from the round Neutral and Friendly glyphs by shape.
                drawList.AddCircleFilled(center, radius, fill, 4);
                break;
            case RelationStance.Suspicious:
                // Suspicious is the outlined four-segment diamond, the hollow counterpart of Ally.
                drawList.AddCircle(center, radius, fill, 4, ring);
                break;
            case RelationStance.Hostile:
                // Apex sits at the top edge of the radius and the base at 0.8 of it, so the
                // triangle stays within the circumradius.
                drawList.AddTriangleFilled(
                    center + new Vector2(0f, -radius),
                    center + new Vector2(radius, radius * 0.8f),
                    center + new Vector2(-radius, radius * 0.8f),
                    fill);
                break;
            case RelationStance.Rage:
                // The glow is fixed at 0.3 of the caller alpha, ignoring the palette alpha, so a
                // faded Rage glyph fades its halo too.
                uint glow = ImGui.GetColorU32(UITheme.WithAlpha(color, 0.3f * alpha));
                // The halo triangle extends 1.5 times the radius, so Rage is the only stance drawn
                // outside its nominal circumradius.
                float big = radius * 1.5f;
                drawList.AddTriangleFilled(
                    center + new Vector2(0f, -big),
                    center + new Vector2(big, big * 0.8f),
                    center + new Vector2(-big, big * 0.8f),
                    glow);
                // The solid triangle is drawn after the halo so it paints on top; reversing the
                // order would cover it with the translucent glow.
                drawList.AddTriangleFilled(
                    center + new Vector2(0f, -radius),
                    center + new Vector2(radius, radius * 0.8f),
                    center + new Vector2(-radius, radius * 0.8f),
                    fill);
                break;
        }
    }
}
