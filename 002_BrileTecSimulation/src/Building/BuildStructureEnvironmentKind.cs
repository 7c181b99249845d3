/*
 * Byte-backed enclosure kinds for built structures, with None at zero.
 */
namespace BrileTec.Simulation.Building;

public enum BuildStructureEnvironmentKind : byte
{
    None = 0,
    PartialEnclosure = 1,
    ClosedEnclosure = 2
}
