/*
 * Sweeps moving bodies, projectiles and sight lines against arena walls, cover props and world
 * objects. Body sweeps run in the XZ plane: TryIntersectAnyWallCore gets candidate walls from
 * WallSpatialIndex using the segment's bounds grown by the padded radius. It sends rounded
 * obstacles to RoundedObstacle and treats the rest as radius-inflated rectangles clipped by
 * ClipSegment. Projectile sweeps run in 3D: each box is checked with a slab broad phase and then
 * an exact swept-sphere solve. All sweeps share a ref best-so-far fraction, normal and surface,
 * and a candidate overwrites them only when its entry is strictly earlier.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared.Procedural;
using BrileTec.Shared;
using BrileTec.Shared.WorldObjects;

namespace BrileTec.Simulation.World;

public static class WallCollisionHelper
{
    /// <summary>
    /// Added to every body and projectile radius before testing, so contact is reported slightly
    /// before the surfaces meet.
    /// </summary>
    private const float WallContactPadding = 0.010f;

    /// <summary>True when a body radius segment overlaps any physical wall or blocking cover.</summary>
    public static bool IntersectsAnyWall(ArenaLayout arena, float startX, float startZ,
        float endX, float endZ, float radius)
    {
        // With stopAtFirstHit the scan returns on the first candidate that hits, so the discarded
        // entry value need not be the earliest one.
        return TryIntersectAnyWallCore(arena, startX, startZ, endX, endZ, radius, out _, out _, out _, 0f, true);
    }

    /// <summary>
    /// Scans every candidate and reports the earliest entry fraction along the segment and that
    /// obstacle's normal; on a miss tEntry stays float.MaxValue and the normal stays zero.
    /// </summary>
    public static bool TryIntersectAnyWall(ArenaLayout arena, float startX, float startZ,
        float endX, float endZ, float radius,
        out float tEntry, out float normalX, out float normalZ, float jumpHeight = 0f)
    {
        return TryIntersectAnyWallCore(arena, startX, startZ, endX, endZ, radius,
            out tEntry, out normalX, out normalZ, jumpHeight, false);
    }

    private static bool TryIntersectAnyWallCore(ArenaLayout arena, float startX, float startZ,
        float endX, float endZ, float radius,
        out float tEntry, out float normalX, out float normalZ, float jumpHeight,
        bool stopAtFirstHit)
    {
        float expandedRadius = radius + WallContactPadding;
        tEntry = float.MaxValue;
        normalX = 0f;
        normalZ = 0f;
        bool hasHit = false;
        // Clamped so a negative radius cannot shrink the spatial query below the segment's own
        // bounds.
        float bodyRadiusSearchPadding = MathF.Max(0f, expandedRadius);

        // Query rectangle is the segment's bounding box grown by the padded radius; for start
        // (0,0), end (4,2) and radius 0.5 it spans (-0.51,-0.51) to (4.51,2.51).
        foreach (int wallIndex in WallSpatialIndex.QueryPhysicalCandidates(arena.Walls,
                     MathF.Min(startX, endX) - bodyRadiusSearchPadding,
                     MathF.Min(startZ, endZ) - bodyRadiusSearchPadding,
                     MathF.Max(startX, endX) + bodyRadiusSearchPadding,
                     MathF.Max(startZ, endZ) + bodyRadiusSearchPadding)) {
            WallSegment wall = arena.Walls[wallIndex];
            // Rounded walls go to the rounded sweep with rockWall true; they never fall through to
            // the box test.
            if (RoundedObstacle.IsRounded(arena, wallIndex)) {
                if (TryRoundedEntry(wall.Center, wall.Size, true, startX, startZ, endX, endZ,
                        expandedRadius, ref tEntry, ref normalX, ref normalZ)) {
                    hasHit = true;
                }
                // hasHit may come from an earlier candidate, so this returns as soon as any hit
                // exists when stopping early.
                if (hasHit && stopAtFirstHit) return true;
                continue;
            }

            // The body is swept as a point against the wall rectangle grown by the padded radius
            // on each side, so corners are treated as square.
            if (TryBoxEntry(startX, startZ, endX, endZ,
                        wall.Center.X, wall.Center.Z,
                        wall.Size.X * 0.5f + expandedRadius, wall.Size.Z * 0.5f + expandedRadius,
                        ref tEntry, ref normalX, ref normalZ)) hasHit = true;
            if (hasHit && stopAtFirstHit) return true;
        }

        // Cover props are low blocking walls. High jump still passes because the body
        // capsule and cover AABB no longer overlap while airborne.
        foreach (CoverProp prop in arena.CoverProps) {
            // Cover props are not filtered by the spatial index here; every prop is visited unless
            // it reports clearance for the given jump height.
            if (prop.HasJumpClearance(jumpHeight)) continue;
            if (prop.IsRoundedFootprint) {
                // Rounded props use the same rounded sweep with rockWall false.
                if (TryRoundedEntry(prop.Center, prop.Size, false, startX, startZ, endX, endZ,
                        expandedRadius, ref tEntry, ref normalX, ref normalZ)) {
                    hasHit = true;
                }
                if (hasHit && stopAtFirstHit) return true;
                continue;
            }

            if (TryBoxEntry(startX, startZ, endX, endZ,
                        prop.Center.X, prop.Center.Z,
                        prop.Size.X * 0.5f + expandedRadius, prop.Size.Z * 0.5f + expandedRadius,
                        ref tEntry, ref normalX, ref normalZ)) hasHit = true;
            if (hasHit && stopAtFirstHit) return true;
        }

        return hasHit;
    }

    /// <summary>
    /// Any-hit test that treats every wall as an inflated rectangle, ignoring rounded shapes and
    /// wall roles.
    /// </summary>
    private static bool IntersectsBoxList(
        System.Collections.Generic.List<WallSegment> walls,
        float startX, float startZ,
        float endX, float endZ,
        float expandedRadius)
    {
        foreach (WallSegment wall in walls) {
            float halfX = wall.Size.X * 0.5f;
            float halfZ = wall.Size.Z * 0.5f;
            float minX = wall.Center.X - halfX - expandedRadius;
            float maxX = wall.Center.X + halfX + expandedRadius;
            float minZ = wall.Center.Z - halfZ - expandedRadius;
            float maxZ = wall.Center.Z + halfZ + expandedRadius;

            // A start already inside the inflated rectangle is skipped, so a body overlapping a
            // wall is not blocked while leaving it.
            if (startX >= minX && startX <= maxX && startZ >= minZ && startZ <= maxZ) continue;
            if (SegmentIntersectsAabb(startX, startZ, endX, endZ,
                    minX, maxX, minZ, maxZ)) return true;
        }
        return false;
    }


    /// <summary>
    /// Runs the rounded sweep and writes into the shared best entry and normal only when the result
    /// is strictly earlier; otherwise the refs are left unchanged and false is returned.
    /// </summary>
    private static bool TryRoundedEntry(
        Stride.Core.Mathematics.Vector3 center, Stride.Core.Mathematics.Vector3 size, bool rockWall,
        float ax, float az, float bx, float bz, float radius,
        ref float best, ref float nx, ref float nz) {
        if (!RoundedObstacle.Sweep(center, size, rockWall, ax, az, bx, bz,
                radius, out float entry, out float normalX, out float normalZ) || entry >= best) return false;
        best = entry; nx = normalX; nz = normalZ; return true;
    }

    /// <summary>
    /// Finds the earliest projectile impact among walls, cover props and world objects, returning
    /// its fraction, contact surface, normal and the world-object type id, which stays 0 unless a
    /// world object wins.
    /// </summary>
    public static bool TryIntersectProjectileObstacle(
        ArenaLayout arena, Vector3 start, Vector3 end, float radius,
        out ProjectileObstacleHit impact)
    {
        float expanded = MathF.Max(0f, radius) + WallContactPadding;
        float best = float.MaxValue;
        Vector3 bestSurface = default, bestNormal = default;
        bool hit = false;
        foreach (int i in WallSpatialIndex.QueryPhysicalCandidates(arena.Walls,
                     MathF.Min(start.X, end.X) - expanded, MathF.Min(start.Z, end.Z) - expanded,
                     MathF.Max(start.X, end.X) + expanded, MathF.Max(start.Z, end.Z) + expanded)) {
            WallSegment wall = arena.Walls[i];
            if (RoundedObstacle.IsRounded(arena, i)) {
                if (RoundedObstacle.SweepProjectile(wall.Center, wall.Size, true, start, end,
                        expanded, out float entry, out Vector3 normal) && entry < best) {
                    best = entry;
                    bestNormal = normal;
                    // The surface is the sphere centre at entry pulled back along the normal by
                    // the padded radius; entry 0.5 from (0,0,0) to (10,0,0) with normal (-1,0,0)
                    // and radius 0.26 gives centre (5,0,0) and surface (5.26,0,0).
                    bestSurface = Vector3.Lerp(start, end, entry) - normal * expanded;
                    hit = true;
                }
                continue;
            }
            // Box walls use their full 3D extents, including Y, so a projectile can pass over or
            // under them.
            if (TryProjectileBoxEntry(start, end, wall.Center.X, wall.Center.Y, wall.Center.Z,
                    wall.Size.X * 0.5f, wall.Size.Y * 0.5f, wall.Size.Z * 0.5f,
                    expanded, ref best, ref bestSurface, ref bestNormal)) hit = true;
        }
        // Unlike the body sweep, cover props here are filtered through the spatial index and have
        // no jump-clearance skip.
        foreach (int i in WallSpatialIndex.QueryPhysicalCandidates(arena.CoverProps,
                     MathF.Min(start.X, end.X) - expanded, MathF.Min(start.Z, end.Z) - expanded,
                     MathF.Max(start.X, end.X) + expanded, MathF.Max(start.Z, end.Z) + expanded)) {
            CoverProp prop = arena.CoverProps[i];
            if (prop.IsRoundedFootprint) {
                if (RoundedObstacle.SweepProjectile(prop.Center, prop.Size, false, start, end,
                        expanded, out float entry, out Vector3 normal) && entry < best) {
                    best = entry;
                    bestNormal = normal;
                    bestSurface = Vector3.Lerp(start, end, entry) - normal * expanded;
                    hit = true;
                }
                continue;
            }
            if (TryProjectileBoxEntry(start, end, prop.Center.X, prop.Center.Y, prop.Center.Z,
                    prop.Size.X * 0.5f, prop.Size.Y * 0.5f, prop.Size.Z * 0.5f,
                    expanded, ref best, ref bestSurface, ref bestNormal)) hit = true;
        }
        int objectKind = 0;
        // The world-object hit replaces the current best only when its fraction is strictly
        // smaller.
        if (WorldObjectCollision.TrySweepProjectile(
                arena, start, end, expanded, out ObjectColliderHit objectHit, out int objectTypeId)
            && objectHit.Fraction < best) {
            best = objectHit.Fraction;
            bestSurface = objectHit.Position;
            bestNormal = objectHit.Normal;
            objectKind = objectTypeId;
            hit = true;
        }
        // On a miss the out value is default, so callers must check the return value.
        impact = hit ? new ProjectileObstacleHit(best, bestSurface, bestNormal, objectKind) : default;
        return hit;
    }

    /// <summary>
    /// Public wrapper for any box given by centre and full size; it halves the size and pads the
    /// radius. The caller owns bestT, and values above 1 act as 1 because the search is capped at
    /// min(1, bestT).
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
        return TryProjectileBoxEntry(start, end, boxCenter.X, boxCenter.Y, boxCenter.Z,
            boxSize.X * 0.5f, boxSize.Y * 0.5f, boxSize.Z * 0.5f,
            MathF.Max(0f, radius) + WallContactPadding, ref bestT, ref bestSurface, ref bestNormal);
    }

    /// <summary>
    /// Sweeps a point-sized projectile against an axis-aligned box by inflating the
    /// box with the projectile radius.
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
        // Bounds of the raw box; the radius is handled through distance tests rather than by
        // inflating these values.
        float minX = centerX - halfX;
        float maxX = centerX + halfX;
        float minY = centerY - halfY;
        float maxY = centerY + halfY;
        float minZ = centerZ - halfZ;
        float maxZ = centerZ + halfZ;
        Vector3 delta = end - start;

        // A hit already found at the segment start cannot be bettered.
        if (bestT <= 0f) return false;

        float expandedRadiusSq = expandedRadius * expandedRadius;
        float startDistanceSq = DistanceSquaredToBox(start, minX, maxX, minY, maxY, minZ, maxZ);
        // If the start already lies within the radius of the box, the contact is at t = 0; the
        // tiny tolerance absorbs rounding at exact touch.
        if (startDistanceSq <= expandedRadiusSq + 0.00000001f) {
            // Checks whether the start is strictly inside the raw box bounds by more than 1e-5 on
            // every axis.
            bool startsInsideInflatedBox = start.X > minX + 1e-5f && start.X < maxX - 1e-5f
                && start.Y > minY + 1e-5f && start.Y < maxY - 1e-5f
                && start.Z > minZ + 1e-5f && start.Z < maxZ - 1e-5f;
            // When starting inside, the normal is taken from the face the motion entered through
            // rather than from a closest-point difference, which would be zero.
            ResolveProjectileContact(start, delta, startsInsideInflatedBox,
                minX, maxX, minY, maxY, minZ, maxZ, out Vector3 surface, out Vector3 normal);
            // A start touching the box from outside while moving along the outward normal is not a
            // hit, so a projectile resting on a surface can leave it.
            if (!startsInsideInflatedBox && Vector3.Dot(delta, normal) > 0.000001f) return false;
            bestT = 0f;
            bestSurface = surface;
            bestNormal = normal;
            return true;
        }
        // Caps the search at the current best, so nothing later than an existing hit is solved.
        float limitT = MathF.Min(1f, bestT);
        // The slab test against the box grown by the radius on each axis is conservative, because
        // the rounded inflated shape fits inside it; only survivors get the exact solve.
        if (!SegmentIntersectsExpandedProjectileBox(start, delta,
                minX - expandedRadius, maxX + expandedRadius,
                minY - expandedRadius, maxY + expandedRadius,
                minZ - expandedRadius, maxZ + expandedRadius, limitT)
            || !TryFindSweptSphereBoxEntry(start, delta, minX, maxX, minY, maxY, minZ, maxZ,
                expandedRadius, limitT, out float t) || t >= bestT) return false;

        // The centre at entry lies outside the box, so the contact normal points from the nearest
        // box point to the centre.
        Vector3 center = Vector3.Lerp(start, end, t);
        ResolveProjectileContact(center, delta, false, minX, maxX, minY, maxY, minZ, maxZ,
            out Vector3 hitSurface, out Vector3 hitNormal);
        bestT = t;
        bestSurface = hitSurface;
        bestNormal = hitNormal;
        return true;
    }

    /// <summary>Conservatively rejects segments that miss the radius-inflated AABB before the exact sweep.</summary>
    private static bool SegmentIntersectsExpandedProjectileBox(
        Vector3 start, Vector3 delta,
        float minX, float maxX, float minY, float maxY, float minZ, float maxZ,
        float limitT)
    {
        // Standard slab clip of the parameter interval [0, limitT] against each axis in turn.
        float entryT = 0f;
        float exitT = limitT;
        return ClipProjectileBroadPhaseAxis(start.X, delta.X, minX, maxX, ref entryT, ref exitT)
            && ClipProjectileBroadPhaseAxis(start.Y, delta.Y, minY, maxY, ref entryT, ref exitT)
            && ClipProjectileBroadPhaseAxis(start.Z, delta.Z, minZ, maxZ, ref entryT, ref exitT);
    }

    private static bool ClipProjectileBroadPhaseAxis(float start, float delta,
        float min, float max, ref float entryT, ref float exitT)
    {
        // A segment parallel to this axis either stays inside the slab for the whole interval or
        // never enters it.
        if (MathF.Abs(delta) <= 1e-8f) return start >= min && start <= max;
        float axisEntryT = (min - start) / delta;
        float axisExitT = (max - start) / delta;
        // A negative delta reverses the crossing order; start 0, delta -10 and slab [-4,-2] gives
        // 0.4 and 0.2, swapped to [0.2, 0.4].
        if (axisEntryT > axisExitT) (axisEntryT, axisExitT) = (axisExitT, axisEntryT);
        entryT = MathF.Max(entryT, axisEntryT);
        exitT = MathF.Min(exitT, axisExitT);
        return entryT <= exitT;
    }

    /// <summary>
    /// Finds the first segment parameter at which the center comes within the radius
    /// of the box. Squared distance is piecewise quadratic, so each interval's root
    /// is solved exactly.
    /// </summary>
    private static bool TryFindSweptSphereBoxEntry(
        Vector3 start, Vector3 delta,
        float minX, float maxX, float minY, float maxY, float minZ, float maxZ,
        float radius, float limitT, out float entryT)
    {
        entryT = 0f;
        if (limitT < 0f) return false;
        // At most 8 breakpoints: 0, two per axis for three axes, and limitT.
        Span<float> breakpoints = stackalloc float[8];
        int count = 0;
        breakpoints[count++] = 0f;
        AddProjectileBreakpoints(start.X, delta.X, minX, maxX, limitT, breakpoints, ref count);
        AddProjectileBreakpoints(start.Y, delta.Y, minY, maxY, limitT, breakpoints, ref count);
        AddProjectileBreakpoints(start.Z, delta.Z, minZ, maxZ, limitT, breakpoints, ref count);
        breakpoints[count++] = limitT;
        // Insertion sort; the list is tiny and stack-allocated.
        for (int i = 1; i < count; i++) {
            float value = breakpoints[i];
            int j = i - 1;
            for (; j >= 0 && breakpoints[j] > value; j--) breakpoints[j + 1] = breakpoints[j];
            breakpoints[j + 1] = value;
        }

        // Root solving uses doubles to limit cancellation in the quadratic terms.
        double radiusSq = (double)radius * radius;
        for (int i = 0; i < count - 1; i++) {
            double intervalStart = breakpoints[i];
            double intervalEnd = breakpoints[i + 1];
            // Skips zero-length intervals left by duplicate breakpoints.
            if (intervalEnd - intervalStart <= 1e-8) continue;
            // Breakpoints are exactly where the centre crosses a slab face, so the midpoint shows
            // which side of each slab the centre is on for the whole interval, and one polynomial
            // is valid across it.
            double sampleT = (intervalStart + intervalEnd) * 0.5;
            // Starting the constant at minus radius squared makes the polynomial equal squared
            // distance minus squared radius, whose first root is the entry time.
            double quadratic = 0, linear = 0, constant = -radiusSq;
            AccumulateDistancePolynomial(start.X, delta.X, minX, maxX, sampleT, ref quadratic, ref linear, ref constant);
            AccumulateDistancePolynomial(start.Y, delta.Y, minY, maxY, sampleT, ref quadratic, ref linear, ref constant);
            AccumulateDistancePolynomial(start.Z, delta.Z, minZ, maxZ, sampleT, ref quadratic, ref linear, ref constant);
            // Evaluated at the interval start; a value at or below tolerance means the sphere
            // already touches there, so the entry is the interval start.
            double sampleValue = (quadratic * intervalStart + linear) * intervalStart + constant;
            if (sampleValue <= 1e-8) {
                entryT = (float)intervalStart;
                return true;
            }
            if (TryFindPolynomialRoot(quadratic, linear, constant, intervalStart, intervalEnd, out double root)) {
                entryT = (float)Math.Clamp(root, intervalStart, intervalEnd);
                return true;
            }
        }
        // Catches a touch exactly at limitT that the per-interval root tolerances missed.
        if (DistanceSquaredToBox(start + delta * limitT, minX, maxX, minY, maxY, minZ, maxZ) <= radiusSq + 1e-8) {
            entryT = limitT;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Records the times in (0, limitT) when the centre's coordinate crosses the slab's min or max;
    /// an axis with no motion adds none.
    /// </summary>
    private static void AddProjectileBreakpoints(float start, float delta,
        float min, float max, float limitT, Span<float> breakpoints, ref int count)
    {
        if (MathF.Abs(delta) <= 1e-8f) return;
        float value = (min - start) / delta;
        if (value > 0f && value < limitT) breakpoints[count++] = value;
        value = (max - start) / delta;
        if (value > 0f && value < limitT) breakpoints[count++] = value;
    }

    /// <summary>
    /// On an axis where the centre is outside the slab, the gap is linear in t, so its square adds
    /// to the polynomial. For start 0, delta 10 and min 5, offset 5 and slope -10 give 25 - 100t +
    /// 100t², which is (5 - 10t)².
    /// </summary>
    private static void AccumulateDistancePolynomial(float start, float delta,
        float min, float max, double sampleT,
        ref double quadratic, ref double linear, ref double constant)
    {
        double sample = start + delta * sampleT;
        double offset;
        double outwardSlope;
        if (sample < min) { offset = min - start; outwardSlope = -delta; }
        else if (sample > max) { offset = start - max; outwardSlope = delta; }
        else return;
        quadratic += outwardSlope * outwardSlope;
        linear += 2 * offset * outwardSlope;
        constant += offset * offset;
    }

    /// <summary>
    /// Returns the smallest root inside the interval, with a 1e-8 tolerance on both ends; a
    /// near-zero quadratic term falls back to the linear case.
    /// </summary>
    private static bool TryFindPolynomialRoot(double quadratic, double linear, double constant,
        double intervalStart, double intervalEnd, out double root)
    {
        root = 0.0;
        if (quadratic <= 1e-12) {
            if (Math.Abs(linear) <= 1e-12) return false;
            double candidate = -constant / linear;
            if (candidate < intervalStart - 1e-8 || candidate > intervalEnd + 1e-8) return false;
            root = candidate;
            return true;
        }
        double discriminant = linear * linear - 4 * quadratic * constant;
        // A slightly negative discriminant is accepted as a tangent touch, and the square root is
        // clamped at zero.
        if (discriminant < -1e-10) return false;
        double sqrt = Math.Sqrt(Math.Max(0.0, discriminant));
        double denominator = 2 * quadratic;
        // The quadratic term is positive here, so this is the smaller root and is tried first.
        double first = (-linear - sqrt) / denominator;
        if (first >= intervalStart - 1e-8 && first <= intervalEnd + 1e-8) {
            root = first;
            return true;
        }
        double second = (-linear + sqrt) / denominator;
        if (second < intervalStart - 1e-8 || second > intervalEnd + 1e-8) return false;
        root = second;
        return true;
    }

    /// <summary>
    /// Squared distance from a point to the box, zero when inside; the point (5,0,0) against a box
    /// spanning x in [1,3] and containing 0 in Y and Z gives 4.
    /// </summary>
    private static float DistanceSquaredToBox(Vector3 point,
        float minX, float maxX, float minY, float maxY, float minZ, float maxZ)
    {
        float dx = point.X < minX ? minX - point.X : MathF.Max(0f, point.X - maxX);
        float dy = point.Y < minY ? minY - point.Y : MathF.Max(0f, point.Y - maxY);
        float dz = point.Z < minZ ? minZ - point.Z : MathF.Max(0f, point.Z - maxZ);
        return dx * dx + dy * dy + dz * dz;
    }

    private static void ResolveProjectileContact(Vector3 center, Vector3 delta,
        bool resolveInteriorEntryFace,
        float minX, float maxX, float minY, float maxY, float minZ, float maxZ,
        out Vector3 surface, out Vector3 normal)
    {
        // Clamping the centre onto the box yields the closest box point.
        surface = new Vector3(
            System.Math.Clamp(center.X, minX, maxX),
            System.Math.Clamp(center.Y, minY, maxY),
            System.Math.Clamp(center.Z, minZ, maxZ));
        normal = center - surface;
        // Outside the box the normal runs from that closest point to the centre.
        if (normal.LengthSquared() > 1e-20f) {
            normal = Vector3.Normalize(normal);
            return;
        }

        // The center lies on or inside the box. Prefer the face entered by motion,
        // then fall back to the nearest face so the normal is never zero.
        float nearestDistance = float.MaxValue;
        // For each moving axis, the distance past the entered face divided by the speed is how far
        // back in t that face was crossed. The smallest value marks the face crossed last, which
        // is the true entry face.
        if (resolveInteriorEntryFace && delta.X > 1e-8f) {
            nearestDistance = (center.X - minX) / delta.X;
            surface = new Vector3(minX, center.Y, center.Z);
            normal = -Vector3.UnitX;
        } else if (resolveInteriorEntryFace && delta.X < -1e-8f) {
            nearestDistance = (maxX - center.X) / -delta.X;
            surface = new Vector3(maxX, center.Y, center.Z);
            normal = Vector3.UnitX;
        }
        if (resolveInteriorEntryFace && delta.Y > 1e-8f) {
            TrySelectNearestFace((center.Y - minY) / delta.Y,
                new Vector3(center.X, minY, center.Z), -Vector3.UnitY,
                ref nearestDistance, ref surface, ref normal);
        } else if (resolveInteriorEntryFace && delta.Y < -1e-8f) {
            TrySelectNearestFace((maxY - center.Y) / -delta.Y,
                new Vector3(center.X, maxY, center.Z), Vector3.UnitY,
                ref nearestDistance, ref surface, ref normal);
        }
        if (resolveInteriorEntryFace && delta.Z > 1e-8f) {
            TrySelectNearestFace((center.Z - minZ) / delta.Z,
                new Vector3(center.X, center.Y, minZ), -Vector3.UnitZ,
                ref nearestDistance, ref surface, ref normal);
        } else if (resolveInteriorEntryFace && delta.Z < -1e-8f) {
            TrySelectNearestFace((maxZ - center.Z) / -delta.Z,
                new Vector3(center.X, center.Y, maxZ), Vector3.UnitZ,
                ref nearestDistance, ref surface, ref normal);
        }
        // Any axis that contributed settles the result; otherwise the nearest face by plain
        // distance is used.
        if (nearestDistance < float.MaxValue) return;

        // The minimum-X face seeds the search, so ties favour X over Y over Z and min over max.
        nearestDistance = center.X - minX;
        surface = new Vector3(minX, center.Y, center.Z);
        normal = -Vector3.UnitX;
        TrySelectNearestFace(maxX - center.X, new Vector3(maxX, center.Y, center.Z),
            Vector3.UnitX, ref nearestDistance, ref surface, ref normal);
        TrySelectNearestFace(center.Y - minY, new Vector3(center.X, minY, center.Z),
            -Vector3.UnitY, ref nearestDistance, ref surface, ref normal);
        TrySelectNearestFace(maxY - center.Y, new Vector3(center.X, maxY, center.Z),
            Vector3.UnitY, ref nearestDistance, ref surface, ref normal);
        TrySelectNearestFace(center.Z - minZ, new Vector3(center.X, center.Y, minZ),
            -Vector3.UnitZ, ref nearestDistance, ref surface, ref normal);
        TrySelectNearestFace(maxZ - center.Z, new Vector3(center.X, center.Y, maxZ),
            Vector3.UnitZ, ref nearestDistance, ref surface, ref normal);
    }

    /// <summary>
    /// The strict comparison keeps the earlier candidate on ties.
    /// </summary>
    private static void TrySelectNearestFace(float distance,
        Vector3 surface, Vector3 normal,
        ref float nearestDistance, ref Vector3 nearestSurface, ref Vector3 nearestNormal)
    {
        if (distance >= nearestDistance) return;
        nearestDistance = distance;
        nearestSurface = surface;
        nearestNormal = normal;
    }

    /// <summary>
    /// 2D Liang-Barsky sweep of a point over [0,1] against a rectangle given by centre and half
    /// extents, updating the shared best only on a strictly earlier entry.
    /// </summary>
    private static bool TryBoxEntry(
        float x0, float z0, float x1, float z1,
        float centerX, float centerZ,
        float halfX, float halfZ,
        ref float bestT, ref float bestNormalX, ref float bestNormalZ)
    {
        float minX = centerX - halfX;
        float maxX = centerX + halfX;
        float minZ = centerZ - halfZ;
        float maxZ = centerZ + halfZ;

        // A start inside the box is not an entry, so the body can move back out.
        if (x0 >= minX && x0 <= maxX && z0 >= minZ && z0 <= maxZ) return false;

        // The parameter window is the whole segment; each of the four edges narrows it.
        float tEnter = 0f;
        float tExit = 1f;

        float dx = x1 - x0;
        float dz = z1 - z0;

        if (!ClipSegment(-dx, x0 - minX, ref tEnter, ref tExit)) return false;
        if (!ClipSegment(dx, maxX - x0, ref tEnter, ref tExit)) return false;
        if (!ClipSegment(-dz, z0 - minZ, ref tEnter, ref tExit)) return false;
        if (!ClipSegment(dz, maxZ - z0, ref tEnter, ref tExit)) return false;
        // Equal entries keep the existing hit, so the first obstacle found wins ties.
        if (tEnter >= bestT) return false;

        bestT = tEnter;

        // Surface normal is the axis the wall face is aligned to (not the motion
        // direction), so smooth wall sliding uses a stable outward normal.
        float hitX = x0 + dx * tEnter;
        float hitZ = z0 + dz * tEnter;
        // Hit offset scaled by half extents; the axis with the larger magnitude is the face
        // struck. Centre (0,0), half extents (2,1) and hit (2,0.5) give 1 and 0.5, so the normal
        // is (1,0). Ties go to X, and the floor avoids dividing by zero on zero-thickness walls.
        float ndx = (hitX - centerX) / System.MathF.Max(0.0001f, halfX);
        float ndz = (hitZ - centerZ) / System.MathF.Max(0.0001f, halfZ);
        if (System.MathF.Abs(ndx) >= System.MathF.Abs(ndz)) {
            bestNormalX = System.MathF.Sign(ndx);
            bestNormalZ = 0f;
        } else {
            bestNormalX = 0f;
            bestNormalZ = System.MathF.Sign(ndz);
        }

        return true;
    }

    /// <summary>Wall collision only (not cover props).
    /// Footprint AABBs inflated by body radius.</summary>
    public static bool IntersectsWallsOnly(ArenaLayout arena,
        float startX, float startZ, float endX, float endZ, float radius)
    {
        // Every wall is treated as a rectangle with no spatial index and no rounded shapes.
        float expandedRadius = radius + WallContactPadding;
        return IntersectsBoxList(arena.Walls, startX, startZ, endX, endZ, expandedRadius);
    }

    /// <summary>True when no wall segment intersects the open sight line.
    /// Footprints are not body-inset here — the ray is infinitesimal and we
    /// need wall backs to occlude targets standing right behind them.</summary>
    public static bool HasLineOfSight(ArenaLayout arena,
        float startX, float startZ, float endX, float endZ)
    {
        // Blocking world objects are checked before any wall test.
        if (WorldObjectCollision.BlocksLineOfSightProjected(arena, startX, startZ, endX, endZ)) return false;

        // Indexed fast path when the arena has a wall index.
        if (arena.WallIndex != null)
            return arena.WallIndex.HasLineOfSight(startX, startZ, endX, endZ);

        // Without wall roles every wall is a rectangle padded only by the contact padding, since
        // the radius is zero.
        if (!arena.HasWallRoles) return !IntersectsWallsOnly(arena, startX, startZ, endX, endZ, 0f);
        for (int i = 0; i < arena.Walls.Count; i++) {
            WallSegment wall = arena.Walls[i];
            // Rock-role walls use their own occluder footprint test with no extra padding.
            if (RockOccluderFootprint.IsRockRole(arena.WallRoles[i])) {
                if (RockOccluderFootprint.SegmentIntersects(wall.Center.X, wall.Center.Z,
                    wall.Size.X * 0.5f, wall.Size.Z * 0.5f, 0f, startX, startZ, endX, endZ)) return false;
                continue;
            }
            // Other walls are padded by the contact padding alone.
            float halfX = wall.Size.X * 0.5f + WallContactPadding;
            float halfZ = wall.Size.Z * 0.5f + WallContactPadding;
            float minX = wall.Center.X - halfX;
            float maxX = wall.Center.X + halfX;
            float minZ = wall.Center.Z - halfZ;
            float maxZ = wall.Center.Z + halfZ;
            // A sight line starting inside a wall's padded rectangle ignores that wall, so a
            // viewer pressed against it can still see out.
            if (startX >= minX && startX <= maxX && startZ >= minZ && startZ <= maxZ) continue;
            if (SegmentIntersectsAabb(startX, startZ, endX, endZ, minX, maxX, minZ, maxZ)) return false;
        }
        return true;
    }


    /// <summary>
    /// Returns true at the first wall the scatter planner reports as suppressing the given
    /// footprint, passing a fixed 1.5 argument; a null list returns false.
    /// </summary>
    public static bool IsScatterNearBigWall(
        IReadOnlyList<WallSegment> walls,
        float x, float z, float footprint)
    {
        if (walls == null) return false;
        for (int i = 0; i < walls.Count; i++) {
            WallSegment wall = walls[i];
            if (EnvironmentScatterPlanner.IsScatterSuppressedByWall(x, z, footprint,
                wall.Center.X, wall.Center.Z, wall.Size.X, wall.Size.Z,
                1.5f))
                return true;
        }
        return false;
    }

    /// <summary>True when a prop overlaps any wall footprint.</summary>
    public static bool IsScatterOnAnyWall(
        IReadOnlyList<WallSegment> walls,
        float x, float z, float footprint)
    {
        // A null list means no overlap; the first wall reported as overlapping, with a fixed 0.4
        // argument, ends the scan.
        if (walls == null) return false;
        for (int i = 0; i < walls.Count; i++) {
            WallSegment wall = walls[i];
            if (EnvironmentScatterPlanner.IsScatterOverlapsWall(x, z, footprint,
                wall.Center.X, wall.Center.Z, wall.Size.X, wall.Size.Z,
                0.4f))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Boolean Liang-Barsky test of a segment over [0,1] against a rectangle; boundaries count as
    /// inside, and a start inside returns true.
    /// </summary>
    public static bool SegmentIntersectsAabb(float x0, float z0, float x1, float z1,
        float minX, float maxX, float minZ, float maxZ)
    {
        float tEnter = 0f;
        float tExit = 1f;
        float dx = x1 - x0;
        float dz = z1 - z0;

        if (!ClipSegment(-dx, x0 - minX, ref tEnter, ref tExit)) return false;
        if (!ClipSegment(dx, maxX - x0, ref tEnter, ref tExit)) return false;
        if (!ClipSegment(-dz, z0 - minZ, ref tEnter, ref tExit)) return false;
        if (!ClipSegment(dz, maxZ - z0, ref tEnter, ref tExit)) return false;
        return true;
    }

    /// <summary>
    /// One Liang-Barsky edge step, where p is the signed motion toward the boundary and q is the
    /// current distance inside it. For x0 = 0, dx = 10 and minX = 2, the call (-10, -2) gives r =
    /// 0.2 and raises t0 to 0.2. A segment parallel to the edge is kept only when q &gt;= 0.
    /// </summary>
    private static bool ClipSegment(float p, float q, ref float t0, ref float t1)
    {
        if (System.MathF.Abs(p) < 0.000001f) return q >= 0f;
        float r = q / p;
        if (p < 0f) {
            if (r > t1) return false;
            if (r > t0) t0 = r;
        }
        else {
            if (r < t0) return false;
            if (r < t1) t1 = r;
        }
        return true;
    }
}
