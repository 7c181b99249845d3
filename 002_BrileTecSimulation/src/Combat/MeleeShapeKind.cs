/*
 * Byte-backed kinds of melee hit shape, with Capsule as the zero default.
 */
namespace BrileTec.Simulation.Combat;

public enum MeleeShapeKind : byte
{
    Capsule = 0,
    Wedge = 1,
    Trapezoid = 2,
    Radial = 3
}
