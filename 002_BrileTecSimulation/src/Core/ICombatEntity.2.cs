/*
 * Minimal combat contract: identity, team, alive flag, settable vitals, combat stats and the id of
 * the last damage source.
 */
using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.Core;

public interface ICombatEntity
{
    int EntityId { get; }
    int TeamId { get; }
    bool IsAlive { get; }
    VitalsComponent Vitals { get; set; }
    CombatStatsComponent CombatStats { get; }
    int LastDamageSourceId { get; set; }
}
