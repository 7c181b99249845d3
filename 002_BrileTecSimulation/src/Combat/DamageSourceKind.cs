/*
 * Internal byte-backed kinds of damage source, with Unspecified at zero.
 */
namespace BrileTec.Simulation.Combat;

internal enum DamageSourceKind : byte
{
    Unspecified = 0,
    Player = 1,
    Creature = 2,
    Tower = 3
}
