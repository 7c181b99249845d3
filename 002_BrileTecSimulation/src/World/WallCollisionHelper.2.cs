/*
 * Tests movement, sight lines and projectiles against the axis-aligned boxes of an arena's walls
 * and cover props. Unit movement works in the XZ plane: each box is grown by the unit radius plus
 * a 0.01 padding, and the motion segment is clipped against it with a slab test. A start already
 * inside a grown box is ignored so units can leave it. Projectiles work in 3D: a sphere swept
 * along the segment is tested against each box, first with a cheap grown-box clip and then with an
 * exact piecewise-quadratic distance solve. The earliest hit time, surface point and normal are
 * carried across all boxes through shared ref arguments, and scatter placement checks hand each
 * wall to the shared scatter planner.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace BrileTec.Simulation.World;

public static class WallCollisionHelper
{
    /// <summary>
    /// Small extra clearance so unit centers treat wall contact as they approach faces (no overlap).
    /// </summary>
    private const float WallContactPadding = 0.01f;

    /// <summary>
    /// True if any wall or cover prop box blocks movement from (startX,startZ) to (endX,endZ) for a unit cylinder of radius <paramref name="radius"/>.
    /// </summary>
    public static bool IntersectsAnyWall(ArenaLayout arena, float startX, float startZ, float endX, float endZ, float radius)
    {
        // Walls and props use the same padded radius, so a unit stops 0.01 short of a face; e.g.
        // radius 0.5 grows a wall 2 wide to 2 + 2 * 0.51 = 3.02.
        float expandedRadius = radius + WallContactPadding;
        if (IntersectsBoxList(arena.Walls, startX, startZ, endX, endZ, expandedRadius))
        {
            return true;
        }

        // Props are checked after walls with the same grown-box rule; unlike TryIntersectAnyWall,
        // no prop is skipped here for being low or jumpable.
        foreach (var p in arena.CoverProps)
        {
            float hx = p.Size.X * 0.5f;
            float hz = p.Size.Z * 0.5f;
            float minX = p.Center.X - hx - expandedRadius;
            float maxX = p.Center.X + hx + expandedRadius;
            float minZ = p.Center.Z - hz - expandedRadius;
            float maxZ = p.Center.Z + hz + expandedRadius;
            if (startX >= minX && startX <= maxX && startZ >= minZ && startZ <= maxZ)
            {
                // Already inside this prop's footprint: let the unit move out.
                continue;
            }

            if (SegmentIntersectsAabb(startX, startZ, endX, endZ, minX, maxX, minZ, maxZ))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Shared by IntersectsAnyWall and IntersectsWallsOnly, which pass the already padded radius;
    /// the first blocking wall ends the scan, so this answers yes or no without finding the nearest
    /// wall.
    /// </summary>
    private static bool IntersectsBoxList(List<WallSegment> walls, float startX, float startZ, float endX, float endZ, float expandedRadius)
    {
        foreach (var wall in walls)
        {
            float hx = wall.Size.X * 0.5f;
            float hz = wall.Size.Z * 0.5f;
            float minX = wall.Center.X - hx - expandedRadius;
            float maxX = wall.Center.X + hx + expandedRadius;
            float minZ = wall.Center.Z - hz - expandedRadius;
            float maxZ = wall.Center.Z + hz + expandedRadius;

            if (startX >= minX && startX <= maxX && startZ >= minZ && startZ <= maxZ)
            {
                // Unit already inside this wall's footprint: let the unit move out.
                continue;
            }

            if (SegmentIntersectsAabb(startX, startZ, endX, endZ, minX, maxX, minZ, maxZ))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Unlike the yes/no checks, scans every box and keeps the smallest entry fraction along the
    /// segment (0 at start, 1 at end) and the axis normal of the face hit. With no hit, tEntry
    /// stays float.MaxValue and the normal stays zero, so callers must test the return value before
    /// using them.
    /// </summary>
    public static bool TryIntersectAnyWall(
        ArenaLayout arena,
        float startX,
        float startZ,
        float endX,
        float endZ,
        float radius,
        out float tEntry,
        out float normalX,
        out float normalZ,
        float jumpHeight = 0f)
    {
        float expandedRadius = radius + WallContactPadding;
        // TryBoxEntry only replaces these on a strictly earlier entry, so starting at
        // float.MaxValue lets the first real hit win and every later box compete against it.
        tEntry = float.MaxValue;
        normalX = 0;
        normalZ = 0;
        bool hit = false;

        foreach (var wall in arena.Walls)
        {
            if (TryBoxEntry(startX, startZ, endX, endZ,
                wall.Center.X, wall.Center.Z,
                wall.Size.X * 0.5f + expandedRadius,
                wall.Size.Z * 0.5f + expandedRadius,
                ref tEntry, ref normalX, ref normalZ))
            {
                hit = true;
            }
        }

        foreach (var prop in arena.CoverProps)
        {
            // A low jumpable prop is ignored once the jump reaches three quarters of its height;
            // e.g. a prop 1.2 high is passed with jumpHeight 0.9 or more. With the default
            // jumpHeight of 0, such a prop still blocks unless its height is zero or negative.
            if (prop.IsLowJumpable && jumpHeight >= prop.Size.Y * 0.75f)
            {
                continue;
            }
            if (TryBoxEntry(startX, startZ, endX, endZ,
                prop.Center.X, prop.Center.Z,
                prop.Size.X * 0.5f + expandedRadius,
                prop.Size.Z * 0.5f + expandedRadius,
                ref tEntry, ref normalX, ref normalZ))
            {
                hit = true;
            }
        }

        return hit;
    }

    /// <summary>
    /// Finds the earliest solid wall or static prop swept by a projectile cylinder.
    /// Each obstacle is expanded by the projectile radius and tested as a swept sphere,
    /// so side faces, top faces, and relevant edge/corner contacts all produce stable
    /// surface and normal data without reducing an obstacle to a cross section.
    /// </summary>
    public static bool TryIntersectProjectileObstacle(
        ArenaLayout arena,
        Vector3 start,
        Vector3 end,
        float radius,
        out ProjectileObstacleHit impact)
    {
        // Negative radii count as 0, so the swept sphere always has a radius of at least the 0.01
        // padding.
        float expandedRadius = MathF.Max(0f, radius) + WallContactPadding;
        float bestT = float.MaxValue;
        Vector3 bestSurface = default;
        Vector3 bestNormal = default;
        bool hit = false;

        // Walls and props share bestT, and each later box is accepted only if it is hit strictly
        // earlier, so the result is the first obstacle along the path; on equal times the box
        // scanned first keeps the hit.
        foreach (var wall in arena.Walls)
        {
            if (TryProjectileBoxEntry(
                start, end,
                wall.Center.X, wall.Center.Y, wall.Center.Z,
                wall.Size.X * 0.5f, wall.Size.Y * 0.5f, wall.Size.Z * 0.5f,
                expandedRadius,
                ref bestT, ref bestSurface, ref bestNormal))
            {
                hit = true;
            }
        }

        foreach (var prop in arena.CoverProps)
        {
            if (TryProjectileBoxEntry(
                start, end,
                prop.Center.X, prop.Center.Y, prop.Center.Z,
                prop.Size.X * 0.5f, prop.Size.Y * 0.5f, prop.Size.Z * 0.5f,
                expandedRadius,
                ref bestT, ref bestSurface, ref bestNormal))
            {
                hit = true;
            }
        }

        // On a miss impact is the default value and carries no contact data.
        impact = hit
            ? new ProjectileObstacleHit(bestT, bestSurface, bestNormal)
            : default;
        return hit;
    }

    /// <summary>
    /// Tests one box obstacle against the projectile's swept sphere. The starting
    /// position is also evaluated as T=0 so spawning inside an obstacle cannot tunnel through it.
    /// </summary>
    public static bool TryIntersectProjectileBox(
        Vector3 start,
        Vector3 end,
        Vector3 boxCenter,
        Vector3 boxSize,
        float radius,
        ref float bestT,
        ref Vector3 bestSurface,
        ref Vector3 bestNormal)
    {
        // Callers scanning several boxes keep bestT, bestSurface and bestNormal between calls;
        // bestT must start above 0, e.g. float.MaxValue as TryIntersectProjectileObstacle does,
        // because a bestT of 0 or less makes every call return false.
        float expandedRadius = MathF.Max(0f, radius) + WallContactPadding;
        return TryProjectileBoxEntry(
            start, end,
            boxCenter.X, boxCenter.Y, boxCenter.Z,
            boxSize.X * 0.5f, boxSize.Y * 0.5f, boxSize.Z * 0.5f,
            expandedRadius,
            ref bestT,
            ref bestSurface,
            ref bestNormal);
    }

    /// <summary>
    /// Tests the unexpanded box and the sphere radius separately, so the shape hit is the box with
    /// rounded edges and corners rather than a larger box. Order matters: contact at the start is
    /// handled first, then a cheap clip against the box grown by the radius rejects misses before
    /// the exact solve, and the exact entry time is kept only if it beats bestT.
    /// </summary>
    private static bool TryProjectileBoxEntry(
        Vector3 start,
        Vector3 end,
        float centerX,
        float centerY,
        float centerZ,
        float halfX,
        float halfY,
        float halfZ,
        float expandedRadius,
        ref float bestT,
        ref Vector3 bestSurface,
        ref Vector3 bestNormal)
    {
        float minX = centerX - halfX;
        float maxX = centerX + halfX;
        float minY = centerY - halfY;
        float maxY = centerY + halfY;
        float minZ = centerZ - halfZ;
        float maxZ = centerZ + halfZ;
        Vector3 delta = end - start;

        // A hit at T=0 cannot be beaten, so later boxes are skipped outright.
        if (bestT <= 0f)
        {
            return false;
        }

        float expandedRadiusSquared = expandedRadius * expandedRadius;
        float startDistanceSquared = DistanceSquaredToBox(start, minX, maxX, minY, maxY, minZ, maxZ);
        // The start centre already touches the rounded box; the small tolerance counts exact
        // contact as touching.
        if (startDistanceSquared <= expandedRadiusSquared + 1e-8f)
        {
            // True only when the centre lies strictly inside the unexpanded solid box, 1e-5 in
            // from every face; such a centre has no nearest-point direction, so
            // ResolveProjectileContact is asked to pick the face the motion came through.
            bool insideExpandedBox = start.X > minX + 1e-5f && start.X < maxX - 1e-5f &&
                                     start.Y > minY + 1e-5f && start.Y < maxY - 1e-5f &&
                                     start.Z > minZ + 1e-5f && start.Z < maxZ - 1e-5f;
            ResolveProjectileContact(start, delta, insideExpandedBox, minX, maxX, minY, maxY, minZ, maxZ, out Vector3 startSurface, out Vector3 startNormal);
            // A projectile touching from outside and moving away from the surface (positive dot
            // with the outward normal) is let go, so one leaving a face is not caught again at
            // T=0. A centre buried in the box is reported as a hit at T=0.
            if (!insideExpandedBox && Vector3.Dot(delta, startNormal) > 1e-6f)
            {
                return false;
            }

            bestT = 0f;
            bestSurface = startSurface;
            bestNormal = startNormal;
            return true;
        }

        // Only the part of the segment before the current best hit is searched, capped at the
        // segment end.
        float searchEnd = MathF.Min(1f, bestT);
        // Broad phase: the box grown by the radius on every side contains the rounded box, so
        // missing it proves there is no contact.
        if (!SegmentIntersectsExpandedProjectileBox(
                start, delta,
                minX - expandedRadius, maxX + expandedRadius,
                minY - expandedRadius, maxY + expandedRadius,
                minZ - expandedRadius, maxZ + expandedRadius,
                searchEnd))
        {
            return false;
        }

        if (!TryFindSweptSphereBoxEntry(
                start, delta,
                minX, maxX, minY, maxY, minZ, maxZ,
                expandedRadius, searchEnd,
                out float entryT))
        {
            return false;
        }

        // The entry search can return exactly searchEnd, which equals bestT when bestT is below 1;
        // rejecting equal times keeps the hit on the box found first.
        if (entryT >= bestT)
        {
            return false;
        }

        // Lerp(start, end, t) equals start + delta * t, the centre at first contact; its nearest
        // box point becomes the surface and the direction from that point to the centre the
        // normal.
        Vector3 entryCenter = Vector3.Lerp(start, end, entryT);
        ResolveProjectileContact(entryCenter, delta, false, minX, maxX, minY, maxY, minZ, maxZ, out Vector3 surface, out Vector3 normal);
        bestT = entryT;
        bestSurface = surface;
        bestNormal = normal;
        return true;
    }

    private static bool SegmentIntersectsExpandedProjectileBox(
        Vector3 start,
        Vector3 delta,
        float minX,
        float maxX,
        float minY,
        float maxY,
        float minZ,
        float maxZ,
        float limitT)
    {
        // Slab clip over [0, limitT] in segment fractions: the three axes narrow one shared
        // entry/exit window, and the first empty window stops the test.
        float entryT = 0f;
        float exitT = limitT;
        return ClipProjectileBroadPhaseAxis(start.X, delta.X, minX, maxX, ref entryT, ref exitT)
            && ClipProjectileBroadPhaseAxis(start.Y, delta.Y, minY, maxY, ref entryT, ref exitT)
            && ClipProjectileBroadPhaseAxis(start.Z, delta.Z, minZ, maxZ, ref entryT, ref exitT);
    }

    private static bool ClipProjectileBroadPhaseAxis(
        float start,
        float delta,
        float min,
        float max,
        ref float entryT,
        ref float exitT)
    {
        // Motion parallel to this slab can neither enter nor leave it, so the axis passes only if
        // the start lies between its bounds; e.g. start.Y 3 with bounds [-1, 1] and no Y motion
        // rejects the box.
        if (MathF.Abs(delta) <= 1e-8f)
        {
            return start >= min && start <= max;
        }

        // Fractions at which the coordinate reaches each bound; the swap orders them for negative
        // delta so first is the entry.
        float first = (min - start) / delta;
        float second = (max - start) / delta;
        if (first > second)
        {
            (first, second) = (second, first);
        }

        entryT = MathF.Max(entryT, first);
        exitT = MathF.Min(exitT, second);
        return entryT <= exitT;
    }

    /// <summary>
    /// Finds the first time the moving sphere center comes within <paramref name="radius"/> of the box.
    /// The sweep is split at the points where the center crosses a box slab, so the squared distance
    /// is a single quadratic on each interval. A stack buffer keeps the search allocation-free.
    /// </summary>
    private static bool TryFindSweptSphereBoxEntry(
        Vector3 start,
        Vector3 delta,
        float minX,
        float maxX,
        float minY,
        float maxY,
        float minZ,
        float maxZ,
        float radius,
        float limitT,
        out float entryT)
    {
        // At most 8 breakpoints fit: 0, limitT and up to two slab crossings per axis.
        entryT = 0f;
        if (limitT < 0f)
        {
            return false;
        }

        // Between consecutive breakpoints no axis crosses a box face, so each axis stays wholly
        // below, inside or above its box range.
        Span<float> breakpoints = stackalloc float[8];
        int count = 0;
        breakpoints[count++] = 0f;
        // Example: start (-3, 0, 0), delta (4, 0, 0), box [-1, 1] on every axis, radius 0.5,
        // limitT 1. X adds 0.5 (reaching -1) but not 1.0 (equal to limitT), and Y and Z do not
        // move, so the sorted list is 0, 0.5, 1.
        AddProjectileBreakpoints(start.X, delta.X, minX, maxX, limitT, breakpoints, ref count);
        AddProjectileBreakpoints(start.Y, delta.Y, minY, maxY, limitT, breakpoints, ref count);
        AddProjectileBreakpoints(start.Z, delta.Z, minZ, maxZ, limitT, breakpoints, ref count);
        breakpoints[count++] = limitT;

        // Insertion sort over at most eight values avoids a heap allocation and is fast for this tiny fixed bound.
        for (int i = 1; i < count; i++)
        {
            float value = breakpoints[i];
            int j = i - 1;
            while (j >= 0 && breakpoints[j] > value)
            {
                breakpoints[j + 1] = breakpoints[j];
                --j;
            }
            breakpoints[j + 1] = value;
        }

        double radiusSquared = (double)radius * radius;
        for (int interval = 0; interval < count - 1; interval++)
        {
            double intervalStart = breakpoints[interval];
            double intervalEnd = breakpoints[interval + 1];
            // Zero-length intervals from repeated breakpoints, such as two axes crossing a face at
            // the same time, carry no motion and are skipped.
            if (intervalEnd - intervalStart <= 1e-8)
            {
                continue;
            }

            // The midpoint tells which side of each slab the centre is on for the whole interval;
            // an endpoint could sit exactly on a face and give an ambiguous side.
            double sampleT = 0.5 * (intervalStart + intervalEnd);
            double quadraticCoefficient = 0.0;
            double linearCoefficient = 0.0;
            // Coefficients of f(t) = squared distance to the box minus radius squared, so f <= 0
            // means the sphere touches. In the example, interval [0, 0.5] gives 16t² - 16t + 3.75;
            // Y and Z stay inside their ranges and add nothing.
            double constantCoefficient = -radiusSquared;
            AccumulateDistancePolynomial(start.X, delta.X, minX, maxX, sampleT, ref quadraticCoefficient, ref linearCoefficient, ref constantCoefficient);
            AccumulateDistancePolynomial(start.Y, delta.Y, minY, maxY, sampleT, ref quadraticCoefficient, ref linearCoefficient, ref constantCoefficient);
            AccumulateDistancePolynomial(start.Z, delta.Z, minZ, maxZ, sampleT, ref quadraticCoefficient, ref linearCoefficient, ref constantCoefficient);

            double startPolynomial = (quadraticCoefficient * intervalStart + linearCoefficient) * intervalStart + constantCoefficient;
            // Intervals are visited in time order and earlier ones showed no contact, so contact
            // already present at an interval's start is the first contact.
            if (startPolynomial <= 1e-8)
            {
                entryT = (float)intervalStart;
                return true;
            }

            // The earliest root in range is the first moment of contact; in the example 16t² - 16t
            // + 3.75 = 0 gives 0.375, where the centre is at x = -1.5, exactly 0.5 from the face
            // at -1.
            if (TryFindPolynomialRoot(
                    quadraticCoefficient,
                    linearCoefficient,
                    constantCoefficient,
                    intervalStart,
                    intervalEnd,
                    out double root))
            {
                // The root test allows 1e-8 slack past the interval, so the clamp keeps entryT
                // inside it.
                entryT = (float)System.Math.Clamp(root, intervalStart, intervalEnd);
                return true;
            }
        }

        // Catches contact that is reached only at limitT when no interval produced it, e.g. when
        // the last interval was skipped as too short.
        if (DistanceSquaredToBox(start + delta * limitT, minX, maxX, minY, maxY, minZ, maxZ) <= radiusSquared + 1e-8)
        {
            entryT = limitT;
            return true;
        }

        return false;
    }

    private static void AddProjectileBreakpoints(
        float start,
        float delta,
        float min,
        float max,
        float limitT,
        System.Span<float> breakpoints,
        ref int count)
    {
        // A motionless axis never crosses its faces, and dividing by a near-zero delta would blow
        // up.
        if (MathF.Abs(delta) <= 1e-8f)
        {
            return;
        }

        float first = (min - start) / delta;
        // Only crossings strictly inside (0, limitT) are added, since 0 and limitT are added by
        // the caller; this keeps the count at 8 or fewer.
        if (first > 0f && first < limitT)
        {
            breakpoints[count++] = first;
        }

        float second = (max - start) / delta;
        if (second > 0f && second < limitT)
        {
            breakpoints[count++] = second;
        }
    }

    private static void AccumulateDistancePolynomial(
        float start,
        float delta,
        float min,
        float max,
        double sampleT,
        ref double quadratic,
        ref double linear,
        ref double constant)
    {
        // Position on this axis at the interval midpoint, used only to choose the side.
        double value = start + delta * sampleT;
        double distanceFromInterval;
        double velocity;
        if (value < min)
        {
            // Below the range the gap is (min - start) - delta * t: it equals min - start at t = 0
            // and changes by -delta per unit t; above the range both signs flip.
            distanceFromInterval = min - start;
            velocity = -delta;
        }
        else if (value > max)
        {
            distanceFromInterval = start - max;
            velocity = delta;
        }
        else
        {
            // Inside the slab this axis adds nothing to the distance.
            return;
        }

        // On this interval the axis stays on one side of the slab, so its squared distance is exactly a quadratic.
        quadratic += velocity * velocity;
        // Expanding (d + v * t)² gives v²t² + 2dv * t + d², added term by term to the running
        // polynomial.
        linear += 2.0 * distanceFromInterval * velocity;
        constant += distanceFromInterval * distanceFromInterval;
    }

    /// <summary>
    /// Returns the earliest root of quadratic * t² + linear * t + constant inside [intervalStart,
    /// intervalEnd], with 1e-8 slack at both ends. Here the quadratic term is a sum of squares and
    /// so is never negative.
    /// </summary>
    private static bool TryFindPolynomialRoot(
        double quadratic,
        double linear,
        double constant,
        double intervalStart,
        double intervalEnd,
        out double root)
    {
        root = 0.0;
        const double epsilon = 1e-8;

        // A near-zero quadratic term is solved as a line; if the linear term is also near zero, f
        // is constant on the interval and has no crossing.
        if (quadratic <= 1e-12)
        {
            if (System.Math.Abs(linear) <= 1e-12)
            {
                return false;
            }

            double linearRoot = -constant / linear;
            if (linearRoot < intervalStart - epsilon || linearRoot > intervalEnd + epsilon)
            {
                return false;
            }

            root = linearRoot;
            return true;
        }

        double discriminant = linear * linear - 4.0 * quadratic * constant;
        // Slightly negative discriminants from rounding are treated as zero, a single tangent
        // root.
        if (discriminant < -1e-10)
        {
            return false;
        }

        double delta = System.Math.Sqrt(System.Math.Max(0.0, discriminant));
        double twiceQuadratic = 2.0 * quadratic;
        // With a positive leading term f falls through zero at the smaller root, the moment the
        // sphere first reaches the box.
        double smallerRoot = (-linear - delta) / twiceQuadratic;
        if (smallerRoot >= intervalStart - epsilon && smallerRoot <= intervalEnd + epsilon)
        {
            root = smallerRoot;
            return true;
        }

        // The larger root is used only when the smaller one lies outside this interval.
        double largerRoot = (-linear + delta) / twiceQuadratic;
        if (largerRoot < intervalStart - epsilon || largerRoot > intervalEnd + epsilon)
        {
            return false;
        }

        root = largerRoot;
        return true;
    }

    private static float DistanceSquaredToBox(
        Vector3 point,
        float minX,
        float maxX,
        float minY,
        float maxY,
        float minZ,
        float maxZ)
    {
        // Per axis the gap is zero inside the range and the distance to the nearer face outside
        // it; e.g. point (3, 0, 0.5) against [-1, 1] on every axis gives gaps 2, 0, 0 and returns
        // 4.
        float deltaX = point.X < minX ? minX - point.X : MathF.Max(0f, point.X - maxX);
        float deltaY = point.Y < minY ? minY - point.Y : MathF.Max(0f, point.Y - maxY);
        float deltaZ = point.Z < minZ ? minZ - point.Z : MathF.Max(0f, point.Z - maxZ);
        return deltaX * deltaX + deltaY * deltaY + deltaZ * deltaZ;
    }

    /// <summary>
    /// Gives the surface point and outward unit normal for a sphere centre near or inside the box.
    /// An outside centre uses its nearest box point; an inside centre is pushed to a face chosen by
    /// the motion or by least penetration.
    /// </summary>
    private static void ResolveProjectileContact(
        Vector3 center,
        Vector3 delta,
        bool resolveInteriorEntryFace,
        float minX,
        float maxX,
        float minY,
        float maxY,
        float minZ,
        float maxZ,
        out Vector3 surface,
        out Vector3 normal)
    {
        // Clamping the centre into the box gives the nearest box point, which is the centre itself
        // when it is inside.
        surface = new Vector3(
            MathF.Min(MathF.Max(center.X, minX), maxX),
            MathF.Min(MathF.Max(center.Y, minY), maxY),
            MathF.Min(MathF.Max(center.Z, minZ), maxZ));
        normal = center - surface;
        // Near an edge or corner this normal is a diagonal from the nearest point, not an axis
        // face normal.
        if (normal.LengthSquared() > 1e-20f)
        {
            normal = Vector3.Normalize(normal);
            return;
        }

        // The center lies inside the solid. When requested, prefer the face the motion entered through;
        // otherwise fall back to the minimum overlap rule below.
        float nearestDistance = float.MaxValue;
        // Each moving axis gives the distance back to the face it came through divided by its
        // speed, i.e. how long ago that face was crossed; the smallest marks the last face
        // entered. E.g. centre x 0.9 moving +2 in X inside [-1, 1] gives (0.9 + 1) / 2 = 0.95.
        if (resolveInteriorEntryFace && delta.X > 1e-8f)
        {
            nearestDistance = (center.X - minX) / delta.X;
            surface = new Vector3(minX, center.Y, center.Z);
            normal = -Vector3.UnitX;
        }
        else if (resolveInteriorEntryFace && delta.X < -1e-8f)
        {
            nearestDistance = (maxX - center.X) / -delta.X;
            surface = new Vector3(maxX, center.Y, center.Z);
            normal = Vector3.UnitX;
        }

        if (resolveInteriorEntryFace && delta.Y > 1e-8f)
        {
            TrySelectNearestFace((center.Y - minY) / delta.Y, new Vector3(center.X, minY, center.Z), -Vector3.UnitY, ref nearestDistance, ref surface, ref normal);
        }
        else if (resolveInteriorEntryFace && delta.Y < -1e-8f)
        {
            TrySelectNearestFace((maxY - center.Y) / -delta.Y, new Vector3(center.X, maxY, center.Z), Vector3.UnitY, ref nearestDistance, ref surface, ref normal);
        }

        if (resolveInteriorEntryFace && delta.Z > 1e-8f)
        {
            TrySelectNearestFace((center.Z - minZ) / delta.Z, new Vector3(center.X, center.Y, minZ), -Vector3.UnitZ, ref nearestDistance, ref surface, ref normal);
        }
        else if (resolveInteriorEntryFace && delta.Z < -1e-8f)
        {
            TrySelectNearestFace((maxZ - center.Z) / -delta.Z, new Vector3(center.X, center.Y, maxZ), Vector3.UnitZ, ref nearestDistance, ref surface, ref normal);
        }

        // A face chosen from the motion is final; otherwise nearestDistance is still
        // float.MaxValue and the fallback runs.
        if (nearestDistance < float.MaxValue)
        {
            return;
        }

        // A grazing center interior to the footprint still has a stable minimum-penetration normal.
        nearestDistance = center.X - minX;
        surface = new Vector3(minX, center.Y, center.Z);
        normal = -Vector3.UnitX;
        TrySelectNearestFace(maxX - center.X, new Vector3(maxX, center.Y, center.Z), Vector3.UnitX, ref nearestDistance, ref surface, ref normal);
        TrySelectNearestFace(center.Y - minY, new Vector3(center.X, minY, center.Z), -Vector3.UnitY, ref nearestDistance, ref surface, ref normal);
        TrySelectNearestFace(maxY - center.Y, new Vector3(center.X, maxY, center.Z), Vector3.UnitY, ref nearestDistance, ref surface, ref normal);
        TrySelectNearestFace(center.Z - minZ, new Vector3(center.X, center.Y, minZ), -Vector3.UnitZ, ref nearestDistance, ref surface, ref normal);
        TrySelectNearestFace(maxZ - center.Z, new Vector3(center.X, center.Y, maxZ), Vector3.UnitZ, ref nearestDistance, ref surface, ref normal);
    }

    private static void TrySelectNearestFace(
        float distance,
        Vector3 surface,
        Vector3 normal,
        ref float nearestDistance,
        ref Vector3 nearestSurface,
        ref Vector3 nearestNormal)
    {
        // Strict comparison keeps the earlier candidate when distances are equal.
        if (distance >= nearestDistance)
        {
            return;
        }

        nearestDistance = distance;
        nearestSurface = surface;
        nearestNormal = normal;
    }

    /// <summary>
    /// XZ-only entry test for TryIntersectAnyWall on a box already grown by the unit radius. A
    /// segment starting inside the box is not a hit, so a unit can move out of a box it overlaps.
    /// </summary>
    private static bool TryBoxEntry(
        float x0, float z0, float x1, float z1,
        float centerX, float centerZ,
        float halfX, float halfZ,
        ref float bestT,
        ref float bestNormalX,
        ref float bestNormalZ)
    {
        float minX = centerX - halfX;
        float maxX = centerX + halfX;
        float minZ = centerZ - halfZ;
        float maxZ = centerZ + halfZ;

        if (x0 >= minX && x0 <= maxX && z0 >= minZ && z0 <= maxZ)
        {
            return false;
        }

        float t0 = 0f;
        float t1 = 1f;
        float dx = x1 - x0;
        float dz = z1 - z0;

        // Clips against the four faces in the order -X, +X, -Z, +Z; t0 ends as the entry fraction
        // and t1 as the exit.
        if (!ClipSegment(-dx, x0 - minX, ref t0, ref t1))
        {
            return false;
        }

        if (!ClipSegment(dx, maxX - x0, ref t0, ref t1))
        {
            return false;
        }

        if (!ClipSegment(-dz, z0 - minZ, ref t0, ref t1))
        {
            return false;
        }

        if (!ClipSegment(dz, maxZ - z0, ref t0, ref t1))
        {
            return false;
        }

        // Only an entry strictly earlier than the best so far replaces it.
        if (t0 >= bestT)
        {
            return false;
        }

        bestT = t0;
        float hitX = x0 + dx * t0;
        float hitZ = z0 + dz * t0;
        // Hit point in box-relative units where the faces sit at ±1, so the larger magnitude names
        // the face hit; e.g. half sizes 2 and 1 with the hit 2 along X and 0.3 along Z from centre
        // give 1 and 0.3, normal (+1, 0). The 0.0001 floor avoids dividing by a zero half size.
        float localX = (hitX - centerX) / MathF.Max(0.0001f, halfX);
        float localZ = (hitZ - centerZ) / MathF.Max(0.0001f, halfZ);

        // On an exact corner both magnitudes are equal and the X face wins.
        if (MathF.Abs(localX) >= MathF.Abs(localZ))
        {
            bestNormalX = MathF.Sign(localX);
            bestNormalZ = 0f;
        }
        else
        {
            bestNormalX = 0f;
            bestNormalZ = MathF.Sign(localZ);
        }

        return true;
    }

    /// <summary>True if movement is blocked by architectural walls only (ignores cover props).</summary>
    public static bool IntersectsWallsOnly(ArenaLayout arena, float startX, float startZ, float endX, float endZ, float radius)
    {
        float expandedRadius = radius + WallContactPadding;
        return IntersectsBoxList(arena.Walls, startX, startZ, endX, endZ, expandedRadius);
    }

    /// <summary>True when no wall segment intersects the straight line between the two points.</summary>
    public static bool HasLineOfSight(ArenaLayout arena, float startX, float startZ, float endX, float endZ)
    {
        // When the arena has a wall index, it answers instead of the per-wall scan below.
        if (arena.WallIndex != null)
        {
            return arena.WallIndex.HasLineOfSight(startX, startZ, endX, endZ, null, null, 0f);
        }

        // Without roles every wall is a plain box; radius 0 still leaves the 0.01 padding.
        if (!arena.HasWallRoles)
        {
            return !IntersectsWallsOnly(arena, startX, startZ, endX, endZ, 0f);
        }

        for (int i = 0; i < arena.Walls.Count; i++)
        {
            var wall = arena.Walls[i];
            // WallRoles is read at the same index as Walls, so the two lists must stay aligned and
            // WallRoles at least as long.
            var role = arena.WallRoles[i];
            // Rock walls are tested with RockOccluderFootprint instead of a box, and the
            // start-inside skip below does not apply to them.
            if (BrileTec.Simulation.World.RockOccluderFootprint.IsRockRole(role))
            {
                if (BrileTec.Simulation.World.RockOccluderFootprint.SegmentIntersects(
                        wall.Center.X,
                        wall.Center.Z,
                        wall.Size.X * 0.5f,
                        wall.Size.Z * 0.5f,
                        0f,
                        startX, startZ, endX, endZ))
                {
                    return false;
                }
                continue;
            }

            float expanded = wall.Size.X * 0.5f + WallContactPadding;
            float expandedZ = wall.Size.Z * 0.5f + WallContactPadding;
            float minX = wall.Center.X - expanded;
            float maxX = wall.Center.X + expanded;
            float minZ = wall.Center.Z - expandedZ;
            float maxZ = wall.Center.Z + expandedZ;
            // A line that starts inside a wall box is not blocked by that wall, matching the
            // movement checks.
            if (startX >= minX && startX <= maxX && startZ >= minZ && startZ <= maxZ)
            {
                continue;
            }

            if (SegmentIntersectsAabb(startX, startZ, endX, endZ, minX, maxX, minZ, maxZ))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// True when a scatter piece at <paramref name="x"/>/<paramref name="z"/> is suppressed by being too close to any wall.
    /// </summary>
    public static bool IsScatterNearBigWall(
        System.Collections.Generic.IReadOnlyList<WallSegment>? walls,
        float x,
        float z,
        float footprint)
    {
        // A null list has nothing to avoid, so every position passes.
        if (walls is null)
        {
            return false;
        }

        for (int i = 0; i < walls.Count; i++)
        {
            var wall = walls[i];
            // Each wall goes to the shared planner with a fixed 1.5 argument; the first wall that
            // suppresses the piece ends the scan.
            if (BrileTec.Shared.Procedural.EnvironmentScatterPlanner.IsScatterSuppressedByWall(
                    x,
                    z,
                    footprint,
                    wall.Center.X,
                    wall.Center.Z,
                    wall.Size.X,
                    wall.Size.Z,
                    1.5f))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True only when a Scatter prop would sink into wall geometry by more than a small margin.</summary>
    public static bool IsScatterOnAnyWall(
        System.Collections.Generic.IReadOnlyList<WallSegment>? walls,
        float x,
        float z,
        float footprint)
    {
        if (walls is null)
        {
            return false;
        }

        for (int i = 0; i < walls.Count; i++)
        {
            var wall = walls[i];
            // Same per-wall scan as IsScatterNearBigWall, but with the planner's overlap test and
            // a fixed 0.4 argument.
            if (BrileTec.Shared.Procedural.EnvironmentScatterPlanner.IsScatterOverlapsWall(
                    x,
                    z,
                    footprint,
                    wall.Center.X,
                    wall.Center.Z,
                    wall.Size.X,
                    wall.Size.Z,
                    0.4f))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Axis-aligned segment vs box (slab method). Same math as wall blocking — use for dash / movement intent.
    /// </summary>
    public static bool SegmentIntersectsAabb(float x0, float z0, float x1, float z1, float minX, float maxX, float minZ, float maxZ)
    {
        // True if any part of the segment lies in the box, including a start already inside, so
        // callers that must let units leave a box test the start first. A zero-length segment is
        // true only when its point is inside.
        float t0 = 0f;
        float t1 = 1f;
        float dx = x1 - x0;
        float dz = z1 - z0;
        if (!ClipSegment(-dx, x0 - minX, ref t0, ref t1))
        {
            return false;
        }

        if (!ClipSegment(dx, maxX - x0, ref t0, ref t1))
        {
            return false;
        }

        if (!ClipSegment(-dz, z0 - minZ, ref t0, ref t1))
        {
            return false;
        }

        if (!ClipSegment(dz, maxZ - z0, ref t0, ref t1))
        {
            return false;
        }

        return true;
    }

    private static bool ClipSegment(float p, float q, ref float t0, ref float t1)
    {
        // p is the rate at which the segment moves toward this boundary's outside and q is the
        // start's distance inside it; with no motion across the boundary the segment is wholly
        // inside (q >= 0) or wholly outside.
        if (MathF.Abs(p) < 1e-6f)
        {
            return q >= 0f;
        }

        float r = q / p;

        // Negative p means crossing from outside to inside, so r can raise the entry; e.g. x0 -3,
        // dx 4, minX -1 gives p -4, q -2, r 0.5. Entering after the current exit (r > t1) leaves
        // no overlap.
        if (p < 0f)
        {
            if (r > t1)
            {
                return false;
            }

            if (r > t0)
            {
                t0 = r;
            }
        }
        else
        {
            // Positive p means leaving, so r can lower the exit; an exit before the current entry
            // leaves no overlap.
            if (r < t0)
            {
                return false;
            }

            if (r < t1)
            {
                t1 = r;
            }
        }

        return true;
    }
}
