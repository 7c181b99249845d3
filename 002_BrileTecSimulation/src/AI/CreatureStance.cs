/*
 * Byte-backed stances a creature can take, with Commit as zero.
 */
namespace BrileTec.Simulation.AI;

public enum CreatureStance : byte
{
    Commit = 0,
    FightingRetreat = 1,
    Flee = 2,
    DesperateAllIn = 3
}
