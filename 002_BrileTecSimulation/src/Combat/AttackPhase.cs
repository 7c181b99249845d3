/*
 * Byte-backed attack phases, with Steady as the zero default.
 */
namespace BrileTec.Simulation.Combat;

public enum AttackPhase : byte
{
    Steady = 0,
    Preparing = 1,
    Strike = 2,
    Recovery = 3,
    Repositioning = 4
}
