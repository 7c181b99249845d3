/*
 * Combat entity with a planar position, a radius, an arena index, a spawn flag and its current
 * attack state.
 */
using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.Core;

public interface IPositionedEntity : ICombatEntity
{
    float X { get; set; }
    float WorldZ { get; set; }
    float Radius { get; }
    int ArenaIndex { get; set; }
    bool IsSpawned { get; set; }
    AttackStateComponent AttackPhase { get; set; }
}
