using System.Numerics;

namespace Galtarex.Match;

/// <summary>
/// Turns a <see cref="PlacementRef"/> into ground coordinates on an arena (X, and Z carried in the
/// vector's Y). Region anchors sit a fixed distance out from the centre; a group spreads on a ring
/// around its anchor. Every point is kept inside the arena.
/// </summary>
public static class SpawnPointResolver
{
    /// <summary>How far a compass region's anchor lies from the centre, at most.</summary>
    public const float RegionOffsetMeters = 12f;

    /// <summary>The share of the half extent a region anchor may use on a small arena.</summary>
    public const float RegionOffsetShare = 0.6f;

    /// <summary>The spacing between neighbours of a group on its ring.</summary>
    public const float MemberSpacingMeters = 1.5f;

    /// <summary>Points stay this far inside the arena's edge.</summary>
    public const float EdgeMargin = 1f;

    /// <summary>
    /// The anchor of a placement. North is +Z and east is +X. A cursor placement with no cursor
    /// falls back to the centre.
    /// </summary>
    public static Vector2 ResolveAnchor(PlacementRef at, ArenaGeometry arena, (float X, float Z)? cursor)
    {
        if (at.AtCursor)
        {
            return cursor is { } c ? Clamp(new Vector2(c.X, c.Z), arena) : new Vector2(arena.CenterX, arena.CenterZ);
        }

        var reachX = MathF.Min(RegionOffsetMeters, arena.HalfExtentX * RegionOffsetShare);
        var reachZ = MathF.Min(RegionOffsetMeters, arena.HalfExtentZ * RegionOffsetShare);
        var anchor = at.Region switch
        {
            "north" => new Vector2(arena.CenterX, arena.CenterZ + reachZ),
            "south" => new Vector2(arena.CenterX, arena.CenterZ - reachZ),
            "east" => new Vector2(arena.CenterX + reachX, arena.CenterZ),
            "west" => new Vector2(arena.CenterX - reachX, arena.CenterZ),
            _ => new Vector2(arena.CenterX, arena.CenterZ),
        };
        return Clamp(anchor, arena);
    }

    /// <summary>
    /// Where member <paramref name="member"/> of a group of <paramref name="count"/> stands: a lone
    /// member on the anchor, a group evenly on a ring around it whose size keeps neighbours
    /// <see cref="MemberSpacingMeters"/> apart. For example, 4 members stand 1.06 m out at 0°, 90°,
    /// 180° and 270°.
    /// </summary>
    public static Vector2 ResolveMember(PlacementRef at, ArenaGeometry arena, int member, int count, (float X, float Z)? cursor)
    {
        var anchor = ResolveAnchor(at, arena, cursor);
        if (count <= 1)
        {
            return anchor;
        }

        // A chord of the spacing between neighbours: r = s / (2 sin(pi / n)).
        var radius = MemberSpacingMeters / (2f * MathF.Sin(MathF.PI / count));
        var angle = 2f * MathF.PI * member / count;
        return Clamp(anchor + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius, arena);
    }

    private static Vector2 Clamp(Vector2 point, ArenaGeometry arena)
    {
        var reachX = MathF.Max(0f, arena.HalfExtentX - EdgeMargin);
        var reachZ = MathF.Max(0f, arena.HalfExtentZ - EdgeMargin);
        return new Vector2(
            Math.Clamp(point.X, arena.CenterX - reachX, arena.CenterX + reachX),
            Math.Clamp(point.Y, arena.CenterZ - reachZ, arena.CenterZ + reachZ));
    }
}
