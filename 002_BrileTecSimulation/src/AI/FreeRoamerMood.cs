/*
 * Byte-backed moods for free-roaming creatures, with Wander as zero.
 */
namespace BrileTec.Simulation.AI;

public enum FreeRoamerMood : byte
{
    Wander = 0,
    Curious = 1,
    Aggressive = 2,
    Fleeing = 3
}
