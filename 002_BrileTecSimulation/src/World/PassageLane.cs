/*
 * Byte-backed passage lanes, with Main as the zero default.
 */
using System.Numerics;

namespace BrileTec.Simulation.World;

public enum PassageLane : byte
{
    Main,
    Trail
}
