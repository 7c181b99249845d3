/*
 * Immutable value holding a wall corner's ground-plane position, its orientation angle and its
 * WallCornerType, all set once by the constructor.
 */
using System.Numerics;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

public readonly struct WallCorner
{
    public readonly float WorldX;
    public readonly float WorldZ;
    public readonly float OrientationAngle;
    public readonly WallCornerType Type;

    public WallCorner(float worldX, float worldZ, float orientationAngle, WallCornerType type)
    {
        WorldX = worldX;
        WorldZ = worldZ;
        OrientationAngle = orientationAngle;
        Type = type;
    }
}
