using CombatCore.Status;

namespace BrileTec.Shared.Events;

/// <summary>
/// Emitted when a status effect is applied to an entity.
/// </summary>
public readonly record struct StatusEffectAppliedEvent(
    int TargetEntityId,
    int SourceEntityId,
    StatusEffectType EffectType,
    int DurationTicks,
    float Magnitude,
    int Tick) : ISimulationEvent;
