/*
 * Byte-backed line-of-sight modes for the build environment, with None at zero.
 */
namespace BrileTec.Simulation.Building;

public enum BuildEnvironmentLosMode : byte
{
    None = 0,
    Wall = 1,
    Ceiling = 2
}
