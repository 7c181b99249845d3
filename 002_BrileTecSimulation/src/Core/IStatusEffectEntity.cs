/*
 * A positioned entity that also carries settable status effects and status tier slots.
 */
using CombatCore.Status;
using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.Core
{
    public interface IStatusEffectEntity : IPositionedEntity
    {
        StatusEffectComponent StatusEffects { get; set; }
        StatusTierSlots StatusTiers { get; set; }
    }
}
