/*
 * Bit flags in a byte, so one value can record several squad facts at once.
 */
using System;

namespace BrileTec.Simulation.AI;

[Flags]
public enum SquadFact : byte
{
    None = 0,
    HasTarget = 1 << 0,
    TargetInRange = 1 << 1,
    SquadHurt = 1 << 2,
    SquadLarge = 1 << 3
}
