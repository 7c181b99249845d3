/*
 * A combat entity with planar X and WorldZ, arena index, spawn flag and attack phase state, all
 * settable except Radius.
 */
using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.Core
{
    public interface IPositionedEntity : ICombatEntity
    {
        float X { get; set; }
        float WorldZ { get; set; }
        float Radius { get; }
        int ArenaIndex { get; set; }
        bool IsSpawned { get; set; }
        AttackStateComponent AttackPhase { get; set; }
    }
}
