using System;

namespace BrileTec.Simulation.World;

/// <summary>
/// A grid cell queued during a path search, ordered by its total estimated cost.
/// </summary>
internal readonly struct PathNode : IComparable<PathNode>
{
    public readonly int X;
    public readonly int Z;
    public readonly float G;
    public readonly float F;

    public PathNode(int x, int z, float g, float f)
    {
        X = x;
        Z = z;
        G = g;
        F = f;
    }

    /// <summary>
    /// Only F is compared, so nodes with equal F rank equal regardless of G or position.
    /// </summary>
    public int CompareTo(PathNode other) => F.CompareTo(other.F);
}
