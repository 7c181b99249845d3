using System;

namespace BrileTec.Simulation.WorldLab;

// A clan brief is a clan's state at a tick: treasury, cover, shortages and losses, plus the
// default priority and the candidate priorities it may choose from.

public sealed record WorldLabClanBrief(
    int Tick,
    int ClanId,
    string Name,
    long Treasury,
    double Cover,
    int Shortages,
    long Losses,
    WorldLabPriority Default,
    WorldLabPriority[] Candidates);

// The clan's chosen priority from a boundary tick on, with the reason behind it.
public sealed record WorldLabClanPolicy(
    int BoundaryTick,
    WorldLabPriority Priority,
    string Reason,
    bool Assisted,
    bool DecisionRecorded = false)
{
    /// <summary>
    /// Defaults to an empty array rather than null, so a policy built without candidates can be
    /// enumerated safely.
    /// </summary>
    public WorldLabPriority[] Candidates { get; init; } = Array.Empty<WorldLabPriority>();
}
