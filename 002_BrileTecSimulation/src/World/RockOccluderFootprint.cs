namespace BrileTec.Simulation.World;

/// <summary>
/// The rock occluder shape: a fixed irregular 24-gon whose footprint,
/// collision, and rendered mesh are the SAME shape (no circular
/// approximation).
///
/// The polygon is a regular 24-gon wearing one of eight weathering profiles,
/// each a per-vertex radius scale peaking at 1. The profile and its rotation
/// around the rim are decided from where the rock stands, so neighbouring
/// rocks are unlike each other while every rock stays stable.
/// </summary>
public static class RockOccluderFootprint
{
    public const int VertexCount = 24;

    /// <summary>
    /// Must stay a power of two, because ResolveProfile picks a profile by masking the hash with
    /// ProfileCount - 1.
    /// </summary>
    private const int ProfileCount = 8;

    // Exposes one weathering profile to tests.
    internal static System.ReadOnlySpan<float> ProfileForTesting(int index) =>
        Profiles[index % ProfileCount];

    internal static int ProfileCountForTesting => ProfileCount;

    public static bool IsRockRole(ArenaWallRole role) =>
        role is ArenaWallRole.Boulder or ArenaWallRole.Crag;

    // `Cos(15° * i)` / `Sin(15° * i)`.
    private static readonly float[] DirectionX =
        [1f, 0.9659258f, 0.8660254f, 0.7071068f, 0.5f, 0.258819f, 0f, -0.258819f,
         -0.5f, -0.7071068f, -0.8660254f, -0.9659258f,
         -1f, -0.9659258f, -0.8660254f, -0.7071068f, -0.5f, -0.258819f, 0f, 0.258819f, 0.5f, 0.7071068f, 0.8660254f, 0.9659258f];

    private static readonly float[] DirectionZ =
        [0f, 0.258819f, 0.5f, 0.7071068f, 0.8660254f, 0.9659258f,
         1f, 0.9659258f, 0.8660254f, 0.7071068f, 0.5f, 0.258819f,
         0f, -0.258819f, -0.5f, -0.7071068f, -0.8660254f, -0.9659258f,
         -1f, -0.9659258f, -0.8660254f, -0.7071068f, -0.5f, -0.258819f];

    // -- Weathering profiles: per-vertex radius scale ------------------------
    // Each of the eight peaks at exactly 1.0.
    private static readonly float[][] Profiles =
    [
        [1f, .9965f, .9864f, .9702f, .9491f, .9246f, .8982f, .8719f,
         .8473f, .8262f, .81f, .7999f, .7964f, .7999f, .81f, .8262f,
         .8473f, .8719f, .8982f, .9246f, .9491f, .9702f, .9864f, .9965f],
        [.8134f, .8f, .8134f, .85f, .9f, .95f, .9866f, 1f, .9866f, .95f,
         .9f, .85f, .8134f, .8f, .8134f, .85f, .9f, .95f, .9866f, 1f,
         .9866f, .95f, .9f, .85f],
        [.9499f, .9258f, .8999f, .874f, .8498f, .8291f, .8132f, .8032f,
         .7998f, .8032f, .8132f, .8291f, .8498f, .874f, .8999f, .9258f,
         .9499f, .9707f, .9866f, .9966f, 1f, .9966f, .9866f, .9707f],
        [1f, .9762f, .9187f, .8613f, .8375f, .8613f, .9187f, .9762f,
         1f, .9762f, .9187f, .8613f, .8375f, .8613f, .9187f, .9762f,
         1f, .9762f, .9187f, .8613f, .8375f, .8613f, .9187f, .9762f],
        [.8627f, .8389f, .8191f, .8047f, .7967f, .7955f, .8013f, .8137f,
         .8318f, .8544f, .8799f, .9067f, .9329f, .9566f, .9764f, .9908f,
         .9988f, 1f, .9942f, .9818f, .9637f, .9411f, .9156f, .8888f],
        [.8651f, .9035f, .9408f, .9716f, .9919f, 1f, .9967f, .985f,
         .969f, .9527f, .9393f, .9298f, .9236f, .9184f, .9111f, .8993f,
         .8819f, .8598f, .8359f, .8145f, .8005f, .7976f, .8082f, .8317f],
        [1f, .9865f, .9494f, .8989f, .8483f, .8113f, .7978f, .8113f,
         .8483f, .8989f, .9494f, .9865f, 1f, .9865f, .9494f, .8989f,
         .8483f, .8113f, .7978f, .8113f, .8483f, .8989f, .9494f, .9865f],
        [.9769f, .9425f, .9f, .8574f, .823f, .8029f, .8f, .8129f,
         .837f, .8654f, .8909f, .9079f, .9139f, .9099f, .9f, .89f,
         .886f, .892f, .9091f, .9346f, .963f, .9871f, 1f, .997f],
    ];

    /// Uses the fixed direction tables, not `MathF.Cos/Sin`, so the
    /// footprint is bit-identical wherever it is computed.
    public static void FillFootprint(
        float centerX,
        float centerZ,
        float halfX,
        float halfZ,
        float inflate,
        System.Span<float> destination)
    {
        // Vertices are written as interleaved X/Z pairs, so 24 vertices need 48 floats; a longer
        // span keeps its extra floats untouched.
        if (destination.Length < VertexCount * 2)
        {
            throw new System.ArgumentException(
                $"Footprint needs {VertexCount * 2} floats.", nameof(destination));
        }

        // Both radii stay positive, even with a negative inflate. A negative radius would mirror
        // the polygon and reverse the counter-clockwise winding that ContainsPoint and ClipRay
        // rely on, and zero would collapse every vertex onto the centre.
        var rX = System.MathF.Max(0.01f, halfX + inflate);
        var rZ = System.MathF.Max(0.01f, halfZ + inflate);

        var (profile, rotation) = ResolveProfile(centerX, centerZ);
        for (var index = 0; index < VertexCount; index++)
        {
            // The directions stay fixed and the rotation shifts which profile entry each one
            // reads. With rotation 5, vertex 0 uses profile[5] and vertex 19 uses profile[0].
            var scale = profile[(index + rotation) % VertexCount];
            // X and Z scale separately, and no profile entry exceeds 1, so along each axis no
            // vertex reaches past the half-extent plus inflate.
            destination[index * 2] = centerX + DirectionX[index] * rX * scale;
            destination[index * 2 + 1] = centerZ + DirectionZ[index] * rZ * scale;
        }
    }

    /// Radius of reference `vertexIndex` from the rock centre, as a fraction
    /// of the OBB half-extent.
    public static float VertexRadiusScale(
        float centerX, float centerZ, int vertexIndex)
    {
        var (profile, rotation) = ResolveProfile(centerX, centerZ);
        // C# keeps the sign of the dividend in %, so the extra wrap maps -1 to 23 instead of
        // indexing out of range.
        var index = ((vertexIndex % VertexCount) + VertexCount) % VertexCount;
        return profile[(index + rotation) % VertexCount];
    }

    /// Unit outward direction of reference <paramref name="vertexIndex"/>.
    public static (float X, float Z) VertexDirection(int vertexIndex)
    {
        var index = ((vertexIndex % VertexCount) + VertexCount) % VertexCount;
        return (DirectionX[index], DirectionZ[index]);
    }

    /// Outermost footprint vertex distance from the rock centre for an OBB
    /// half-extent.
    public static float SilhouetteRadius(
        float centerX, float centerZ, float halfX, float halfZ)
    {
        // Inflate is not included here. The loop compares squared lengths and takes a single
        // square root at the end.
        var (profile, rotation) = ResolveProfile(centerX, centerZ);
        var radius = 0f;
        for (var index = 0; index < VertexCount; index++)
        {
            var scale = profile[(index + rotation) % VertexCount];
            var dx = DirectionX[index] * halfX * scale;
            var dz = DirectionZ[index] * halfZ * scale;
            var squared = dx * dx + dz * dz;
            if (squared > radius)
            {
                radius = squared;
            }
        }

        return System.MathF.Sqrt(radius);
    }

    /// True when a projectile segment touches the footprint. A segment
    /// starting INSIDE the footprint does not count as a hit.
    public static bool SegmentIntersects(
        float centerX,
        float centerZ,
        float halfX,
        float halfZ,
        float inflate,
        float startX,
        float startZ,
        float endX,
        float endZ)
    {
        System.Span<float> fp = stackalloc float[VertexCount * 2];
        FillFootprint(centerX, centerZ, halfX, halfZ, inflate, fp);

        // The segment is rejected when it starts on or inside the outline, so a projectile leaving
        // a rock does not hit that same rock.
        if (ContainsPoint(fp, startX, startZ))
        {
            return false;
        }

        for (var index = 0; index < VertexCount; index++)
        {
            var next = (index + 1) % VertexCount;
            if (SegmentsCross(
                    startX,
                    startZ,
                    endX,
                    endZ,
                    fp[index * 2],
                    fp[index * 2 + 1],
                    fp[next * 2],
                    fp[next * 2 + 1]))
            {
                return true;
            }
        }

        // SegmentsCross is strict, so a segment that ends exactly on an edge may report no
        // crossing. This check still counts it as a hit.
        return ContainsPoint(fp, endX, endZ);
    }

    public static bool ContainsPoint(
        System.ReadOnlySpan<float> footprint, float x, float z)
    {
        // Counter-clockwise polygon: inside is left of every edge.
        for (var index = 0; index < VertexCount; index++)
        {
            var next = (index + 1) % VertexCount;
            var ax = footprint[index * 2];
            var az = footprint[index * 2 + 1];
            var bx = footprint[next * 2];
            var bz = footprint[next * 2 + 1];
            // A negative cross product means the point is right of this edge, so it is outside.
            // Points exactly on an edge count as inside.
            if ((bx - ax) * (z - az) - (bz - az) * (x - ax) < 0f)
            {
                return false;
            }
        }

        return true;
    }

    // -- Exact ray clipping --------------------------------------------------
    // The convex footprint is intersected with a ray PER EDGE, so the
    // resulting span is the exact contact interval.

    /// Distance along (<paramref name="dirX"/>, <paramref name="dirZ"/>) from
    /// the origin at which the ray ENTERS the footprint; <see cref="float.MaxValue"/>
    /// when it misses.
    public static float RayEntryDistance(
        System.ReadOnlySpan<float> footprint,
        float originX, float originZ, float dirX, float dirZ)
    {
        // Entry is never below 0, so an origin inside the footprint reports 0.
        return ClipRay(footprint, originX, originZ, dirX, dirZ,
            out var entry, out _) ? entry : float.MaxValue;
    }

    /// Distance along the ray at which it EXITS the footprint.
    public static float RayExitDistance(
        System.ReadOnlySpan<float> footprint,
        float originX, float originZ, float dirX, float dirZ)
    {
        // On a miss this also returns float.MaxValue, not an exit distance.
        return ClipRay(footprint, originX, originZ, dirX, dirZ,
            out _, out var exit) ? exit : float.MaxValue;
    }

    public static bool TryRaySpan(
        System.ReadOnlySpan<float> footprint,
        float originX,
        float originZ,
        float dirX,
        float dirZ,
        out float enter,
        out float exit)
    {
        return ClipRay(footprint, originX, originZ, dirX, dirZ, out enter, out exit);
    }

    private static bool ClipRay(
        System.ReadOnlySpan<float> footprint,
        float originX,
        float originZ,
        float dirX,
        float dirZ,
        out float enter,
        out float exit)
    {
        enter = 0f;
        // Starting enter at 0 clips the span to the forward half of the ray. A footprint lying
        // wholly behind the origin pushes exit below 0 and misses.
        exit = float.MaxValue;
        for (var index = 0; index < VertexCount; index++)
        {
            var next = (index + 1) % VertexCount;
            var ax = footprint[index * 2];
            var az = footprint[index * 2 + 1];
            var bx = footprint[next * 2];
            var bz = footprint[next * 2 + 1];

            // This is the edge's left normal, which points inward for a CCW polygon. Distances
            // come out in multiples of the direction's length, so they are true distances only for
            // a unit direction.
            var nx = -(bz - az);
            var nz = bx - ax;
            var facing = nx * dirX + nz * dirZ;
            var gap = nx * (ax - originX) + nz * (az - originZ);
            // When the ray runs parallel to this edge, the edge alone decides the result. If the
            // origin lies outside the edge (gap > 0), the ray can never enter.
            if (facing is > -1e-9f and < 1e-9f)
            {
                if (gap > 0f)
                {
                    return false;
                }

                continue;
            }

            var distance = gap / facing;
            // A ray moving toward the inside of an edge gives an entry bound, and one moving away
            // gives an exit bound. The tightest of each wins.
            if (facing > 0f)
            {
                if (distance > enter)
                {
                    enter = distance;
                }
            }
            else if (distance < exit)
            {
                exit = distance;
            }

            if (enter > exit)
            {
                return false;
            }
        }

        return enter <= exit;
    }

    /// The weathering this rock wears, decided from WHERE it stands: the
    /// centre is snapped to a 1/16 lattice and hashed into a profile and a
    /// rotation around the rim.
    private static (float[] Profile, int Rotation) ResolveProfile(
        float centerX, float centerZ)
    {
        // Centres are rounded to a 1/16 grid, so x = 2.03 and x = 2.0 both give 32 and the same
        // weathering.
        var lx = (int)System.MathF.Round(centerX * 16f);
        var lz = (int)System.MathF.Round(centerZ * 16f);
        // unchecked lets the multiplications wrap instead of throwing in a checked build.
        var h = unchecked((uint)(lx * 73856093 ^ lz * 19349663));
        h ^= h >> 13;
        h *= 2246822507;
        h ^= h >> 16;
        // The low three bits choose the profile and bits 5 and up choose a rotation in 0..23.
        return (Profiles[h & (ProfileCount - 1)], (int)((h >> 5) % VertexCount));
    }

    private static bool SegmentsCross(
        float p0x,
        float p0z,
        float p1x,
        float p1z,
        float q0x,
        float q0z,
        float q1x,
        float q1z)
    {
        float Cross(float ax, float az, float bx, float bz, float px, float pz)
            => (bx - ax) * (pz - az) - (bz - az) * (px - ax);

        var d1 = Cross(q0x, q0z, q1x, q1z, p0x, p0z);
        var d2 = Cross(q0x, q0z, q1x, q1z, p1x, p1z);
        var d3 = Cross(p0x, p0z, p1x, p1z, q0x, q0z);
        var d4 = Cross(p0x, p0z, p1x, p1z, q1x, q1z);

        // Zero counts as non-positive, so collinear edges never report a crossing and endpoint
        // contacts depend on orientation.
        return (d1 > 0f) != (d2 > 0f) && (d3 > 0f) != (d4 > 0f);
    }
}
