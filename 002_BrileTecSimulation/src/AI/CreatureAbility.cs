/*
 * Bit flags in a ushort, so one creature value can hold several abilities at once.
 */
using System;

namespace BrileTec.Simulation.AI;

[Flags]
public enum CreatureAbility : ushort
{
    None = 0,
    ChargeDash = 1 << 0,
    KnockbackShove = 1 << 1,
    BackStep = 1 << 2,
    FrenzyOnLowHP = 1 << 3,
    StunOnHit = 1 << 4
}
