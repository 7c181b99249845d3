/*
 * Int enums for a placed world object's intact state, its slope policy and its collider shape.
 */
using System.Numerics;

namespace BrileTec.Shared.WorldObjects;

public enum ObjectIntactState
{
    Intact,
    Broken
}

public enum ObjectSlopePolicy
{
    Upright,
    AlignToSurface
}

public enum ObjectColliderShape
{
    Box,
    Cylinder
}
