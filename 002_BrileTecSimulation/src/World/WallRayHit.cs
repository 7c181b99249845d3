using System.Numerics;

namespace BrileTec.Simulation.World;

/// <summary>First-occluder result independent of Stride and of any room-grid.</summary>
public readonly record struct WallRayHit(
    float Fraction, Vector2 Point, Vector2 Normal, int WallId, bool StartedInside);
