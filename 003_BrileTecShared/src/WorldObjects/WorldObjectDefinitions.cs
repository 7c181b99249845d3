/*
 * Enums for a world object's slope policy, intact state and collider shape.
 */
namespace BrileTec.Shared.WorldObjects;

public enum ObjectSlopePolicy
{
    Upright = 0,
    AlignToSurface = 1
}

public enum ObjectIntactState
{
    Intact = 0,
    Broken = 1
}

public enum ObjectColliderShape
{
    Box = 0,
    Cylinder = 1
}
