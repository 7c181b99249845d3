/*
 * Base combat contract. Vitals and LastDamageSourceId are its only settable members, so
 * implementers must accept writes to them.
 */
using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.Core
{
    public interface ICombatEntity
    {
        int EntityId { get; }
        int TeamId { get; }
        bool IsAlive { get; }
        VitalsComponent Vitals { get; set; }
        CombatStatsComponent CombatStats { get; }
        int LastDamageSourceId { get; set; }
    }
}
