/*
 * Byte-backed attack kinds: none, melee or ranged.
 */
namespace BrileTec.Simulation.Combat;

public enum AttackSpecKind : byte
{
    None = 0,
    Melee = 1,
    Ranged = 2
}
