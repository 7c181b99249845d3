namespace BrileTec.Simulation.Placement;

using System.Collections.Generic;

/// <summary>
/// Read-only snapshot of arena state handed to a placement policy.
/// No references to internal simulation objects escape.
/// </summary>
public sealed class PlacementContext
{
    /// <summary>Arena the policy would choose absent any load consideration, or -1 when none.</summary>
    public int PreferredArena { get; init; } = -1;

    /// <summary>Total number of simulation arenas (indices 0..ArenaCount-1).</summary>
    public required int ArenaCount { get; init; }

    /// <summary>Current live population per arena; length equals <see cref="ArenaCount"/>.</summary>
    public required IReadOnlyList<int> ArenaPopulations { get; init; }

    /// <summary>
    /// Membership eligibility per arena; length equals <see cref="ArenaCount"/>.
    /// True when the player may be placed in that arena.
    /// </summary>
    public required IReadOnlyList<bool> ArenaEligible { get; init; }

    /// <summary>Current or planned arena of a co-op party member, or -1 when none.</summary>
    public int PartyArena { get; init; } = -1;

    /// <summary>Ceiling applied to selection; <c>int.MaxValue</c> means unlimited.</summary>
    public int SoftCapPerArena { get; init; } = int.MaxValue;

    /// <summary>The player being placed.</summary>
    public required int PlayerId { get; init; }
}
