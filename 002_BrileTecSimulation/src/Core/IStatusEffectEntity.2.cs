/*
 * Positioned entity that also exposes a settable status effect component.
 */
using CombatCore.Status;
using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.Core;

public interface IStatusEffectEntity : IPositionedEntity
{
    StatusEffectComponent StatusEffects { get; set; }
}
