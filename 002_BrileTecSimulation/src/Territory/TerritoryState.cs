/*
 * Byte-backed territory states, with Neutral as the zero default.
 */
namespace BrileTec.Simulation.Territory;

public enum TerritoryState : byte
{
    Neutral = 0,
    Claimed = 1,
    Contested = 2,
    Locked = 3
}
