namespace BrileTec.Simulation.AI;

/// <summary>
/// The degenerate <see cref="ISquadDirector"/>: always the do-nothing default
/// (<see cref="SquadDoctrine.Neutral"/>). Being stateless, one shared instance is safe to
/// hand to any number of arenas.
/// </summary>
public sealed class NeutralSquadDirector : ISquadDirector
{
    /// <summary>Shared instance for callers that want "no director" without allocating one.</summary>
    public static readonly NeutralSquadDirector Instance = new();

    /// <summary>
    /// Ignores the summary entirely, so the result is the same for every arena and call.
    /// </summary>
    public SquadDoctrine Decide(in SquadArenaSummary summary) => SquadDoctrine.Neutral;
}
