/*
 * Immutable value record of a status effect taken off a target, including which entity removed it.
 */
using CombatCore.Status;

namespace BrileTec.Shared.Events;

public readonly record struct StatusEffectRemovedEvent(
    int TargetEntityId,
    StatusEffectType EffectType,
    int RemovedByEntityId,
    int Tick
) : ISimulationEvent;
