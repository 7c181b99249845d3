/*
 * Byte-backed projectile flight kinds, with Homing as the zero default.
 */
namespace BrileTec.Simulation.Building;

public enum ProjectileType : byte
{
    Homing = 0,
    Straight = 1,
    AOE = 2,
    Piercing = 3
}
