/*
 * Byte-backed squad tactics, with Advance as the zero default.
 */
namespace BrileTec.Simulation.AI;

public enum SquadTactic : byte
{
    Advance = 0,
    Surround = 1,
    FocusFire = 2,
    RetreatRegroup = 3
}
