using System.Numerics;

namespace BrileTec.Simulation.World;

/// <summary>
/// A target is reachable when it is in line of sight and the step towards a point
/// at reach distance from it is not blocked.
/// </summary>
public static class LastCartInteractionReachability
{
    public static bool IsClear(ArenaLayout arena, Vector3 player, Vector3 target)
    {
        var away = player - target;
        away.Y = 0f;
        var distance = away.Length();
        // The check steps towards a point 2.2 units from the target; when already within 2.2, the
        // player's own position is used, so only line of sight matters.
        var selected = distance > 2.2f
            ? target + away / distance * 2.2f
            : player;
        return WallCollisionHelper.HasLineOfSight(arena, player.X, player.Z, target.X, target.Z)
            && !WorldObjectCollision.IsMovementBlocked(arena, 0, player, selected, 0.55f, 3f);
    }
}
