/*
 * Gives fixed enemy lists for scripted encounter steps and finds entry points for them on a ring
 * around a goal. A candidate must lie 25 to 40 units from the player, be a valid spawn position
 * clear of forest scenery, and have a path whose last point is within 2 units of the goal.
 * TryResolveEntry places one slot, while TryResolvePair uses one shared angle for two goals. Both
 * fail on a null grid or when all 32 candidates are rejected.
 */
using System.Numerics;
using BrileTec.Shared.Navigation;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.World;

internal static class LastCartEncounterPlan
{
    internal const int Recruit = 71;
    internal const int Archer = 72;
    internal const int Leader = 73;

    private static readonly IntroEnemySlot[] First = [new(Recruit, 0)];
    private static readonly IntroEnemySlot[] Pair = [new(Recruit, 0), new(Recruit, 0), new(Recruit, 0)];
    /// <summary>
    /// Two recruits at once, then one at a delay of 6 and one at a delay of 12.
    /// </summary>
    private static readonly IntroEnemySlot[] Ambush =
    [
        new(Recruit, 0), new(Recruit, 0), new(Recruit, 6), new(Recruit, 12)
    ];
    private static readonly IntroEnemySlot[] Final =
    [
        new(Leader, 0, true), new(Archer, 0), new(Recruit, 0)
    ];

    /// <summary>
    /// Steps other than 2, 4, 5 and 9 get an empty list. The listed steps return the same static
    /// arrays on every call.
    /// </summary>
    internal static IReadOnlyList<IntroEnemySlot> Slots(int step) => step switch
    {
        2 => First,
        4 => Pair,
        5 => Ambush,
        9 => Final,
        _ => []
    };

    internal static bool TryResolveEntry(SimulationContext context, PlayerState player, Vector3 goal, int slot,
        out Vector3 entry)
    {
        entry = default;
        var grid = context.NavigationGrid;
        if (grid is null)
        {
            return false;
        }

        for (var i = 0; i < 32; i++)
        {
            // Slots 0 and 1 start the sweep at angle index 0. Slot 3, for example, starts at 21,
            // about two thirds of a turn, so later slots try other directions first.
            var step = i + (slot < 2 ? 0 : slot * 7);
            var angle = step * MathF.PI * 2f / 32f;
            // Radius cycles through 28, 32 and 36 as i goes 0, 1, 2.
            var radius = 28f + (i % 3) * 4f;
            var candidate = goal + new Vector3(MathF.Cos(angle) * radius, 0, MathF.Sin(angle) * radius);
            if (slot == 1)
            {
                // Slot 1 moves 2 units along the ring's tangent so it does not share slot 0's
                // point.
                candidate += new Vector3(-MathF.Sin(angle) * 2f, 0, MathF.Cos(angle) * 2f);
            }

            var distance = Vector2.Distance(new Vector2(player.X, player.Y), new Vector2(candidate.X, candidate.Z));
            if (distance is < 25f or > 40f || !grid.IsValidSpawnPosition(candidate.X, candidate.Z)
                || !LastCartForestLayout.IsClear(candidate.X, candidate.Z, 0.35f))
            {
                continue;
            }

            var route = grid.FindPath(candidate, goal, 2500);
            // A last waypoint more than 2 units from the goal (squared distance over 4) means the
            // path falls short, so the candidate is dropped.
            if (route.Count == 0 || Vector3.DistanceSquared(route[^1], goal) > 4f)
            {
                continue;
            }

            entry = candidate;
            return true;
        }

        return false;
    }

    internal static bool TryResolvePair(SimulationContext context, PlayerState player,
        Vector3 firstGoal, Vector3 secondGoal, out Vector3? first, out Vector3? second)
    {
        second = first = default;
        var grid = context.NavigationGrid;

        bool Valid(Vector3 point, Vector3 goal)
        {
            var distance = Vector2.Distance(new Vector2(player.X, player.Y), new Vector2(point.X, point.Z));
            if (distance is < 25f or > 40f || !grid.IsValidSpawnPosition(point.X, point.Z)
                || !LastCartForestLayout.IsClear(point.X, point.Z, 0.35f))
            {
                return false;
            }
            var route = grid.FindPath(point, goal, 2500);
            return route.Count > 0 && Vector3.DistanceSquared(route[^1], goal) <= 4f;
        }

        if (grid is null)
        {
            return false;
        }

        for (var i = 0; i < 32; i++)
        {
            var angle = i * MathF.PI * 2f / 32f;
            var radius = 28f + (i % 3) * 4f;
            var offset = new Vector3(MathF.Cos(angle) * radius, 0, MathF.Sin(angle) * radius);
            var firstEntry = firstGoal + offset;
            var secondEntry = secondGoal + offset + new Vector3(-MathF.Sin(angle) * 2f, 0, MathF.Cos(angle) * 2f);
            // Both entries must pass on the same angle; otherwise the next angle is tried for the
            // pair.
            if (!Valid(firstEntry, firstGoal) || !Valid(secondEntry, secondGoal))
            {
                continue;
            }

            first = firstEntry;
            second = secondEntry;
            return true;
        }

        return false;
    }
}
