/*
 * Immutable events that the simulation raises when an AI entity changes state, changes target or
 * attacks. Each one implements ISimulationEvent and carries the tick it happened on.
 */
using System.Numerics;
using BrileTec.Shared.AI;

namespace BrileTec.Shared.Events;

public readonly record struct AIStateChangedEvent(
    int EntityId,
    AIState PreviousState,
    AIState NewState,
    Vector3 FacingDirection,
    int Tick) : ISimulationEvent;

public readonly record struct AITargetChangedEvent(
    int EntityId,
    int PreviousTargetId,
    int NewTargetId,
    int Tick) : ISimulationEvent;

public readonly record struct AIAttackEvent(
    int EntityId,
    int TargetId,
    Vector3 AttackDirection,
    int WeaponTemplateId,
    int Tick,
    int DurationTicks) : ISimulationEvent;
