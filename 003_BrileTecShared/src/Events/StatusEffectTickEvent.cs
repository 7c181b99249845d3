using CombatCore.Status;

namespace BrileTec.Shared.Events;

/// <summary>
/// Emitted when a damage-over-time tick occurs.
/// </summary>
public readonly record struct StatusEffectTickEvent(
    int TargetEntityId,
    StatusEffectType EffectType,
    float DamageDealt,
    int RemainingTicks,
    int Tick) : ISimulationEvent;
