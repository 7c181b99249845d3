/*
 * Builds a repeatable twelve-sided rock footprint in the X-Z plane and answers geometry queries
 * against it. ResolveProfile hashes a center position into one of eight radius profiles and a
 * rotation, so the same center always gives the same shape. FillFootprint writes the vertices as a
 * flat x,z float buffer, which SegmentIntersects, ContainsPoint and RayEntryDistance then read.
 * VertexRadiusScale, VertexDirection and SilhouetteRadius give the same per-vertex data without
 * building that buffer. Every table is static and read-only.
 */
using System;
using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.World;

/// <summary>
/// Deterministic low-sample occlusion shape for straight cave rock instances.
/// </summary>
public static class RockOccluderFootprint
{
    public const int VertexCount = 12;
    private const int ProfileCount = 8;

    /// <summary>
    /// Unit directions at 30-degree steps, starting on +X and turning toward +Z. Index i pairs
    /// DirectionX[i] with DirectionZ[i], and this order makes the footprint wind counter-clockwise,
    /// as ContainsPoint and RayEntryDistance expect.
    /// </summary>
    private static readonly float[] DirectionX =
    {
        1f,
        0.8660254f,
        0.5f,
        0f,
        -0.5f,
        -0.8660254f,
        -1f,
        -0.8660254f,
        -0.5f,
        0f,
        0.5f,
        0.8660254f
    };

    private static readonly float[] DirectionZ =
    {
        0f,
        0.5f,
        0.8660254f,
        1f,
        0.8660254f,
        0.5f,
        0f,
        -0.5f,
        -0.8660254f,
        -1f,
        -0.8660254f,
        -0.5f
    };

    /// <summary>
    /// Radius multipliers between 0.78 and 1, one per direction. A profile is read from a rotation
    /// offset, so vertex v takes Profiles[p][(v + offset) % 12].
    /// </summary>
    private static readonly float[][] Profiles =
    {
        new[] { 1f, 0.98f, 0.90f, 0.82f, 0.78f, 0.80f, 0.86f, 0.88f, 0.86f, 0.83f, 0.88f, 0.95f },
        new[] { 0.98f, 0.90f, 0.82f, 0.86f, 0.94f, 1f, 0.94f, 0.86f, 0.80f, 0.84f, 0.90f, 0.96f },
        new[] { 0.94f, 0.98f, 0.96f, 0.90f, 0.83f, 0.79f, 0.82f, 0.88f, 0.93f, 0.97f, 0.97f, 0.95f },
        new[] { 1f, 0.92f, 0.94f, 0.86f, 0.90f, 0.97f, 0.89f, 0.91f, 0.83f, 0.87f, 0.95f, 0.94f },
        new[] { 0.80f, 0.86f, 0.93f, 0.99f, 1f, 0.96f, 0.91f, 0.86f, 0.82f, 0.79f, 0.79f, 0.79f },
        new[] { 0.96f, 0.98f, 0.99f, 0.95f, 0.88f, 0.80f, 0.82f, 0.90f, 0.97f, 1f, 0.99f, 0.97f },
        new[] { 1f, 0.93f, 0.85f, 0.81f, 0.85f, 0.93f, 1f, 0.93f, 0.85f, 0.81f, 0.85f, 0.93f },
        new[] { 0.88f, 0.97f, 1f, 0.93f, 0.85f, 0.81f, 0.85f, 0.93f, 0.98f, 0.94f, 0.87f, 0.85f }
    };

    internal static ReadOnlySpan<float> ProfileForTesting(int index) => Profiles[index % ProfileCount];
    internal static int ProfileCountForTesting => ProfileCount;

    public static bool IsRockRole(ArenaWallRole role) => role is ArenaWallRole.Rock or ArenaWallRole.RockOccluder;

    /// <summary>
    /// Fills <paramref name="destination" /> with CloseConvexPolygon2D vertices for one straight
    /// rock volume. <paramref name="inflate" /> enlarges every vertex uniformly in local (X, Z).
    /// </summary>
    public static void FillFootprint(float centerX, float centerZ, float halfX, float halfZ, float inflate, Span<float> destination)
    {
        // The buffer needs at least 24 floats, x then z for each vertex; anything past the 24th
        // float is left untouched.
        if (destination.Length < VertexCount * 2)
        {
            throw new ArgumentException($"Footprint needs {VertexCount * 2} floats.", nameof(destination));
        }

        // The 0.01 floor keeps a negative inflate larger than the half-extent from collapsing the
        // polygon or mirroring it through the center. Example: halfX 2, inflate 0.5 and scale 0.9
        // put vertex 0 at centerX + 2.25.
        float inflatedX = MathF.Max(0.01f, halfX + inflate);
        float inflatedZ = MathF.Max(0.01f, halfZ + inflate);
        (float[] profile, int offset) = ResolveProfile(centerX, centerZ);
        for (int vertex = 0; vertex < VertexCount; vertex++)
        {
            float radiusScale = profile[(vertex + offset) % VertexCount];
            destination[vertex * 2] = centerX + (DirectionX[vertex] * inflatedX * radiusScale);
            destination[(vertex * 2) + 1] = centerZ + (DirectionZ[vertex] * inflatedZ * radiusScale);
        }
    }

    public static float VertexRadiusScale(float centerX, float centerZ, int vertexIndex)
    {
        (float[] profile, int offset) = ResolveProfile(centerX, centerZ);
        // Wraps any integer, negatives included, into 0..11: -1 gives ((-1 % 12) + 12) % 12 = 11.
        // That is the same vertex FillFootprint writes at that index.
        int wrapped = ((vertexIndex % VertexCount) + VertexCount) % VertexCount;
        return profile[(wrapped + offset) % VertexCount];
    }

    public static (float X, float Z) VertexDirection(int vertexIndex)
    {
        int wrapped = ((vertexIndex % VertexCount) + VertexCount) % VertexCount;
        return (DirectionX[wrapped], DirectionZ[wrapped]);
    }

    /// <summary>
    /// Largest vertex distance from the center, using the raw half-extents, with no inflate and no
    /// 0.01 floor. Example: halfX 2, halfZ 1 and scale 1 on vertex 0 give 2.
    /// </summary>
    public static float SilhouetteRadius(float centerX, float centerZ, float halfX, float halfZ)
    {
        (float[] profile, int offset) = ResolveProfile(centerX, centerZ);
        float maxSquared = 0f;
        for (int vertex = 0; vertex < VertexCount; vertex++)
        {
            float radiusScale = profile[(vertex + offset) % VertexCount];
            float x = DirectionX[vertex] * halfX * radiusScale;
            float z = DirectionZ[vertex] * halfZ * radiusScale;
            float squared = (x * x) + (z * z);
            if (squared > maxSquared)
            {
                maxSquared = squared;
            }
        }

        return MathF.Sqrt(maxSquared);
    }

    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization |
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static bool SegmentIntersects(float centerX, float centerZ, float halfX, float halfZ, float inflate,
        float startX, float startZ, float endX, float endZ)
    {
        Span<float> footprint = stackalloc float[VertexCount * 2];
        FillFootprint(centerX, centerZ, halfX, halfZ, inflate, footprint);
        // A segment that starts inside the footprint is reported as not intersecting, even if it
        // also ends inside.
        if (ContainsPoint(footprint, startX, startZ))
        {
            return false;
        }

        // Any crossed edge counts as a hit. SegmentsCross uses strict sign tests, so a segment
        // lying exactly along an edge does not count.
        for (int edge = 0; edge < VertexCount; edge++)
        {
            int next = (edge + 1) % VertexCount;
            if (SegmentsCross(
                    startX, startZ, endX, endZ,
                    footprint[edge * 2], footprint[(edge * 2) + 1],
                    footprint[next * 2], footprint[(next * 2) + 1]))
            {
                return true;
            }
        }

        return ContainsPoint(footprint, endX, endZ);
    }

    /// <summary>
    /// Counter-clockwise wound convex polygon containment (edge cross >= 0 inside).
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization |
        System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static bool ContainsPoint(ReadOnlySpan<float> footprint, float x, float z)
    {
        for (int edge = 0; edge < VertexCount; edge++)
        {
            int next = (edge + 1) % VertexCount;
            float ax = footprint[edge * 2];
            float az = footprint[(edge * 2) + 1];
            float bx = footprint[next * 2];
            float bz = footprint[(next * 2) + 1];
            // Sign of the 2D cross product of the edge and the point. A point exactly on an edge
            // gives 0 and counts as inside. The span must hold 24 floats in the layout
            // FillFootprint writes.
            float cross = ((bx - ax) * (z - az)) - ((bz - az) * (x - ax));
            if (cross < 0f)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Exact polygon clip: returns the nonnegative parametric distance along a unit
    /// direction at which the ray enters the footprint, or <see cref="float.MaxValue" />
    /// when the ray never overlaps. A start point already inside returns 0.
    /// </summary>
    public static float RayEntryDistance(ReadOnlySpan<float> footprint, float originX, float originZ, float dirX, float dirZ)
    {
        // Entry starts at 0, so an origin already inside returns 0 and crossings behind the origin
        // never count.
        float tEnter = 0f;
        float tExit = float.MaxValue;
        for (int edge = 0; edge < VertexCount; edge++)
        {
            int next = (edge + 1) % VertexCount;
            float ax = footprint[edge * 2];
            float az = footprint[(edge * 2) + 1];
            float bx = footprint[next * 2];
            float bz = footprint[(next * 2) + 1];
            // Left normal of the edge, which points inward for counter-clockwise winding. A point
            // p is inside this edge when normal·(p - a) >= 0. Putting p = origin + t·dir into that
            // gives t·denominator >= numerator. A positive denominator raises the entry bound; a
            // negative one lowers the exit bound.
            float edgeX = -(bz - az);
            float edgeZ = bx - ax;
            float denominator = (edgeX * dirX) + (edgeZ * dirZ);
            float numerator = (edgeX * (ax - originX)) + (edgeZ * (az - originZ));
            // The ray runs parallel to this edge. If the origin is outside the edge, the ray can
            // never enter; otherwise the edge sets no bound.
            if (denominator > -0.000000001f && denominator < 0.000000001f)
            {
                if (numerator > 0f)
                {
                    return float.MaxValue;
                }

                continue;
            }

            float t = numerator / denominator;
            if (denominator > 0f)
            {
                if (t > tEnter)
                {
                    tEnter = t;
                }
            }
            else if (t < tExit)
            {
                tExit = t;
            }

            if (tEnter > tExit)
            {
                return float.MaxValue;
            }
        }

        return tEnter <= tExit ? tEnter : float.MaxValue;
    }

    private static (float[] Profile, int Offset) ResolveProfile(float centerX, float centerZ)
    {
        // Centers are quantized to 1/16 units before hashing, so nearby centers share one shape.
        // Example: 1.03 * 16 = 16.48, which rounds to 16. MathF.Round sends halfway values to the
        // even neighbour.
        int qx = (int)MathF.Round(centerX * 16f);
        int qz = (int)MathF.Round(centerZ * 16f);
        uint hash = (uint)(qx * 73856093 ^ qz * 19349663);
        hash ^= hash >> 13;
        hash *= 0x85ebca6bU;
        hash ^= hash >> 16;
        // The mask spreads evenly over all eight profiles only because ProfileCount is a power of
        // two. A different bit range of the same hash picks the rotation offset 0..11.
        return (Profiles[hash & (ProfileCount - 1)], (int)((hash >> 5) % VertexCount));
    }

    private static bool SegmentsCross(
        float p0x, float p0z, float p1x, float p1z,
        float q0x, float q0z, float q1x, float q1z)
    {
        float Cross(float ax, float az, float bx, float bz, float px, float pz)
            => ((bx - ax) * (pz - az)) - ((bz - az) * (px - ax));

        float d1 = Cross(q0x, q0z, q1x, q1z, p0x, p0z);
        float d2 = Cross(q0x, q0z, q1x, q1z, p1x, p1z);
        float d3 = Cross(p0x, p0z, p1x, p1z, q0x, q0z);
        float d4 = Cross(p0x, p0z, p1x, p1z, q1x, q1z);
        // True only when each segment's endpoints fall on opposite sides of the other segment. A
        // cross of exactly 0 is grouped with the negative side.
        return (d1 > 0f) != (d2 > 0f) && (d3 > 0f) != (d4 > 0f);
    }
}
