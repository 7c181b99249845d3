/*
 * Byte-backed ids for special abilities, with None as zero.
 */
namespace BrileTec.Simulation.AI;

public enum SpecialAbilityId : byte
{
    None = 0,
    GroundSlam = 1
}
