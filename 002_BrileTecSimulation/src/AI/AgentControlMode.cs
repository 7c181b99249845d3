/*
 * Byte-backed modes for directing an agent, with None as the zero default.
 */
namespace BrileTec.Simulation.AI;

public enum AgentControlMode : byte
{
    None = 0,
    Hold = 1,
    MoveTo = 2,
    AttackTarget = 3,
    Follow = 4,
    Steer = 5,
    AttackNow = 6
}
