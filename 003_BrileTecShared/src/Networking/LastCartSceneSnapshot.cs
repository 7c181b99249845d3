/*
 * Holds an immutable snapshot of cart scene state, with ten values fixed by the constructor and
 * the rest set only in an object initializer; two snapshots compare equal when every member
 * matches.
 */
using System.Numerics;

namespace BrileTec.Shared.Networking;

public sealed record LastCartSceneSnapshot(
    int Step,
    int CheckpointMask,
    int Push,
    Vector2 CartPosition,
    float CartYaw,
    float TravelDistance,
    bool Moving,
    Vector2 Target,
    LastCartTargetKind TargetKind,
    bool CompletionReady)
{
    /// <summary>
    /// Any init-only member left out of the initializer keeps its default, zero or the enum's zero
    /// value.
    /// </summary>
    public int NimEntityId { get; init; }
    public int ElbaEntityId { get; init; }
    public LastCartEscortPhase NimPhase { get; init; }
    public LastCartEscortPhase ElbaPhase { get; init; }
    public LastCartCargoPhase CargoPhase { get; init; }
    public LastCartDefensePhase DefensePhase { get; init; }
    public LastCartWaitReason WaitReason { get; init; }
    public Vector2 EndpointA { get; init; }
    public Vector2 EndpointB { get; init; }
    public byte EndpointsPlaced { get; init; }
}
