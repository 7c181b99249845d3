/*
 * Validates authored object definitions, placements, scenes and resolved colliders, turns an
 * authored definition plus a placement into world-space box or cylinder colliders, and hashes the
 * result in a fixed binary layout. It also answers geometric queries against one convex collider:
 * footprint distance, bounds, height blocking, swept spheres and upright actors, depenetration and
 * footprint polygons. Every query rests on one support function computed in double precision in
 * SupportOffsetPrecise. A GJK-style loop (Distance, ReduceSimplex, ClosestSegment,
 * ClosestTriangle) builds on that support function, and SweepSupport uses conservative advancement
 * on top of Distance. Resolve writes CanonicalHash, and ComputePlanHash later reads it back next
 * to a freshly computed hash for each placement.
 */
using BrileTec.Shared.World;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace BrileTec.Shared.WorldObjects;

/// <summary>
/// Conservative collider predicates which may be evaluated by server-owned
/// movement, projectile and perception systems without referencing Silk.NET,
/// Vulkan, ImGui or native rendering/physics APIs.
/// </summary>
public static class ObjectColliderMath
{
    /// <summary>
    /// Margin used for height-band edges, the smallest allowed size component, the orthogonality
    /// test in Resolve, and the extra push added to a depenetration correction.
    /// </summary>
    public const float ContactTolerance = 0.0001f;
    /// <summary>
    /// Threshold for treating a distance as contact or overlap, and the fallback divisor when
    /// nudging a sweep window forward.
    /// </summary>
    private const float DistanceTolerance = 0.00001f;
    /// <summary>
    /// Upper bound on authored or resolved components per object, checked by the Validate
    /// overloads.
    /// </summary>
    public const int MaximumComponentsPerObject = 512;
    /// <summary>
    /// Upper bound on placements in one scene or one plan hash.
    /// </summary>
    public const int MaximumPlacementsPerPlan = 4096;

    /// <summary>
    /// Measures the distance on the XZ plane from a point to the collider's flattened footprint,
    /// using the planar GJK distance with zero radius.
    /// </summary>
    public static float DistanceToProjectedFootprint(
        ResolvedObjectCollider collider,
        Vector2 point,
        out Vector2 nearestPoint)
    {
        Validate(collider);
        Vector3 origin = new(point.X, 0f, point.Y);
        RequireFinite(origin, nameof(point));
        // Scratch space that Distance fills with its final simplex (at most four points); it is
        // ignored here.
        Span<Vector3> simplex = stackalloc Vector3[4];
        // Supports are measured relative to the point, so `closest` is the offset from the point
        // to the nearest footprint point, and a point inside the footprint yields a distance at or
        // near zero.
        float distance = Distance(collider, origin, true, 0f, out Vector3 closest, simplex, out _);
        nearestPoint = point + new Vector2(closest.X, closest.Z);
        return distance;
    }

    /// <summary>
    /// Axis-aligned world bounds built from six support queries; for a box or an upright cylinder
    /// these are exact, because the support along an axis is the extreme point on that axis.
    /// </summary>
    public static (Vector3 Minimum, Vector3 Maximum) GetWorldBounds(ResolvedObjectCollider collider)
    {
        Validate(collider);
        // The support point for an axis is the maximizing boundary vertex;
        // the support point for the negated axis is the minimizing vertex.
        Vector3 minimum = new(
            Support(collider, -Vector3.UnitX).X,
            Support(collider, -Vector3.UnitY).Y,
            Support(collider, -Vector3.UnitZ).Z);
        Vector3 maximum = new(
            Support(collider, Vector3.UnitX).X,
            Support(collider, Vector3.UnitY).Y,
            Support(collider, Vector3.UnitZ).Z);
        return (minimum, maximum);
    }

    /// <summary>
    /// Requires the feet to clear the top by at least ContactTolerance. With a top at 1.0, feet at
    /// exactly 1.0 count as not above, while feet at about 1.0001 or higher count as above. The
    /// collider is validated inside GetWorldBounds.
    /// </summary>
    public static bool IsFeetAboveTop(ResolvedObjectCollider collider, float feetY)
    {
        if (!float.IsFinite(feetY))
        {
            throw new ArgumentException("Feet height must be finite.");
        }

        // The comparison uses >=, so feet exactly at top plus tolerance count as above, and
        // BlocksMovementAtHeight then treats a jumpable collider as non-blocking at that height.
        return feetY >= GetWorldBounds(collider).Maximum.Y + ContactTolerance;
    }

    /// <summary>
    /// Decides blocking from heights alone; horizontal overlap is not checked here. With bounds Y
    /// in [0, 2] and actor height 1.8, feet at -2 put the head at -0.2, below -0.0001, so the
    /// collider does not block. For a non-jumpable solid, feet at 3 still block, because only
    /// jumpable colliders have an upper escape.
    /// </summary>
    public static bool BlocksMovementAtHeight(
        ResolvedObjectCollider collider,
        float feetY,
        float actorHeight)
    {
        Validate(collider);
        // A radius of zero always passes the radius check, so this call checks only the actor
        // height (finite, positive, at most 10000).
        RequireActor(0f, actorHeight);
        if (!float.IsFinite(feetY))
        {
            throw new ArgumentException("Feet height must be finite.");
        }

        if (!collider.Solid)
        {
            return false;
        }

        var bounds = GetWorldBounds(collider);
        if (feetY + actorHeight <= bounds.Minimum.Y - ContactTolerance)
        {
            // Headroom is below the lower boundary of a low pass-under object.
            return false;
        }

        // A non-jumpable solid that the actor does not pass under blocks at every feet height.
        return !(collider.Jumpable && IsFeetAboveTop(collider, feetY));
    }

    /// <summary>
    /// Sweep a moving sphere of the given radius through the convex collider.
    /// The returned normal points from the collider toward the swept point.
    /// </summary>
    public static bool SweepSegment3D(
        ResolvedObjectCollider collider,
        Vector3 start,
        Vector3 end,
        float radius,
        out ObjectColliderHit hit)
    {
        // Validates every input before SweepSupport, because that loop assumes finite, bounded
        // vectors and a radius in [0, 10000]; a zero radius makes this a plain ray test.
        Validate(collider);
        RequireFinite(start, nameof(start));
        RequireFinite(end, nameof(end));
        RequireRadius(radius);
        // The false argument selects a full 3D distance, so the sweep treats the moving volume as
        // a sphere.
        return SweepSupport(collider, start, end, radius, false, out hit);
    }

    /// <summary>Sweeps a projectile only against colliders which block projectiles.</summary>
    public static bool SweepProjectile(
        ResolvedObjectCollider collider,
        Vector3 start,
        Vector3 end,
        float radius,
        out ObjectColliderHit hit)
    {
        // The && short-circuit skips SweepSegment3D, so `hit` has to be assigned first for the out
        // contract.
        hit = default;
        return collider.BlocksProjectiles && SweepSegment3D(collider, start, end, radius, out hit);
    }

    /// <summary>Tests the supplied ray against colliders which block line of sight.</summary>
    public static bool BlocksLineOfSight(
        ResolvedObjectCollider collider,
        Vector3 start,
        Vector3 end) =>
        collider.BlocksLineOfSight && SweepSegment3D(collider, start, end, 0f, out _);

    /// <summary>
    /// Sweep an upright actor volume, given by its feet position, radius and height,
    /// against a solid collider. A jumpable top does not block actors above it.
    /// </summary>
    public static bool SweepMovement(
        ResolvedObjectCollider collider,
        Vector3 startFeet,
        Vector3 endFeet,
        float actorRadius,
        float actorHeight,
        out ObjectColliderHit hit)
    {
        // Works in two stages. ClipHeight first limits the move to the fractions where the feet
        // height lies in the blocking band; then a planar disc sweep runs over that sub-segment.
        // The returned fraction and contact point refer to the full start-to-end move.
        Validate(collider);
        RequireFinite(startFeet, nameof(startFeet));
        RequireFinite(endFeet, nameof(endFeet));
        RequireActor(actorRadius, actorHeight);
        hit = default;
        if (!collider.Solid)
        {
            return false;
        }

        var bounds = GetWorldBounds(collider);
        // [first, last] is the window of the move's 0-to-1 fraction in which height can block;
        // ClipHeight narrows it.
        float first = 0f;
        float last = 1f;
        // Feet below this put the head at or below the collider's bottom minus tolerance, which is
        // the pass-under case in BlocksMovementAtHeight.
        float blockingLower = bounds.Minimum.Y - actorHeight - ContactTolerance;
        // Example: bounds Y in [0, 1], actor height 1.8, jumpable. The band is feet in [-1.8001,
        // 1.0001). A move from feet Y 2 to 0 clips to first ≈ 0.49995 and last = 1.
        float blockingUpper = collider.Jumpable
            ? bounds.Maximum.Y + ContactTolerance
            : float.PositiveInfinity;
        if (!ClipHeight(startFeet.Y, endFeet.Y, blockingLower, blockingUpper, ref first, ref last))
        {
            return false;
        }

        Vector3 entryFeet = Vector3.Lerp(startFeet, endFeet, first);
        // At the exact band edge, the tolerance comparisons in BlocksMovementAtHeight report no
        // block. The nudge is DistanceTolerance of height converted to a fraction. With no
        // vertical motion the divisor falls back to DistanceTolerance, so first jumps straight to
        // last.
        if (!BlocksMovementAtHeight(collider, entryFeet.Y, actorHeight) && first < last)
        {
            // The entry point does not block yet; advance slightly into the
            // blocking height band.
            first = MathF.Min(
                last,
                first + DistanceTolerance / MathF.Max(
                    MathF.Abs(endFeet.Y - startFeet.Y),
                    DistanceTolerance));
            entryFeet = Vector3.Lerp(startFeet, endFeet, first);
        }

        Vector3 clippedEnd = Vector3.Lerp(startFeet, endFeet, last);
        // Planar sweep of a disc with the actor's radius; Y is ignored in the distances, so the
        // contact normal has no vertical component.
        if (!SweepSupport(collider, entryFeet, clippedEnd, actorRadius, true, out ObjectColliderHit planar))
        {
            return false;
        }

        // Maps the sub-segment fraction back onto the full move. For example, first 0.5, last 1
        // and a planar fraction of 0.4 give 0.7.
        float fraction = first + ((last - first) * planar.Fraction);
        Vector3 contactFeet = Vector3.Lerp(startFeet, endFeet, fraction);
        // The planar contact can fall at a height where the actor already clears or passes under
        // the collider, so height blocking is checked again at the contact.
        if (!BlocksMovementAtHeight(collider, contactFeet.Y, actorHeight))
        {
            return false;
        }

        hit = new ObjectColliderHit(fraction, contactFeet, planar.Normal);
        return true;
    }

    /// <summary>
    /// Compute the minimum in-plane correction which removes an actor from a
    /// blocking solid collider while preserving its feet height.
    /// </summary>
    public static bool TryDepenetrateMovement(
        ResolvedObjectCollider collider,
        Vector3 feet,
        float actorRadius,
        float actorHeight,
        out Vector3 correction)
    {
        // Finds the smallest horizontal push that moves the feet out of the collider's footprint,
        // with the footprint grown by the actor radius. The GJK simplex from Distance seeds a 2D
        // expanding-polygon search on the XZ plane. Returns false with a zero correction when the
        // height does not block, the shapes are apart, or no polygon can be formed.
        Validate(collider);
        RequireFinite(feet, nameof(feet));
        RequireActor(actorRadius, actorHeight);
        correction = Vector3.Zero;
        if (!BlocksMovementAtHeight(collider, feet.Y, actorHeight))
        {
            return false;
        }

        Span<Vector3> simplex = stackalloc Vector3[4];
        // Radius is added in each support, so the planar set is the footprint grown by a disc
        // around the feet; a distance within tolerance means the feet lie inside it.
        float distance = Distance(collider, feet, true, actorRadius, out _, simplex, out int count);
        if (distance > DistanceTolerance)
        {
            return false;
        }

        // Capacity leaves room for the two extra samples added below.
        var planarSimplex = new List<Vector2>(count + 4);
        for (int index = 0; index < count; index++)
        {
            planarSimplex.Add(new Vector2(simplex[index].X, simplex[index].Z));
        }

        // GJK can stop with one or two points when the origin lies on a vertex or an edge, and the
        // polygon search needs a region with area.
        if (count < 3)
        {
            // A degenerate simplex has no planar area. Add two support samples
            // across its edge (falling back to X for one point).
            Vector2 edge = count == 2
                ? new Vector2(simplex[1].Z - simplex[0].Z, simplex[0].X - simplex[1].X)
                : Vector2.UnitX;
            // Coincident simplex points give a zero perpendicular, which cannot be used as a
            // support direction.
            if (edge.LengthSquared() < 0.000000000001f)
            {
                edge = Vector2.UnitX;
            }

            planarSimplex.Add(ToPlanar(SupportRelative(collider, feet, FromPlanar(edge), true, actorRadius)));
            planarSimplex.Add(ToPlanar(SupportRelative(collider, feet, -FromPlanar(edge), true, actorRadius)));
        }

        // Expand the planar overlap polygon towards its nearest edge until
        // no new support point lies further out.
        planarSimplex = ConvexHull(planarSimplex).ToList();
        // Fewer than three distinct hull points gives no polygon to expand, so no correction is
        // reported.
        if (planarSimplex.Count < 3)
        {
            return false;
        }

        // Kept so that running out of iterations still yields the latest edge estimate.
        Vector2 selectedNormal = Vector2.UnitX;
        float selectedDepth = 0f;
        // The hull is counter-clockwise, so (edge.Y, -edge.X) points outward, and lineDistance is
        // how far that edge's line lies from the origin. The loop picks the nearest edge each
        // pass.
        for (int iteration = 0; iteration < 96; iteration++)
        {
            float polygonDistance = float.MaxValue;
            int supportIndex = 0;
            Vector2 normal = default;
            for (int index = 0; index < planarSimplex.Count; index++)
            {
                Vector2 edge = planarSimplex[(index + 1) % planarSimplex.Count] - planarSimplex[index];
                // Near-zero edges would normalize to NaN, so they are skipped.
                if (edge.LengthSquared() < 1e-16f)
                {
                    continue;
                }

                Vector2 candidateNormal = Vector2.Normalize(new Vector2(edge.Y, -edge.X));
                float lineDistance = Vector2.Dot(candidateNormal, planarSimplex[index]);
                if (lineDistance < polygonDistance)
                {
                    polygonDistance = lineDistance;
                    supportIndex = index;
                    normal = candidateNormal;
                }
            }

            Vector2 support = ToPlanar(SupportRelative(
                collider, feet, FromPlanar(normal), true, actorRadius));
            float supportDistance = Vector2.Dot(normal, support);
            selectedNormal = normal;
            selectedDepth = supportDistance;
            // Converged when the support along the nearest edge's normal is no farther than the
            // edge itself, or when it repeats a vertex; that edge then lies on the true boundary
            // and supportDistance is the depth.
            if (supportDistance - polygonDistance <= DistanceTolerance ||
                planarSimplex.Any(vertex => Vector2.DistanceSquared(vertex, support) < 1e-16f))
            {
                // Moving the feet by depth plus ContactTolerance along the normal takes them just
                // past that boundary. Y stays zero, so feet height is kept.
                correction = FromPlanar(normal) * (MathF.Max(0f, supportDistance) + ContactTolerance);
                return true;
            }

            // Inserting the new support between the edge's endpoints keeps the polygon in
            // counter-clockwise order.
            planarSimplex.Insert(supportIndex + 1, support);
        }

        correction = FromPlanar(selectedNormal) * (MathF.Max(0f, selectedDepth) + ContactTolerance);
        return true;
    }

    /// <summary>Projected convex footprint in counter-clockwise order.</summary>
    public static Vector2[] ProjectFootprint(ResolvedObjectCollider collider)
    {
        // Boxes project their eight corners and take the convex hull. Every other shape (only
        // Cylinder passes Validate) is approximated by a 32-gon whose edges are the footprint's
        // supporting lines, so the polygon encloses the footprint.
        Validate(collider);
        if (collider.Shape == ObjectColliderShape.Box)
        {
            var vertices = new List<Vector2>(8);
            // x, y and z each take -1 and +1, which gives every corner of the half-size box once.
            for (int x = -1; x <= 1; x += 2)
            {
                for (int y = -1; y <= 1; y += 2)
                {
                    for (int z = -1; z <= 1; z += 2)
                    {
                        vertices.Add(ToPlanar(collider.Position + Vector3.Transform(
                            collider.Size * new Vector3(x, y, z) * 0.5f,
                            Quaternion.Normalize(collider.Rotation))));
                    }
                }
            }

            return ConvexHull(vertices);
        }

        // Evaluate the support function in 32 uniformly spaced normals and
        // intersect their supporting lines to polygonize the footprint.
        var vertices2 = new Vector2[32];
        // Each vertex solves n1·v = d1 and n2·v = d2 by Cramer's rule for the two adjacent
        // supporting lines. The determinant is sin(2π/32) and never zero. Angles rise from zero,
        // so the vertices come out counter-clockwise.
        for (int index = 0; index < vertices2.Length; index++)
        {
            float firstAngle = MathF.PI * 2f * index / vertices2.Length;
            float secondAngle = MathF.PI * 2f * (index + 1) / vertices2.Length;
            Vector2 firstNormal = new(MathF.Cos(firstAngle), MathF.Sin(firstAngle));
            Vector2 secondNormal = new(MathF.Cos(secondAngle), MathF.Sin(secondAngle));
            float firstDistance = Vector2.Dot(
                firstNormal,
                ToPlanar(Support(collider, FromPlanar(firstNormal))));
            float secondDistance = Vector2.Dot(
                secondNormal,
                ToPlanar(Support(collider, FromPlanar(secondNormal))));
            float determinant = (firstNormal.X * secondNormal.Y) -
                (firstNormal.Y * secondNormal.X);
            vertices2[index] = new(
                ((firstDistance * secondNormal.Y) - (secondDistance * firstNormal.Y)) / determinant,
                ((firstNormal.X * secondDistance) - (secondNormal.X * firstDistance)) / determinant);
        }

        return vertices2;
    }
    /// <summary>
    /// Conservative advancement. At each step it measures the distance from the current point on
    /// the segment to the collider, then moves forward by the largest fraction that cannot cross a
    /// contact. In planar mode distances ignore Y, though the point's own Y still follows the
    /// segment. The hit normal points from the collider toward the moving point.
    /// </summary>
    private static bool SweepSupport(
        ResolvedObjectCollider collider,
        Vector3 start,
        Vector3 end,
        float radius,
        bool planar,
        out ObjectColliderHit hit)
    {
        hit = default;
        Vector3 rayDirection = end - start;
        if (planar)
        {
            rayDirection.Y = 0f;
        }

        float fraction = 0f;
        // Fallback separation for a start that already touches: it points against the motion, or
        // along X when there is no motion.
        Vector3 closestDirection = rayDirection.LengthSquared() > 0.000000000001f
            ? -Vector3.Normalize(rayDirection)
            : Vector3.UnitX;
        Span<Vector3> work = stackalloc Vector3[4];
        Vector3 lastPoint = start;
        for (int iteration = 0; iteration < 96; iteration++)
        {
            Vector3 currentPoint = Vector3.Lerp(start, end, fraction);
            lastPoint = currentPoint;
            // `closest` is the offset from the point to the nearest collider point, so its
            // negation divided by its length points away from the collider.
            float distance = Distance(collider, currentPoint, planar, 0f, out Vector3 closest, work, out _);
            Vector3 separation = distance > DistanceTolerance
                ? -closest / distance
                : closestDirection;
            closestDirection = separation;
            // In 3D the reported point is on the sphere's surface facing the collider; in planar
            // mode it is the actor's own feet position.
            if (distance <= radius + DistanceTolerance)
            {
                hit = new ObjectColliderHit(
                    fraction,
                    planar ? currentPoint : currentPoint - (separation * radius),
                    separation);
                return true;
            }

            // Closing speed along the separation direction per unit fraction. Zero or negative
            // means the segment is not approaching the collider at this point, so the sweep
            // reports a miss.
            float approach = -Vector3.Dot(rayDirection, separation);
            if (approach <= 0.00000001f)
            {
                return false;
            }

            // Conservative advancement: the distance cannot shrink faster than
            // the approach speed, so advancing by `(distance - radius) / approach`
            // never skips past a contact.
            float advance = (distance - radius) / approach;
            // An advance this small is treated as contact at the current point.
            if (advance <= 0.00000001f)
            {
                hit = new ObjectColliderHit(fraction, currentPoint, separation);
                return true;
            }

            fraction += advance;
            // The small slack above 1 absorbs rounding; anything beyond it is a miss within this
            // segment.
            if (fraction > 1.00001f)
            {
                return false;
            }

            fraction = Math.Clamp(fraction, 0f, 1f);
        }

        // After 96 steps without a decision, the sweep reports a contact at the last evaluated
        // point.
        hit = new ObjectColliderHit(
            fraction,
            planar ? lastPoint : lastPoint - (closestDirection * radius),
            closestDirection);
        return true;
    }

    /// <summary>
    /// GJK distance from the origin to the set of support points measured relative to `point`. That
    /// set is the collider, grown by `radius` and optionally flattened to XZ. It returns the length
    /// of the closest-point vector `guess`, writes that vector to `closest`, and copies the final
    /// simplex into the caller's span. The span must hold four entries.
    /// </summary>
    private static float Distance(
        ResolvedObjectCollider collider,
        Vector3 point,
        bool planar,
        float radius,
        out Vector3 closest,
        Span<Vector3> simplex,
        out int count)
    {
        Span<DistanceVector> support = stackalloc DistanceVector[4];
        count = 1;
        support[0] = SupportRelativePrecise(
            collider, point, new DistanceVector(1, 0, 0), planar, radius);
        DistanceVector guess = support[0];
        const int maximumIterations = 96;
        for (int iteration = 0; iteration < maximumIterations; iteration++)
        {
            // `projected` is a lower bound on the true distance: the candidate minimizes the dot
            // product with guess over the whole set. The gap between guessLength and projected
            // shrinks as the simplex improves.
            double guessLengthSquared = guess.LengthSquared();
            double guessLength = Math.Sqrt(guessLengthSquared);
            DistanceVector candidate = SupportRelativePrecise(
                collider, point, -guess, planar, radius);
            double projected = guessLength > 0
                ? Math.Max(0, DistanceVector.Dot(guess, candidate) / guessLength)
                : 0;
            // Supports carry single-precision input error; accept a small
            // bounded distance error so that the iteration terminates.
            double convergenceTolerance =
                (DistanceTolerance * 0.1) + (Math.Max(guessLength, collider.Size.Length()) * 1e-12);
            // A zero guess (origin enclosed) always passes this test, so a four-point simplex that
            // ReduceSimplex leaves unreduced ends the loop before a fifth point could be added.
            if (guessLength - projected <= convergenceTolerance)
            {
                closest = guess.ToSingle();
                for (int index = 0; index < count; index++)
                {
                    simplex[index] = support[index].ToSingle();
                }

                return (float)guessLength;
            }

            // GJK must not re-propose a point already present in this simplex.
            bool duplicate = false;
            for (int index = 0; index < count; index++)
            {
                // Exact equality: an identical support means no progress, which would otherwise
                // loop until the iteration bound.
                duplicate |= (support[index] - candidate).LengthSquared() == 0;
            }

            if (duplicate)
            {
                closest = guess.ToSingle();
                for (int index = 0; index < count; index++)
                {
                    simplex[index] = support[index].ToSingle();
                }

                return (float)guessLength;
            }

            support[count++] = candidate;
            // ReduceSimplex keeps only the points needed to express the closest point, so the
            // count stays at three or fewer unless the origin is enclosed.
            guess = ReduceSimplex(support, ref count);
        }

        // Reached only after 96 additions without convergence or a repeated support.
        throw new InvalidOperationException(
            "Object distance failed to converge within its deterministic iteration bound.");
    }

    /// <summary>
    /// World-space extreme point of the collider in a direction, rounded to single precision.
    /// </summary>
    private static Vector3 Support(ResolvedObjectCollider collider, Vector3 worldDirection) =>
        collider.Position + SupportOffset(collider, worldDirection);

    private static Vector3 SupportOffset(ResolvedObjectCollider collider, Vector3 worldDirection) =>
        SupportOffsetPrecise(collider, new(worldDirection)).ToSingle();

    /// <summary>
    /// Rotates the direction into the collider's local frame (conjugate rotation), picks the local
    /// extreme point, and rotates it back. Box ties at zero take the positive half-extent.
    /// </summary>
    private static DistanceVector SupportOffsetPrecise(
        ResolvedObjectCollider collider,
        DistanceVector worldDirection)
    {
        var rotation = collider.Rotation;
        var localDirection = DistanceVector.Transform(
            worldDirection,
            Quaternion.Conjugate(rotation));
        var half = new DistanceVector(collider.Size) * 0.5;
        DistanceVector localSupport;
        if (collider.Shape == ObjectColliderShape.Box)
        {
            localSupport = new(
                localDirection.X >= 0 ? half.X : -half.X,
                localDirection.Y >= 0 ? half.Y : -half.Y,
                localDirection.Z >= 0 ? half.Z : -half.Z);
        }
        else
        {
            // Analytic maximizer over the elliptical cross-section; Y uses the flat caps.
            double denominator = Math.Sqrt(
                (half.X * half.X * localDirection.X * localDirection.X) +
                (half.Z * half.Z * localDirection.Z * localDirection.Z));
            localSupport = new(
                denominator > 0 ? half.X * half.X * localDirection.X / denominator : 0,
                localDirection.Y >= 0 ? half.Y : -half.Y,
                denominator > 0 ? half.Z * half.Z * localDirection.Z / denominator : 0);
        }

        return DistanceVector.Transform(localSupport, rotation);
    }

    /// <summary>
    /// Support of the collider, grown by a sphere or disc of `radius`, minus `point`, computed in
    /// double precision. Planar mode flattens both the direction and the result, so the set is the
    /// XZ footprint grown by a disc.
    /// </summary>
    private static DistanceVector SupportRelativePrecise(
        ResolvedObjectCollider collider,
        Vector3 point,
        DistanceVector direction,
        bool planar,
        float radius)
    {
        if (planar)
        {
            direction = new(direction.X, 0, direction.Z);
        }
        double length = Math.Sqrt(direction.LengthSquared());
        // A direction that is zero, or vertical in planar mode, falls back to +X so the radius
        // term never divides by zero.
        if (length == 0)
        {
            direction = new(1, 0, 0);
            length = 1;
        }

        var support = new DistanceVector(collider.Position) -
            new DistanceVector(point) +
            SupportOffsetPrecise(collider, direction) +
            (direction * (radius / length));
        return planar ? new(support.X, 0, support.Z) : support;
    }

    /// <summary>
    /// Single-precision counterpart used by the depenetration search. Like the double version, it
    /// flattens in planar mode and falls back to +X for a near-zero direction.
    /// </summary>
    private static Vector3 SupportRelative(
        ResolvedObjectCollider collider,
        Vector3 point,
        Vector3 direction,
        bool planar,
        float radius)
    {
        if (planar)
        {
            direction.Y = 0;
        }
        if (direction.LengthSquared() < 1e-16f)
        {
            direction = Vector3.UnitX;
        }

        var support = collider.Position - point + SupportOffset(collider, direction) +
            (Vector3.Normalize(direction) * radius);
        if (planar)
        {
            support.Y = 0;
        }

        return support;
    }

    /// <summary>
    /// Replaces the simplex with the smallest subset of its points whose hull contains the point
    /// closest to the origin, and returns that point. Each ClosestSegment or ClosestTriangle mask
    /// bit marks a kept vertex.
    /// </summary>
    private static DistanceVector ReduceSimplex(Span<DistanceVector> simplex, ref int count)
    {
        if (count == 1)
        {
            return simplex[0];
        }

        int mask;
        DistanceVector closest;
        if (count == 2)
        {
            closest = ClosestSegment(simplex[0], simplex[1], out mask);
        }
        else if (count == 3)
        {
            closest = ClosestTriangle(simplex[0], simplex[1], simplex[2], out mask);
        }
        else
        {
            closest = default;
            mask = 0;
            double bestLengthSquared = double.MaxValue;
            bool foundEnclosingFace = false;
            // Each row is a face (a, b, c) followed by the vertex opposite it, so all four
            // tetrahedron faces are covered.
            ReadOnlySpan<int> faces =
            [
                0, 1, 2, 3,
                0, 3, 1, 2,
                0, 2, 3, 1,
                1, 3, 2, 0
            ];
            for (int face = 0; face < faces.Length; face += 4)
            {
                int a = faces[face];
                int b = faces[face + 1];
                int c = faces[face + 2];
                int opposite = faces[face + 3];
                var normal = DistanceVector.Cross(simplex[b] - simplex[a], simplex[c] - simplex[a]);
                double outside = DistanceVector.Dot(normal, -simplex[a]);
                double inside = DistanceVector.Dot(normal, simplex[opposite] - simplex[a]);
                // Skips a face when the origin lies strictly on the same side as the opposite
                // vertex, because that face cannot hold the closest point. Faces with a near-zero
                // opposite-side value are never skipped.
                if (outside * inside > 0 && Math.Abs(inside) > 1e-24)
                {
                    continue;
                }

                foundEnclosingFace = true;
                var candidate = ClosestTriangle(simplex[a], simplex[b], simplex[c], out int localMask);
                double candidateLengthSquared = candidate.LengthSquared();
                if (candidateLengthSquared < bestLengthSquared)
                {
                    bestLengthSquared = candidateLengthSquared;
                    closest = candidate;
                    // Maps the triangle's local bits (1 = a, 2 = b, 4 = c) to bits at the
                    // tetrahedron indices.
                    mask =
                        ((localMask & 1) != 0 ? 1 << a : 0) |
                        ((localMask & 2) != 0 ? 1 << b : 0) |
                        ((localMask & 4) != 0 ? 1 << c : 0);
                }
            }

            // No face sees the origin, so the origin is inside the tetrahedron; the distance is
            // zero and the simplex is left at four points.
            if (!foundEnclosingFace)
            {
                return DistanceVector.Zero;
            }
        }

        // Compacts the kept vertices to the front of the span in their original order.
        int reduced = 0;
        for (int index = 0; index < count; index++)
        {
            if ((mask & (1 << index)) != 0)
            {
                simplex[reduced++] = simplex[index];
            }
        }

        count = reduced;
        return closest;
    }

    /// <summary>
    /// Closest point to the origin on segment a-b, with clamped parameter t = -a·(b-a)/|b-a|². Mask
    /// bit 1 is a, bit 2 is b. Example: a = (-1,1,0) and b = (1,1,0) give t = 0.5, point (0,1,0)
    /// and mask 3. A zero-length segment gives t = 0 and mask 1.
    /// </summary>
    private static DistanceVector ClosestSegment(
        DistanceVector a,
        DistanceVector b,
        out int mask)
    {
        var segment = b - a;
        double parameter = segment.LengthSquared() < 1e-28
            ? 0
            : Math.Clamp(-DistanceVector.Dot(a, segment) / segment.LengthSquared(), 0, 1);
        mask = parameter <= 0
            ? 1
            : parameter >= 1
                ? 2
                : 3;
        return a + (segment * parameter);
    }

    /// <summary>
    /// Closest point to the origin on triangle a-b-c. It tests Voronoi regions in order: vertex a,
    /// vertex b, edge ab, vertex c, edge ac, edge bc, then the interior. Mask bits are 1 = a, 2 =
    /// b, 4 = c.
    /// </summary>
    private static DistanceVector ClosestTriangle(
        DistanceVector a,
        DistanceVector b,
        DistanceVector c,
        out int mask)
    {
        var ab = b - a;
        var ac = c - a;
        // Collinear or coincident points have no plane, so the nearest of the three edges is used
        // instead, with its segment bits remapped onto the triangle's a, b and c bits.
        if (DistanceVector.Cross(ab, ac).LengthSquared() < 1e-28)
        {
            var edgeAb = ClosestSegment(a, b, out int abVoronoi);
            var edgeAc = ClosestSegment(a, c, out int acVoronoi);
            var edgeBc = ClosestSegment(b, c, out int bcVoronoi);
            if (edgeAb.LengthSquared() <= edgeAc.LengthSquared() &&
                edgeAb.LengthSquared() <= edgeBc.LengthSquared())
            {
                mask = abVoronoi;
                return edgeAb;
            }

            if (edgeAc.LengthSquared() <= edgeBc.LengthSquared())
            {
                mask = (acVoronoi & 1) | ((acVoronoi & 2) << 1);
                return edgeAc;
            }

            mask = bcVoronoi << 1;
            return edgeBc;
        }

        double abP = DistanceVector.Dot(ab, -a);
        double acP = DistanceVector.Dot(ac, -a);
        if (abP <= 0 && acP <= 0)
        {
            mask = 1;
            return a;
        }

        double abB = DistanceVector.Dot(ab, -b);
        double acB = DistanceVector.Dot(ac, -b);
        if (abB >= 0 && acB <= abB)
        {
            mask = 2;
            return b;
        }

        // Signed area term for edge ab; non-positive together with the two dot tests means the
        // origin projects onto edge ab.
        double abC = (abP * acB) - (abB * acP);
        if (abC <= 0 && abP >= 0 && abB <= 0)
        {
            mask = 3;
            return a + (ab * (abP / (abP - abB)));
        }

        double acT = DistanceVector.Dot(ab, -c);
        double acQ = DistanceVector.Dot(ac, -c);
        if (acQ >= 0 && acT <= acQ)
        {
            mask = 4;
            return c;
        }

        double acC = (acT * acP) - (abP * acQ);
        if (acC <= 0 && acP >= 0 && acQ <= 0)
        {
            mask = 5;
            return a + (ac * (acP / (acP - acQ)));
        }

        double bcC = (abB * acQ) - (acT * acB);
        if (bcC <= 0 && (acB - abB) >= 0 && (acT - acQ) >= 0)
        {
            mask = 6;
            return b + ((c - b) * ((acB - abB) / (acB - abB + acT - acQ)));
        }

        // Interior: the three area terms act as barycentric weights, with acC weighting b and abC
        // weighting c after normalization.
        double denominator = 1d / (bcC + acC + abC);
        mask = 7;
        return a + (ab * (acC * denominator)) + (ac * (abC * denominator));
    }

    /// <summary>
    /// Andrew's monotone chain. Points are deduplicated and sorted by X then Y; lower and upper
    /// chains are built by popping right turns and collinear points (cross ≤ 0). The result is
    /// counter-clockwise with no collinear vertices. Two or fewer distinct points come back sorted,
    /// unchanged.
    /// </summary>
    private static Vector2[] ConvexHull(IEnumerable<Vector2> source)
    {
        var points = source.Distinct()
            .OrderBy(point => point.X)
            .ThenBy(point => point.Y)
            .ToArray();
        if (points.Length <= 2)
        {
            return points;
        }

        var hull = new List<Vector2>(points.Length * 2);
        foreach (var point in points)
        {
            while (hull.Count >= 2 &&
                   Cross(hull[^1] - hull[^2], point - hull[^1]) <= 0)
            {
                hull.RemoveAt(hull.Count - 1);
            }

            hull.Add(point);
        }

        int lowerCount = hull.Count;
        // Starts one before the last point, because the lower chain already ends at it.
        for (int index = points.Length - 2; index >= 0; index--)
        {
            while (hull.Count > lowerCount &&
                   Cross(hull[^1] - hull[^2], points[index] - hull[^1]) <= 0)
            {
                hull.RemoveAt(hull.Count - 1);
            }

            hull.Add(points[index]);
        }

        // The upper chain ends back at the first point, which is already the hull's first entry.
        hull.RemoveAt(hull.Count - 1);
        return hull.ToArray();
    }

    /// <summary>
    /// Narrows [first, last] to the fractions where the height moving from start to end lies in
    /// [lower, upper). An infinite upper bound comes out as an infinite end of that interval.
    /// </summary>
    private static bool ClipHeight(
        float start,
        float end,
        float lower,
        float upper,
        ref float first,
        ref float last)
    {
        float delta = end - start;
        // With no vertical motion the height is constant, so the whole window survives only if the
        // start is inside the half-open band.
        if (MathF.Abs(delta) < 0.000000000001f)
        {
            return start >= lower && start < upper;
        }

        float a = (lower - start) / delta;
        float b = (upper - start) / delta;
        if (a > b)
        {
            (a, b) = (b, a);
        }

        first = MathF.Max(first, a);
        last = MathF.Min(last, b);
        // False when the narrowed window is empty or lies wholly outside 0 to 1.
        return first <= last && first <= 1f && last >= 0f;
    }

    private static void RequireRadius(float radius)
    {
        // Sanity bound only.
        if (!float.IsFinite(radius) || radius < 0f || radius > 10000f)
        {
            throw new ArgumentException("Radius must be finite, nonnegative and bounded.");
        }
    }

    /// <summary>
    /// Radius must be in [0, 10000] and height in (0, 10000].
    /// </summary>
    private static void RequireActor(float radius, float height)
    {
        RequireRadius(radius);
        if (!float.IsFinite(height) || height <= 0f || height > 10000f)
        {
            throw new ArgumentException("Actor height must be finite, positive and bounded.");
        }
    }

    private static Vector2 ToPlanar(Vector3 value) => new(value.X, value.Z);

    private static Vector3 FromPlanar(Vector2 value) => new(value.X, 0f, value.Y);

    private static float Cross(Vector2 a, Vector2 b) => (a.X * b.Y) - (a.Y * b.X);

    /// <summary>
    /// Checks an authored definition before Resolve uses it: identity text, asset family, kind and
    /// variant, optional geometry hash, and non-negative health and extents. Breakable objects need
    /// positive health. Component ids must be unique under ordinal comparison. Each component's
    /// index ranges must be triangle-aligned, positive and non-overlapping.
    /// </summary>
    public static void Validate(AuthoredObjectDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        RequireId(definition.Id, nameof(definition.Id));
        RequireId(definition.AssetFamily, nameof(definition.AssetFamily));
        RequireAssetIdentity(
            definition.AssetFamily,
            definition.AssetKind,
            definition.AssetVariant,
            definition.GeometryHash);
        if (definition.AssetKind < 0 ||
            definition.AssetVariant < 0 ||
            definition.MaxHealth < 0 ||
            (definition.Breakable && definition.MaxHealth <= 0) ||
            !float.IsFinite(definition.FootprintHeight) ||
            definition.FootprintHeight < 0f)
        {
            throw new ArgumentException("Object asset indices, health and footprint height must be nonnegative.");
        }

        RequireFinite(definition.Extents, nameof(definition.Extents));
        if (definition.Extents.X < 0f || definition.Extents.Y < 0f || definition.Extents.Z < 0f)
        {
            throw new ArgumentException("Object extents must be nonnegative.");
        }

        if (definition.Components == null ||
            definition.Components.Length > MaximumComponentsPerObject ||
            definition.MaterialReferences == null)
        {
            throw new ArgumentException("Object component/material collections are invalid.");
        }

        var componentIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var component in definition.Components)
        {
            if (component is null)
            {
                throw new ArgumentException("Null object component.");
            }

            RequireId(component.Id, nameof(component.Id));
            if (!componentIds.Add(component.Id))
            {
                throw new ArgumentException("Duplicate object component id.");
            }

            RequireFinite(component.Position, nameof(component.Position));
            RequireRotation(component.Rotation);
            RequireSize(component.Size);
            if (!Enum.IsDefined(component.Shape) ||
                component.FirstIndex < 0 ||
                component.IndexCount < 0 ||
                component.IndexCount % 3 != 0 ||
                component.MaterialReferences == null ||
                component.IndexRanges == null)
            {
                throw new ArgumentException("Object component shape or geometry range is invalid.");
            }

            int previousEnd = -1;
            long totalCount = 0;
            // Ranges are visited by start; null ranges sort first with key -1 and are rejected on
            // the first pass.
            foreach (var range in component.IndexRanges.OrderBy(range => range?.Start ?? -1))
            {
                if (range is null ||
                    range.Start < 0 ||
                    range.Start % 3 != 0 ||
                    range.Count <= 0 ||
                    range.Count % 3 != 0 ||
                    range.Start < previousEnd ||
                    (long)range.Start + range.Count > int.MaxValue)
                {
                    throw new ArgumentException("Object geometry ranges must be aligned, positive and nonoverlapping.");
                }

                previousEnd = range.Start + range.Count;
                totalCount += range.Count;
            }

            // With explicit ranges, IndexCount must equal their summed counts and FirstIndex their
            // smallest start; in the example above that means 9 and 0. Nulls were already
            // rejected, so Min is safe.
            if (component.IndexRanges.Length != 0 &&
                (totalCount != component.IndexCount ||
                 component.IndexRanges.Min(range => range.Start) != component.FirstIndex))
            {
                throw new ArgumentException("Object geometry range aggregates do not match their explicit ranges.");
            }
        }
    }

    /// <summary>
    /// A placement needs a positive id, an arena index accepted by WorldArenaIndices, a defined
    /// slope policy, a valid asset id, a bounded position, a unit rotation and a scale with each
    /// axis in the size range.
    /// </summary>
    public static void Validate(AuthoredObjectPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        if (placement.Id <= 0 ||
            !WorldArenaIndices.IsValid(placement.ArenaIndex) ||
            !Enum.IsDefined(placement.SlopePolicy))
        {
            throw new ArgumentException("Object placement identity, arena or slope policy is invalid.");
        }

        RequireId(placement.AssetId, nameof(placement.AssetId));
        RequireFinite(placement.Position, nameof(placement.Position));
        RequireRotation(placement.Rotation);
        RequireSize(placement.Scale);
    }

    /// <summary>
    /// Each placement must pass its own check, sit in the scene's arena and have an id unique
    /// within the scene. Walls and spawn points are optional; when present, each entry is checked.
    /// </summary>
    public static void Validate(ArenaSceneDefinition scene)
    {
        ArgumentNullException.ThrowIfNull(scene);
        RequireId(scene.Id, nameof(scene.Id));
        if (!WorldArenaIndices.IsValid(scene.ArenaIndex) ||
            scene.Placements == null ||
            scene.Placements.Length > MaximumPlacementsPerPlan)
        {
            throw new ArgumentException("Scene arena or placements are invalid.");
        }

        var placementIds = new HashSet<int>();
        foreach (var placement in scene.Placements)
        {
            Validate(placement);
            if (placement.ArenaIndex != scene.ArenaIndex || !placementIds.Add(placement.Id))
            {
                throw new ArgumentException("Scene placement arena mismatch or duplicate stable id.");
            }
        }

        if (scene.Walls != null)
        {
            foreach (var wall in scene.Walls)
            {
                if (wall is null)
                {
                    throw new ArgumentException("Null scene wall.");
                }

                RequireFinite(wall.Position, nameof(wall.Position));
                RequireSize(wall.Size);
                if (wall.Role < 0)
                {
                    throw new ArgumentException("Negative wall role.");
                }
            }
        }

        if (scene.SpawnPoints != null)
        {
            foreach (var spawnPoint in scene.SpawnPoints)
            {
                RequireFinite(spawnPoint, nameof(scene.SpawnPoints));
            }
        }
    }

    /// <summary>
    /// Only Box and Cylinder are accepted, because SupportOffsetPrecise treats every non-box shape
    /// as a cylinder.
    /// </summary>
    public static void Validate(ResolvedObjectCollider collider)
    {
        ArgumentNullException.ThrowIfNull(collider);
        RequireId(collider.Id, nameof(collider.Id));
        RequireFinite(collider.Position, nameof(collider.Position));
        RequireRotation(collider.Rotation);
        RequireSize(collider.Size);
        if (collider.Shape is not (ObjectColliderShape.Box or ObjectColliderShape.Cylinder))
        {
            throw new ArgumentException("Unknown collider shape.");
        }
    }

    /// <summary>
    /// Health must lie in [0, MaxHealth]. A breakable object needs positive MaxHealth and zero
    /// health exactly when Broken. A Broken object may keep only non-blocking components, which
    /// matches Resolve clearing those flags.
    /// </summary>
    public static void Validate(ResolvedObjectPlacement placement)
    {
        ArgumentNullException.ThrowIfNull(placement);
        if (placement.Id <= 0 ||
            !WorldArenaIndices.IsValid(placement.ArenaIndex) ||
            placement.AssetKind < 0 ||
            placement.AssetVariant < 0 ||
            placement.MaxHealth < 0 ||
            placement.Health < 0 ||
            placement.Health > placement.MaxHealth ||
            !Enum.IsDefined(placement.State))
        {
            throw new ArgumentException("Resolved object identity, state or health is invalid.");
        }

        RequireId(placement.AssetId, nameof(placement.AssetId));
        RequireId(placement.AssetFamily, nameof(placement.AssetFamily));
        RequireAssetIdentity(
            placement.AssetFamily,
            placement.AssetKind,
            placement.AssetVariant,
            placement.GeometryHash);
        if (placement.Breakable &&
            (placement.MaxHealth <= 0 ||
             (placement.Health == 0) != (placement.State == ObjectIntactState.Broken)))
        {
            throw new ArgumentException("Breakable object health and intact/broken state disagree.");
        }

        RequireFinite(placement.Position, nameof(placement.Position));
        RequireSize(placement.Scale);
        RequireRotation(placement.Rotation);
        if (placement.Components == null || placement.Components.Length > MaximumComponentsPerObject)
        {
            throw new ArgumentException("Resolved component collection is invalid.");
        }

        var componentIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var component in placement.Components)
        {
            Validate(component);
            if (!componentIds.Add(component.Id))
            {
                throw new ArgumentException("Duplicate resolved component id.");
            }

            if (placement.State == ObjectIntactState.Broken &&
                (component.Solid || component.BlocksProjectiles || component.BlocksLineOfSight))
            {
                throw new ArgumentException("Broken object cannot retain blocking components.");
            }
        }
    }

    /// <summary>
    /// Builds world-space colliders by applying, in this order, the component's rotation, the
    /// placement's per-axis scale and the absolute rotation. The scaled axis lengths become the
    /// collider size. The absolute rotation is made canonical, and the finished record is stamped
    /// with its canonical hash.
    /// </summary>
    public static ResolvedObjectPlacement Resolve(
        AuthoredObjectDefinition definition,
        AuthoredObjectPlacement placement,
        Vector3 absolutePosition,
        Quaternion absoluteRotation,
        ObjectIntactState state = ObjectIntactState.Intact)
    {
        Validate(definition);
        Validate(placement);
        RequireFinite(absolutePosition, nameof(absolutePosition));
        RequireRotation(absoluteRotation);
        if (placement.AssetId != definition.Id || !Enum.IsDefined(state))
        {
            throw new ArgumentException("Placement asset/state does not match its definition.");
        }

        absoluteRotation = CanonicalRotation(absoluteRotation);
        var colliders = new List<ResolvedObjectCollider>(definition.Components.Length);
        // Components are processed in ordinal id order, so the collider array, and therefore the
        // hash, does not depend on authored order.
        foreach (var component in definition.Components.OrderBy(item => item.Id, StringComparer.Ordinal))
        {
            Quaternion componentRotation = CanonicalRotation(component.Rotation);
            Vector3 axisX = Vector3.Transform(
                Vector3.Transform(Vector3.UnitX, componentRotation) * placement.Scale,
                absoluteRotation);
            Vector3 axisY = Vector3.Transform(
                Vector3.Transform(Vector3.UnitY, componentRotation) * placement.Scale,
                absoluteRotation);
            Vector3 axisZ = Vector3.Transform(
                Vector3.Transform(Vector3.UnitZ, componentRotation) * placement.Scale,
                absoluteRotation);
            // Example: scale (2,1,1) with a component turned 90° about Y maps local X onto the Z
            // axis and local Z onto the X axis. The axis lengths are then (1, 1, 2), so the
            // doubling lands on Size.Z.
            Vector3 axisScale = new(axisX.Length(), axisY.Length(), axisZ.Length());
            axisX /= axisScale.X;
            axisY /= axisScale.Y;
            axisZ /= axisScale.Z;
            // Non-uniform scale on a component that is not axis-aligned skews the axes, for
            // example a 45° turn with scale (2,1,1). A sheared box cannot be expressed as a size
            // plus a rotation, so this is rejected.
            if (MathF.Abs(Vector3.Dot(axisX, axisY)) > ContactTolerance ||
                MathF.Abs(Vector3.Dot(axisX, axisZ)) > ContactTolerance ||
                MathF.Abs(Vector3.Dot(axisY, axisZ)) > ContactTolerance)
            {
                throw new InvalidOperationException(
                    "Nonuniform placement scale and component rotation produce unsupported collider shear.");
            }

            // Rows are the normalized, orthogonal axes, so the matrix is a pure rotation for
            // CreateFromRotationMatrix.
            Quaternion rotation = CanonicalRotation(Quaternion.CreateFromRotationMatrix(new Matrix4x4(
                axisX.X, axisX.Y, axisX.Z, 0f,
                axisY.X, axisY.Y, axisY.Z, 0f,
                axisZ.X, axisZ.Y, axisZ.Z, 0f,
                0f, 0f, 0f, 1f)));
            // Any state other than Intact clears the solid, projectile and line-of-sight flags;
            // Jumpable is kept as authored.
            bool intact = state == ObjectIntactState.Intact;
            var collider = new ResolvedObjectCollider
            {
                Id = component.Id,
                Shape = component.Shape,
                Position = absolutePosition + Vector3.Transform(component.Position * placement.Scale, absoluteRotation),
                Rotation = rotation,
                Size = component.Size * axisScale,
                Solid = intact && component.Solid,
                Jumpable = component.Jumpable,
                BlocksProjectiles = intact && component.BlocksProjectiles,
                BlocksLineOfSight = intact && component.BlocksLineOfSight,
            };
            // Scaling can push a size outside the allowed range, so each collider is checked after
            // it is built.
            Validate(collider);
            colliders.Add(collider);
        }

        var resolved = new ResolvedObjectPlacement
        {
            Id = placement.Id,
            ArenaIndex = placement.ArenaIndex,
            AssetId = placement.AssetId,
            AssetFamily = definition.AssetFamily,
            AssetKind = definition.AssetKind,
            AssetVariant = definition.AssetVariant,
            GeometryHash = definition.GeometryHash,
            CastsShadow = definition.CastsShadow,
            Inked = definition.Inked,
            Breakable = definition.Breakable,
            MaxHealth = definition.MaxHealth,
            Health = state == ObjectIntactState.Broken ? 0 : definition.MaxHealth,
            Position = absolutePosition,
            Rotation = absoluteRotation,
            Scale = placement.Scale,
            State = state,
            Components = colliders.ToArray(),
        };
        // The hash is computed over the finished record, with the definition cross-checked, and
        // then attached with a `with` copy; CanonicalHash itself is not part of the hashed bytes.
        return resolved with { CanonicalHash = ComputeCanonicalHash(resolved, definition) };
    }

    /// <summary>
    /// Uses the placement's own position and rotation as the absolute pose.
    /// </summary>
    public static ResolvedObjectPlacement Resolve(
        AuthoredObjectDefinition definition,
        AuthoredObjectPlacement placement,
        ObjectIntactState state = ObjectIntactState.Intact) =>
        Resolve(definition, placement, placement.Position, placement.Rotation, state);

    /// <summary>
    /// Serializes the placement into a fixed binary layout and returns its SHA-256 as 64 lowercase
    /// hex characters. The layout is a version tag, the fields in a fixed order, then the
    /// components sorted by ordinal id. When a definition is supplied, the identity fields and each
    /// component's flags must match what Resolve would derive from it.
    /// </summary>
    public static string ComputeCanonicalHash(
        ResolvedObjectPlacement placement,
        AuthoredObjectDefinition definition = null)
    {
        Validate(placement);
        if (definition != null)
        {
            Validate(definition);
            if (definition.Id != placement.AssetId ||
                definition.AssetFamily != placement.AssetFamily ||
                definition.AssetKind != placement.AssetKind ||
                definition.AssetVariant != placement.AssetVariant ||
                definition.GeometryHash != placement.GeometryHash ||
                definition.CastsShadow != placement.CastsShadow ||
                definition.Inked != placement.Inked ||
                definition.Breakable != placement.Breakable ||
                definition.MaxHealth != placement.MaxHealth ||
                definition.Components.Length != placement.Components.Length)
            {
                throw new ArgumentException("Resolved render identity does not match its authored definition.");
            }

            // Duplicate component ids were already rejected by Validate(definition), so
            // ToDictionary cannot fail on keys. Equal counts plus a match for every id mean a
            // one-to-one correspondence.
            var authoredComponents = definition.Components.ToDictionary(
                component => component.Id,
                StringComparer.Ordinal);
            bool intact = placement.State == ObjectIntactState.Intact;
            foreach (var component in placement.Components)
            {
                if (!authoredComponents.TryGetValue(component.Id, out var authored) ||
                    authored.Shape != component.Shape ||
                    authored.Jumpable != component.Jumpable ||
                    (intact && authored.Solid) != component.Solid ||
                    (intact && authored.BlocksProjectiles) != component.BlocksProjectiles ||
                    (intact && authored.BlocksLineOfSight) != component.BlocksLineOfSight)
                {
                    throw new ArgumentException("Resolved physical policy does not match its authored definition.");
                }
            }
        }

        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory, Encoding.UTF8, true);
        writer.Write("world-object-plan-v1");
        writer.Write(placement.Id);
        writer.Write(placement.ArenaIndex);
        writer.Write(placement.AssetId);
        writer.Write(placement.AssetFamily);
        writer.Write(placement.AssetKind);
        writer.Write(placement.AssetVariant);
        // A missing geometry hash is written as an empty string so the writer always gets a value.
        writer.Write(placement.GeometryHash ?? "");
        writer.Write(placement.CastsShadow);
        writer.Write(placement.Inked);
        writer.Write(placement.Breakable);
        writer.Write(placement.MaxHealth);
        writer.Write(placement.Health);
        WriteVector(writer, placement.Position);
        WriteRotation(writer, placement.Rotation);
        WriteVector(writer, placement.Scale);
        writer.Write((int)placement.State);
        // Sorting again by ordinal id keeps the hash independent of array order, even for
        // placements not built by Resolve.
        var components = placement.Components
            .OrderBy(item => item.Id, StringComparer.Ordinal)
            .ToArray();
        writer.Write(components.Length);
        foreach (var component in components)
        {
            Validate(component);
            writer.Write(component.Id);
            writer.Write((int)component.Shape);
            WriteVector(writer, component.Position);
            WriteRotation(writer, component.Rotation);
            WriteVector(writer, component.Size);
            writer.Write(component.Solid);
            writer.Write(component.Jumpable);
            writer.Write(component.BlocksProjectiles);
            writer.Write(component.BlocksLineOfSight);
        }

        writer.Flush();
        return Convert.ToHexString(SHA256.HashData(memory.ToArray())).ToLowerInvariant();
    }

    /// <summary>
    /// Sorts placements by arena and then id, requires ids unique across all arenas, and hashes
    /// each placement's stored CanonicalHash next to a freshly computed one. A stored hash that
    /// differs from the current content therefore changes the plan hash.
    /// </summary>
    public static string ComputePlanHash(IEnumerable<ResolvedObjectPlacement> placements)
    {
        ArgumentNullException.ThrowIfNull(placements);
        var ordered = placements
            .OrderBy(item => item.ArenaIndex)
            .ThenBy(item => item.Id)
            .ToArray();
        if (ordered.Length > MaximumPlacementsPerPlan ||
            ordered.Select(item => item.Id).Distinct().Count() != ordered.Length)
        {
            throw new ArgumentException("Duplicate resolved placement identity.");
        }

        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory, Encoding.UTF8, true);
        writer.Write("world-object-scene-v1");
        writer.Write(ordered.Length);
        foreach (var placement in ordered)
        {
            writer.Write(placement.ArenaIndex);
            writer.Write(placement.Id);
            writer.Write(placement.CanonicalHash);
            writer.Write(ComputeCanonicalHash(placement, null));
        }

        writer.Flush();
        return Convert.ToHexString(SHA256.HashData(memory.ToArray())).ToLowerInvariant();
    }

    /// <summary>
    /// Rejects blank text, text over 256 characters and any control character.
    /// </summary>
    private static void RequireId(string value, string name)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > 256 ||
            value.Any(char.IsControl))
        {
            throw new ArgumentException("Object identity must be nonempty bounded text.", name);
        }
    }

    /// <summary>
    /// Family must be one of three literal strings, and kind and variant must fit in [0, 65535]. A
    /// geometry hash, when present, must be 64 characters that each parse as hex; both letter cases
    /// are accepted.
    /// </summary>
    private static void RequireAssetIdentity(string family, int kind, int variant, string hash)
    {
        if (family is not ("world" or "dungeon" or "npc") ||
            kind is < 0 or > ushort.MaxValue ||
            variant is < 0 or > ushort.MaxValue)
        {
            throw new ArgumentException("Object asset family, kind or variant is invalid.");
        }

        if (!string.IsNullOrEmpty(hash) &&
            (hash.Length != 64 || hash.Any(value => !byte.TryParse(
                value.ToString(),
                NumberStyles.AllowHexSpecifier,
                CultureInfo.InvariantCulture,
                out _))))
        {
            throw new ArgumentException("Object geometry identity must be a SHA-256 hash when supplied.");
        }
    }

    private static void RequireFinite(Vector3 value, string name)
    {
        // Bound coordinates well inside the float range so that actor radius
        // and support-point transforms stay finite.
        if (!float.IsFinite(value.X) || !float.IsFinite(value.Y) || !float.IsFinite(value.Z) ||
            MathF.Abs(value.X) > 10000000f ||
            MathF.Abs(value.Y) > 10000000f ||
            MathF.Abs(value.Z) > 10000000f)
        {
            throw new ArgumentException("Object vector must be finite and bounded.", name);
        }
    }

    /// <summary>
    /// Each component must be in [ContactTolerance, 10000], so a scaled axis can never collapse to
    /// zero.
    /// </summary>
    private static void RequireSize(Vector3 size)
    {
        RequireFinite(size, nameof(size));
        if (size.X < ContactTolerance || size.Y < ContactTolerance || size.Z < ContactTolerance ||
            size.X > 10000 || size.Y > 10000 || size.Z > 10000)
        {
            throw new ArgumentException("Object size/scale must be strictly positive and bounded.");
        }
    }

    /// <summary>
    /// A squared length within 0.001 of 1 is accepted; CanonicalRotation normalizes it later where
    /// hashing or resolving needs an exact unit.
    /// </summary>
    private static void RequireRotation(Quaternion rotation)
    {
        if (!float.IsFinite(rotation.X) || !float.IsFinite(rotation.Y) ||
            !float.IsFinite(rotation.Z) || !float.IsFinite(rotation.W) ||
            MathF.Abs(rotation.LengthSquared() - 1f) > 0.001f)
        {
            throw new ArgumentException("Object rotation must be a finite unit quaternion.");
        }
    }

    /// <summary>
    /// q and -q are the same rotation, so the sign is chosen from the first non-zero of W, X, Y, Z
    /// and made positive. For example, (0, 0, 0, -1) becomes (0, 0, 0, 1). This gives every
    /// rotation a single stored and hashed form.
    /// </summary>
    private static Quaternion CanonicalRotation(Quaternion rotation)
    {
        rotation = Quaternion.Normalize(rotation);
        float sign = rotation.W != 0f ? rotation.W
            : rotation.X != 0f ? rotation.X
            : rotation.Y != 0f ? rotation.Y
            : rotation.Z;
        if (sign < 0f)
        {
            rotation = new Quaternion(-rotation.X, -rotation.Y, -rotation.Z, -rotation.W);
        }

        return rotation;
    }
    /// <summary>
    /// -0f compares equal to 0f, so negative zero is written as positive zero and both hash alike.
    /// </summary>
    private static void WriteFloat(BinaryWriter writer, float value) =>
        writer.Write(value == 0f ? 0f : value);

    private static void WriteVector(BinaryWriter writer, Vector3 value)
    {
        WriteFloat(writer, value.X);
        WriteFloat(writer, value.Y);
        WriteFloat(writer, value.Z);
    }

    /// <summary>
    /// Canonicalizes before writing so that q and -q produce identical bytes.
    /// </summary>
    private static void WriteRotation(BinaryWriter writer, Quaternion value)
    {
        value = CanonicalRotation(value);
        WriteFloat(writer, value.X);
        WriteFloat(writer, value.Y);
        WriteFloat(writer, value.Z);
        WriteFloat(writer, value.W);
    }

    /// <summary>Double-precision vector for accurate support functions near large coordinates.</summary>
    private readonly struct DistanceVector
    {
        /// <summary>
        /// Double-precision components keep support and GJK arithmetic accurate for coordinates up
        /// to the 1e7 bound; ToSingle narrows results back to float.
        /// </summary>
        public readonly double X, Y, Z;

        public DistanceVector(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public DistanceVector(Vector3 value) : this(value.X, value.Y, value.Z)
        {
        }

        public Vector3 ToSingle() => new((float)X, (float)Y, (float)Z);
        public double LengthSquared() => Dot(this, this);
        public static DistanceVector operator +(DistanceVector a, DistanceVector b) =>
            new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static DistanceVector operator -(DistanceVector a, DistanceVector b) =>
            new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static DistanceVector operator -(DistanceVector value) =>
            new(-value.X, -value.Y, -value.Z);
        public static DistanceVector operator *(DistanceVector value, double scale) =>
            new(value.X * scale, value.Y * scale, value.Z * scale);
        public static DistanceVector Zero => default;
        public static double Dot(DistanceVector a, DistanceVector b) =>
            (a.X * b.X) + (a.Y * b.Y) + (a.Z * b.Z);

        public static DistanceVector Cross(DistanceVector a, DistanceVector b) =>
            new(
                (a.Y * b.Z) - (a.Z * b.Y),
                (a.Z * b.X) - (a.X * b.Z),
                (a.X * b.Y) - (a.Y * b.X));

        /// <summary>
        /// Rotates by the quaternion as v + w·c + q×c with c = 2(q×v)/|q|². Dividing by the squared
        /// length means a slightly non-unit quaternion still rotates without scaling.
        /// </summary>
        public static DistanceVector Transform(DistanceVector value, Quaternion rotation)
        {
            var q = new DistanceVector(rotation.X, rotation.Y, rotation.Z);
            double d = q.LengthSquared() + (rotation.W * (double)rotation.W);
            var cross = Cross(q, value) * (2.0 / d);
            return value + (cross * rotation.W) + Cross(q, cross);
        }
    }

}
