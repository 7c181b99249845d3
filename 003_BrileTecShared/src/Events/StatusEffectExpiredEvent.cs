using CombatCore.Status;

namespace BrileTec.Shared.Events;

/// <summary>
/// Emitted when a status effect expires on an entity.
/// </summary>
public readonly record struct StatusEffectExpiredEvent(
    int TargetEntityId,
    StatusEffectType EffectType,
    int Tick) : ISimulationEvent;
