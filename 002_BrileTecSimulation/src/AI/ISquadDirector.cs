namespace BrileTec.Simulation.AI;

/// <summary>
/// Contract: a policy that influences squad behavior, separated (by the host) from the deterministic
/// real-time loop that drives bodies. A director decides purely on a bounded <see cref="SquadArenaSummary"/>
/// snapshot and returns ONLY values within SquadDoctrine's fixed action vocabulary — it never reaches
/// simulation state, targets, or damage directly, so it cannot break the engine no matter what its
/// policy does.
///
/// Staleness is the host's storage concern, not the interface's: a host may retain a decision and
/// re-apply it while it remains current, then route a refreshed decision through when the situation
/// meaningfully changes.
/// </summary>
public interface ISquadDirector
{
    /// <summary>Returns the procedural doctrine this squad should run for an arena summary. Must clamp/validate its own output — Neutral is always a safe fallback.</summary>
    SquadDoctrine Decide(in SquadArenaSummary summary);
}
