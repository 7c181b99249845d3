/*
 * Immutable value record of a source entity applying a status effect to a target, with its
 * duration in ticks and its magnitude.
 */
using CombatCore.Status;

namespace BrileTec.Shared.Events;

public readonly record struct StatusEffectAppliedEvent(
    int TargetEntityId,
    int SourceEntityId,
    StatusEffectType EffectType,
    int DurationTicks,
    float Magnitude,
    int Tick
) : ISimulationEvent;
