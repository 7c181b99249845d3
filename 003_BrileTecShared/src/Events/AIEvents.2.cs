/*
 * Immutable event records for an AI entity's state, target, attack, position and path changes,
 * each stamped with its simulation tick and marked as ISimulationEvent.
 */
namespace BrileTec.Shared.Events;

using BrileTec.Shared.AI;
using System.Numerics;

public readonly record struct AIStateChangedEvent(
    int EntityId,
    AIState PreviousState,
    AIState NewState,
    Vector3 FacingDirection,
    int Tick
) : ISimulationEvent;

public readonly record struct AITargetChangedEvent(
    int EntityId,
    int PreviousTargetId,
    int NewTargetId,
    int Tick
) : ISimulationEvent;

public readonly record struct AIAttackEvent(
    int EntityId,
    int TargetId,
    Vector3 AttackDirection,
    int WeaponTemplateId,
    int Tick,
    int DurationTicks
) : ISimulationEvent;

public readonly record struct AIPositionUpdatedEvent(
    int EntityId,
    Vector3 Position,
    int Tick
) : ISimulationEvent;

/// <summary>
/// Record equality compares Path by array reference, and its elements stay mutable despite the
/// readonly struct.
/// </summary>
public readonly record struct AIPathUpdatedEvent(
    int EntityId,
    Vector3[] Path,
    int Tick
) : ISimulationEvent;
