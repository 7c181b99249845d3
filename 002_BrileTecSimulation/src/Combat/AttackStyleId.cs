/*
 * Byte-backed attack style ids numbered 0 to 12, with the bow styles last.
 */
namespace BrileTec.Simulation.Combat;

public enum AttackStyleId : byte
{
    Slash = 0,
    Thrust = 1,
    Cleave = 2,
    Sweep = 3,
    Spin = 4,
    Pommel = 5,
    Standard = 6,
    Lunge = 7,
    Skewer = 8,
    Plunge = 9,
    BowShot = 10,
    BowPrecise = 11,
    BowRapid = 12
}
