/*
 * Immutable value record of one tick of a status effect on a target, with damage dealt and ticks
 * remaining.
 */
using CombatCore.Status;

namespace BrileTec.Shared.Events;

public readonly record struct StatusEffectTickEvent(
    int TargetEntityId,
    StatusEffectType EffectType,
    float DamageDealt,
    int RemainingTicks,
    int Tick
) : ISimulationEvent;
