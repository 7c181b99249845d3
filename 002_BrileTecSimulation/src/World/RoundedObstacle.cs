using System;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>
/// One footprint per obstacle, shared by navigation, cell overlap and
/// projectile sweeps. Every obstacle is a convex 24-vertex polygon in CCW
/// order: rock walls use the rock occluder polygon, other walls a regular
/// 24-gon on half their size.
/// </summary>
public static class RoundedObstacle
{
    public const int CoordinateCount = 48;

    /// <summary>
    /// True when the wall at <paramref name="wallIndex"/> in
    /// <paramref name="arena"/> has a rock role.
    /// </summary>
    public static bool IsRounded(ArenaLayout arena, int wallIndex)
    {
        return wallIndex < arena.WallRoles.Count
            && RockOccluderFootprint.IsRockRole(arena.WallRoles[wallIndex]);
    }

    /// <summary>
    /// Writes the obstacle's 24 footprint vertices as X/Z pairs.
    /// </summary>
    public static void Fill(
        Vector3 center,
        Vector3 size,
        bool rockWall,
        System.Span<float> points)
    {
        // Rocks use 0.48 of the size against 0.5 for other walls. For size 10, a rock reaches at
        // most 4.8 along an axis and a plain wall reaches 5.
        if (rockWall)
        {
            // Rock walls use the rock occluder polygon.
            RockOccluderFootprint.FillFootprint(center.X, center.Z,
                size.X * 0.48f, size.Z * 0.48f, 0f, points);
            return;
        }

        // Same 24 directions and CCW winding, with no weathering, so the 24-gon is inscribed in
        // the wall's ellipse.
        for (var index = 0; index < RockOccluderFootprint.VertexCount; index++)
        {
            var (dirX, dirZ) = RockOccluderFootprint.VertexDirection(index);
            points[index * 2] = center.X + dirX * size.X * 0.5f;
            points[index * 2 + 1] = center.Z + dirZ * size.Z * 0.5f;
        }
    }

    /// <summary>
    /// Signed region distance: negative inside the region's interior, zero on
    /// its boundary, positive outside.
    /// </summary>
    public static float Distance(
        Vector3 center,
        Vector3 size,
        bool rockWall,
        float x,
        float z,
        out float normalX,
        out float normalZ)
    {
        System.Span<float> footprint = stackalloc float[CoordinateCount];
        Fill(center, size, rockWall, footprint);

        var squareDistance = float.MaxValue;
        var signedX = 0f;
        var signedZ = 0f;
        var insideRegion = true;
        normalX = 1f;
        normalZ = 0f;
        for (var index = 0; index < footprint.Length; index += 2)
        {
            var offset = (index + 2) % footprint.Length;
            var edgeX = footprint[offset] - footprint[index];
            var edgeZ = footprint[offset + 1] - footprint[index + 1];
            var targetX = x - footprint[index];
            var targetZ = z - footprint[index + 1];
            // A point exactly on an edge counts as inside.
            insideRegion &= edgeX * targetZ - edgeZ * targetX >= 0f;

            var lengthSquared = edgeX * edgeX + edgeZ * edgeZ;
            // The guard keeps a zero-length edge from dividing by zero.
            var amount = System.Math.Clamp(
                (targetX * edgeX + targetZ * edgeZ)
                / System.MathF.Max(lengthSquared, 1e-12f),
                0f,
                1f);
            var deltaX = targetX - amount * edgeX;
            var deltaZ = targetZ - amount * edgeZ;
            var candidate = deltaX * deltaX + deltaZ * deltaZ;
            // Ties keep the earlier edge.
            if (!(candidate >= squareDistance))
            {
                squareDistance = candidate;
                signedX = deltaX;
                signedZ = deltaZ;
                var length = System.MathF.Sqrt(lengthSquared);
                // (edgeZ, -edgeX) is the outward normal of a CCW edge. It stays as the result when
                // the point lies on the boundary.
                normalX = edgeZ / length;
                normalZ = -edgeX / length;
            }
        }

        var distance = System.MathF.Sqrt(squareDistance);
        // Inside the region, the offset from the nearest boundary point points inward, so the sign
        // flips it. The normal therefore always points outward.
        if (distance > 1e-6f)
        {
            var sign = insideRegion ? -1f : 1f;
            normalX = sign * signedX / distance;
            normalZ = sign * signedZ / distance;
        }

        return insideRegion ? -distance : distance;
    }

    /// <summary>
    /// Conservative cell/obstacle contact: a separating-axis test against
    /// every edge plus the footprint's bounding box.
    /// </summary>
    public static bool OverlapsCell(
        Vector3 center,
        Vector3 size,
        bool rockWall,
        float x,
        float z,
        float half)
    {
        System.Span<float> footprint = stackalloc float[CoordinateCount];
        Fill(center, size, rockWall, footprint);

        var minX = float.MaxValue;
        var maxX = float.MinValue;
        var minZ = float.MaxValue;
        var maxZ = float.MinValue;
        for (var index = 0; index < footprint.Length; index += 2)
        {
            minX = System.MathF.Min(minX, footprint[index]);
            maxX = System.MathF.Max(maxX, footprint[index]);
            minZ = System.MathF.Min(minZ, footprint[index + 1]);
            maxZ = System.MathF.Max(maxZ, footprint[index + 1]);

            var offset = (index + 2) % footprint.Length;
            // (edgeX, edgeZ) here is the edge's outward normal, left unnormalised. The right-hand
            // side is the square's reach along it, so a cell centre that far out past the edge is
            // separate.
            var edgeX = footprint[offset + 1] - footprint[index + 1];
            var edgeZ = footprint[index] - footprint[offset];
            if (edgeX * (x - footprint[index]) + edgeZ * (z - footprint[index + 1])
                > half * (System.MathF.Abs(edgeX) + System.MathF.Abs(edgeZ)))
            {
                return false;
            }
        }

        // The bounding box covers the square's own X and Z axes.
        return x + half >= minX && x - half <= maxX
            && z + half >= minZ && z - half <= maxZ;
    }

    /// <summary>
    /// Exact sphere sweep against 24 edge normals plus two caps. A sweep that
    /// starts inside the expanded obstacle reports no contact.
    /// </summary>
    public static bool SweepProjectile(
        Vector3 center,
        Vector3 size,
        bool rockWall,
        System.Numerics.Vector3 start,
        System.Numerics.Vector3 end,
        float radius,
        out float entry,
        out System.Numerics.Vector3 normal)
    {
        entry = 0f;
        normal = default;
        var exit = 1f;
        var insideAtStart = true;
        System.Span<float> footprint = stackalloc float[48];
        Fill(center, size, rockWall, footprint);
        // Indices 0..23 are the side edges. 24 is the top cap (+Y) and 25 the bottom cap (-Y).
        for (var index = 0; index < 26; index++)
        {
            System.Numerics.Vector3 axis;
            System.Numerics.Vector3 point;
            if (index >= 24)
            {
                var sign = index == 24 ? 1f : -1f;
                axis = new System.Numerics.Vector3(0f, sign, 0f);
                point = new System.Numerics.Vector3(center.X, center.Y + sign * size.Y * 0.5f, center.Z);
            }
            else
            {
                var offset = index * 2;
                var next = (offset + 2) % footprint.Length;
                axis = System.Numerics.Vector3.Normalize(new System.Numerics.Vector3(
                    footprint[next + 1] - footprint[offset + 1], 0f,
                    footprint[offset] - footprint[next]));
                // Side axes have no Y part, so the point's Y value never matters.
                point = new System.Numerics.Vector3(footprint[offset], 0f, footprint[offset + 1]);
            }

            // Subtracting the radius tests the sphere centre against each plane pushed out by the
            // radius.
            var startDistance = System.Numerics.Vector3.Dot(axis, start - point) - radius;
            insideAtStart &= startDistance <= 0f;
            var motion = System.Numerics.Vector3.Dot(axis, end - start);
            // The projectile moves parallel to this plane, so starting outside it means it can
            // never enter.
            if (MathF.Abs(motion) < 1e-8f)
            {
                if (startDistance > 0f)
                {
                    return false;
                }

                continue;
            }

            // Times are fractions of start-to-end. entry starts at 0 and exit at 1 to clip the
            // test to this segment.
            var time = -startDistance / motion;
            if (motion < 0f)
            {
                if (time >= entry)
                {
                    // The normal is the plane entered last, which is the face struck.
                    entry = time;
                    normal = axis;
                }
            }
            else
            {
                exit = MathF.Min(exit, time);
            }

            if (entry > exit)
            {
                return false;
            }
        }

        return !insideAtStart && entry <= 1f && exit >= 0f;
    }

    /// <summary>
    /// Circle sweep in X/Z from (startX, startZ) to (endX, endZ) against the 24 edge planes
    /// pushed out by <paramref name="radius"/>. Entry is the fraction of the segment; the normal
    /// is the outward normal of the edge entered last. A sweep that starts inside the expanded
    /// obstacle reports no contact, so an overlapping body can still move out.
    /// </summary>
    public static bool Sweep(
        Vector3 center,
        Vector3 size,
        bool rockWall,
        float startX,
        float startZ,
        float endX,
        float endZ,
        float radius,
        out float entry,
        out float normalX,
        out float normalZ)
    {
        entry = 0f;
        normalX = 0f;
        normalZ = 0f;
        var exit = 1f;
        var insideAtStart = true;
        System.Span<float> footprint = stackalloc float[CoordinateCount];
        Fill(center, size, rockWall, footprint);
        for (var offset = 0; offset < footprint.Length; offset += 2)
        {
            var next = (offset + 2) % footprint.Length;
            var axisX = footprint[next + 1] - footprint[offset + 1];
            var axisZ = footprint[offset] - footprint[next];
            var length = MathF.Sqrt(axisX * axisX + axisZ * axisZ);
            // Coincident vertices give no plane.
            if (length < 1e-12f)
            {
                continue;
            }

            axisX /= length;
            axisZ /= length;
            var startDistance = axisX * (startX - footprint[offset])
                + axisZ * (startZ - footprint[offset + 1]) - radius;
            insideAtStart &= startDistance <= 0f;
            var motion = axisX * (endX - startX) + axisZ * (endZ - startZ);
            if (MathF.Abs(motion) < 1e-8f)
            {
                if (startDistance > 0f)
                {
                    return false;
                }

                continue;
            }

            var time = -startDistance / motion;
            if (motion < 0f)
            {
                if (time >= entry)
                {
                    entry = time;
                    normalX = axisX;
                    normalZ = axisZ;
                }
            }
            else
            {
                exit = MathF.Min(exit, time);
            }

            if (entry > exit)
            {
                return false;
            }
        }

        return !insideAtStart && entry <= 1f && exit >= 0f;
    }
}
