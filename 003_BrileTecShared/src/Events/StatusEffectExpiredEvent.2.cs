/*
 * Immutable value record of a status effect ending on its target at a given tick.
 */
using CombatCore.Status;

namespace BrileTec.Shared.Events;

public readonly record struct StatusEffectExpiredEvent(
    int TargetEntityId,
    StatusEffectType EffectType,
    int Tick
) : ISimulationEvent;
