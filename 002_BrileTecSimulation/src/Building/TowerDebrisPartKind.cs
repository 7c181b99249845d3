/*
 * Byte-backed kinds of tower debris part, numbered implicitly from zero.
 */
namespace BrileTec.Simulation.Building;

public enum TowerDebrisPartKind : byte
{
    Base,
    Stem,
    Head,
    Weapon
}
