/*
 * Draws a small vector icon for an NPC's role into an ImGui draw list, centered on a point and
 * scaled by radius. Every offset is a fraction of radius, so the whole mark scales uniformly. Fill
 * colors the body and ink the contrasting details, except in the Enchant mark, which uses fill
 * alone. Kinds without their own case get the notice-board shape.
 */
using System.Numerics;
using Hexa.NET.ImGui;

namespace BrileTec.Shared.UI;

/// <summary>NPC の役割印を黄色文字列から外部画像へ依存しない幾何学図形へ移す。</summary>
public static class NpcRoleGlyphs
{
    public static void DrawVectorMark(ImDrawListPtr drawList, Vector2 center, float radius, NpcRoleKind kind,
        uint fill, uint ink)
    {
        // A zero, negative or non-finite radius draws nothing.
        if (!float.IsFinite(radius) || radius <= 0f) return;
        // The line width grows with size but never drops below 1.2 px; for example, radius 10
        // gives 2.2.
        var stroke = MathF.Max(1.2f, radius * 0.22f);
        switch (kind)
        {
            case NpcRoleKind.Trade:
                // Trade mark: a filled disc with an ink ring and a short vertical ink bar through
                // its center.
                drawList.AddCircleFilled(center, radius * 0.88f, fill, 20);
                drawList.AddCircle(center, radius * 0.52f, ink, 16, stroke);
                drawList.AddLine(center + new Vector2(0f, -radius * 0.26f), center + new Vector2(0f, radius * 0.26f), ink, stroke);
                break;
            case NpcRoleKind.Forge:
                // The anvil is built from a face bar, a horn triangle on its left, a narrower
                // waist and a wide base. An ink line runs along the underside of the face.
                drawList.AddRectFilled(center + new Vector2(-radius * 0.55f, -radius * 0.62f),
                    center + new Vector2(radius * 0.92f, -radius * 0.18f), fill, MathF.Max(1f, radius * 0.10f));
                drawList.AddTriangleFilled(center + new Vector2(-radius * 0.55f, -radius * 0.62f),
                    center + new Vector2(-radius * 0.55f, -radius * 0.18f),
                    center + new Vector2(-radius * 0.98f, -radius * 0.4f), fill);
                drawList.AddRectFilled(center + new Vector2(-radius * 0.30f, -radius * 0.18f),
                    center + new Vector2(radius * 0.34f, radius * 0.34f), fill);
                drawList.AddRectFilled(center + new Vector2(-radius * 0.72f, radius * 0.34f),
                    center + new Vector2(radius * 0.72f, radius * 0.72f), fill, MathF.Max(1f, radius * 0.10f));
                drawList.AddLine(center + new Vector2(-radius * 0.55f, -radius * 0.18f),
                    center + new Vector2(radius * 0.92f, -radius * 0.18f), ink, MathF.Max(1f, stroke * 0.7f));
                break;
            case NpcRoleKind.Enchant:
                // Four segments make this circle a diamond outline.
                drawList.AddCircle(center, radius * 0.92f, fill, 4, stroke);
                drawList.AddLine(center + new Vector2(0f, -radius * 0.58f), center + new Vector2(0f, radius * 0.58f), fill, stroke);
                drawList.AddLine(center + new Vector2(-radius * 0.30f, -radius * 0.1f),
                    center + new Vector2(radius * 0.30f, radius * 0.16f), fill, stroke);
                break;
            default: // Quests ほかの掲示板
                // The card body is rounded at 22% of radius, with ink dots centered on its top and
                // bottom edges.
                drawList.AddRectFilled(center + new Vector2(-radius * 0.62f, -radius * 0.78f),
                    center + new Vector2(radius * 0.62f, radius * 0.78f), fill, MathF.Max(1f, radius * 0.22f));
                drawList.AddCircleFilled(center + new Vector2(0f, -radius * 0.78f), radius * 0.26f, ink, 10);
                drawList.AddCircleFilled(center + new Vector2(0f, radius * 0.78f), radius * 0.26f, ink, 10);
                // Three ink rules run across the card at −0.3, 0 and +0.3 radius from the center.
                for (var i = -1; i <= 1; i++)
                    drawList.AddLine(new Vector2(center.X - radius * 0.34f, center.Y + i * radius * 0.30f),
                        new Vector2(center.X + radius * 0.34f, center.Y + i * radius * 0.30f), ink,
                        MathF.Max(1f, stroke * 0.7f));
                break;
        }
    }
}
