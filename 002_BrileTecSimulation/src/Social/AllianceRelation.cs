/*
 * Byte-backed relations between alliances, with Neutral as the zero default.
 */
namespace BrileTec.Simulation.Social;

public enum AllianceRelation : byte
{
    Neutral = 0,
    Allied = 1,
    Pact = 2,
    AtWar = 3
}
