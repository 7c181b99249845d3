/*
 * Captures one physics body's observed scene state next to the state expected of it, so that a
 * single property can flag bodies that still collide when they should not.
 */
using Stride.Core.Mathematics;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Movement;

public readonly record struct PhysicsSceneBodyDiagnostic(
    int Id,
    PhysicsBodyKind Kind,
    string Name,
    float X,
    float Y,
    float Z,
    string BodyType,
    string ShapeKind,
    float YawRadians,
    float Radius,
    float Length,
    float SizeX,
    float SizeY,
    float SizeZ,
    bool HasRigidbody,
    bool RigidbodyEnabled,
    bool Tracked,
    bool LogicalExists,
    bool LogicalAlive,
    bool LogicalSpawned,
    int CollisionGroup,
    int CollisionMask,
    int ExpectedGroup,
    int ExpectedMask,
    bool FilterMismatch,
    bool TrackedInstanceMismatch,
    bool InArenaBodyList,
    bool MatchesExpectedStaticBody,
    bool IsUnexpectedColliding)
{
    /// <summary>
    /// Only an enabled rigidbody with a nonzero mask can be stale. Then any mismatch flag, a
    /// lifecycle kind not tracked, existing, alive and spawned, an unlisted or mismatched arena
    /// static, or an Unknown kind marks it.
    /// </summary>
    public bool IsStaleColliding =>
        HasRigidbody &&
        RigidbodyEnabled &&
        CollisionMask != 0 &&
        (IsUnexpectedColliding ||
         FilterMismatch ||
         TrackedInstanceMismatch ||
         (PhysicsBodyAudit.HasLogicalLifecycle(Kind) && !(Tracked && LogicalExists && LogicalAlive && LogicalSpawned)) ||
         (PhysicsBodyAudit.IsArenaStaticKind(Kind) && !(InArenaBodyList && MatchesExpectedStaticBody)) ||
         Kind == PhysicsBodyKind.Unknown);
}
