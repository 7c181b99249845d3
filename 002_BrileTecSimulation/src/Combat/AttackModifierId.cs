/*
 * Byte-backed ids for attack modifiers, with None as zero.
 */
namespace BrileTec.Simulation.Combat;

public enum AttackModifierId : byte
{
    None = 0,
    FastSplash = 1,
    SlowAOE = 2
}
