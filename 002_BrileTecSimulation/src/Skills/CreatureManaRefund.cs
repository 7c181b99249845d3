/*
 * Holds a spent amount, an expiry tick and a set of target ids.
 */
using System.Collections.Generic;

namespace BrileTec.Simulation.Skills;

public sealed class CreatureManaRefund
{
    public float Spent { get; init; }
    public int ExpiryTick { get; init; }
    public HashSet<long> Targets { get; } = new();
}
