/*
 * Immutable node with integer X and Z and floats G and F; comparison uses F alone, so nodes with
 * equal F tie whatever their position.
 */
using System;

namespace BrileTec.Simulation.World;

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

    public int CompareTo(PathNode other) => F.CompareTo(other.F);
}
