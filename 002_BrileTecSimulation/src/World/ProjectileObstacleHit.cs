namespace BrileTec.Simulation.World;

/// <summary>
/// ObjectPlacementId is 0 when a hit is created without one.
/// </summary>
public readonly record struct ProjectileObstacleHit(
    float EntryT,
    System.Numerics.Vector3 SurfacePosition,
    System.Numerics.Vector3 Normal,
    int ObjectPlacementId = 0)
{
    /// <summary>
    /// Placement id of a terrain contact (the flight met the ground, or high ground seen from
    /// below). It is negative, so no placed object takes damage from it.
    /// </summary>
    public const int RoofFromBelow = -1;
}
