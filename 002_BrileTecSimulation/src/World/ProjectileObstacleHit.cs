namespace BrileTec.Simulation.World;

/// <summary>
/// ObjectPlacementId is 0 when a hit is created without one.
/// </summary>
public readonly record struct ProjectileObstacleHit(
    float EntryT,
    System.Numerics.Vector3 SurfacePosition,
    System.Numerics.Vector3 Normal,
    int ObjectPlacementId = 0);
