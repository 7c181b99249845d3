using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared;
using BrileTec.Shared.Navigation;

namespace BrileTec.Simulation.World;

/// <summary>
/// Removes orphaned route fragments: a short RUN of kept route planes that is
/// cut off from the rest of its chain on BOTH ends, either by removed planes
/// or by a chain end that joins no other chain. Longer runs, and runs that
/// still connect to the route, ship.
/// </summary>
public static class RouteFragmentCull
{
    public const float MinRunLength = 8f;
    /// <summary>
    /// A run is short when it is under max(8, 4 × halfWidth). With halfWidth 3 the limit is 12, so
    /// an orphaned run 10 long is culled.
    /// </summary>
    public const float MinRunHalfWidths = 4f;

    public static List<ArenaTerrainFeature> Apply(
        IReadOnlyList<ArenaTerrainFeature> features,
        System.Func<int, float, float, bool> isRemoved)
    {
        ArgumentNullException.ThrowIfNull(features);
        ArgumentNullException.ThrowIfNull(isRemoved);

        // A run of kept planes is culled only when both of its ends are
        // detached and it is shorter than the run thresholds.
        var featureCount = features.Count;
        // Indexed by position in features, not by position within a chain.
        var remove = new bool[featureCount];
        var chains = BuildChains(features);
        foreach (var chain in chains)
        {
            var occluded = new bool[chain.Count];
            for (var i = 0; i < chain.Count; i++)
            {
                // BuildChains only adds features that have a RouteSpan.
                var span = features[chain[i]].RouteSpan!.Value;
                var center = (span.A + span.B) * 0.5f;
                // Whether a plane counts as removed is judged only at its midpoint.
                occluded[i] = isRemoved(
                    features[chain[i]].ArenaIndex, center.X, center.Y);
            }

            var start = 0;
            while (start < chain.Count)
            {
                if (occluded[start])
                {
                    start++;
                    continue;
                }

                var end = start;
                var length = 0f;
                var halfWidth = 0f;
                while (end < chain.Count && !occluded[end])
                {
                    var span = features[chain[end]].RouteSpan!.Value;
                    length += Vector2.Distance(span.A, span.B);
                    halfWidth = MathF.Max(halfWidth, span.HalfWidth);
                    end++;
                }

                var hasPredecessor = start > 0;
                var hasSuccessor = end < chain.Count;
                // A run that covers a whole chain has neither neighbour and is never culled here,
                // whatever its length.
                if (hasPredecessor || hasSuccessor)
                {
                    // An end without a removed neighbour is still detached
                    // when it is the chain's end and lands on no other chain.
                    var leftDetached = !hasPredecessor
                        && !JoinsAnotherChain(
                            features, chains, chain, features[chain[start]].RouteSpan!.Value.A);

                    var rightDetached = !hasSuccessor
                        && !JoinsAnotherChain(
                            features, chains, chain, features[chain[end - 1]].RouteSpan!.Value.B);

                    // Each side is cut off either by a removed neighbour or by a chain end that
                    // joins nothing. Both sides must be cut off.
                    var isOrphan = (hasPredecessor || leftDetached) && (hasSuccessor || rightDetached);
                    if (isOrphan && length < MathF.Max(MinRunLength, MinRunHalfWidths * halfWidth))
                    {
                        for (var j = start; j < end; j++)
                        {
                            remove[chain[j]] = true;
                        }
                    }
                }

                // end is now at a removed plane or past the chain, so the outer loop always
                // advances.
                start = end;
            }
        }

        // Survivors keep their original order.
        var survivors = new List<ArenaTerrainFeature>(featureCount);
        for (var index = 0; index < featureCount; index++)
        {
            if (!remove[index])
            {
                survivors.Add(features[index]);
            }
        }

        return survivors;
    }

    /// <summary>
    /// Connected chains of route-span terrain, each in traversal order.
    /// Links are ARENA-LOCAL: a chain only continues within the same arena
    /// and the same feature kind, where one span ends where the next begins.
    /// </summary>
    private static List<List<int>> BuildChains(
        IReadOnlyList<ArenaTerrainFeature> features)
    {
        var chains = new List<List<int>>();
        List<int>? current = null;
        ArenaTerrainFeature previous = default;
        for (var index = 0; index < features.Count; index++)
        {
            var feature = features[index];
            if (!ArenaTerrainFeaturePlanner.IsPathKind(feature.Kind)
                || feature.RouteSpan is not { } span)
            {
                // Chains only link consecutive indices, so features must already be listed in
                // traversal order.
                current = null;  // a dropped cell breaks the continuity
                continue;
            }

            // 1e-4 squared means ends within 0.01 of each other.
            var sameChain = current is not null
                && previous.ArenaIndex == feature.ArenaIndex
                && previous.Kind == feature.Kind
                && Vector2.DistanceSquared(previous.RouteSpan!.Value.B, span.A) < 1e-4f;
            if (!sameChain)
            {
                chains.Add(current = new List<int>());
            }

            current!.Add(index);
            previous = feature;
        }

        return chains;
    }

    /// <summary>
    /// True when the route endpoint <paramref name="point"/> lands, within
    /// its width plus a small margin, on a span of one of the OTHER chains in
    /// the same arena.
    /// </summary>
    private static bool JoinsAnotherChain(
        IReadOnlyList<ArenaTerrainFeature> features,
        List<List<int>> chains,
        List<int> own,
        Vector2 point)
    {
        // Endpoints are ARENA-LOCAL (see BuildChains): only a span written in
        // the SAME arena frame can coincide with this run's endpoint.
        var arena = features[own[0]].ArenaIndex;
        foreach (var other in chains)
        {
            if (ReferenceEquals(other, own))
            {
                continue;
            }

            foreach (var index in other)
            {
                var candidate = features[index];
                if (candidate.ArenaIndex != arena)
                {
                    // BuildChains never mixes arenas in one chain, so a wrong arena on the first
                    // member rules out the whole chain.
                    break;  // chains never mix arenas
                }

                var span = candidate.RouteSpan!.Value;
                var projected = RouteGeometry.Project(point, span);
                // Width is interpolated along the span. A point within width + 0.5 of the span
                // joins it.
                var width = span.WidthA + (span.WidthB - span.WidthA) * projected;
                if (Vector2.Distance(point, Vector2.Lerp(span.A, span.B, projected)) <= width + 0.5f)
                {
                    return true;
                }
            }
        }

        return false;
    }
}
