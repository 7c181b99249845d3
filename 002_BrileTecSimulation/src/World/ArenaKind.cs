/*
 * Byte-backed arena kinds, with Grid as the zero default.
 */
namespace BrileTec.Simulation.World;

public enum ArenaKind : byte
{
    Grid,
    SpecialRegion
}
