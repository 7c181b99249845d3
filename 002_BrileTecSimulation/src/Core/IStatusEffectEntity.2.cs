using CombatCore.Status;

namespace BrileTec.Simulation.Core;

/// <summary>
/// Positioned entity that carries status effects.
/// </summary>
public interface IStatusEffectEntity : IPositionedEntity
{
    StatusEffectComponent StatusEffects { get; set; }
}
