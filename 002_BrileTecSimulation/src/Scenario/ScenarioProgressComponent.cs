namespace BrileTec.Simulation.Scenario;

/// <summary>
/// Per-character scenario state the decision-point gates read. <see cref="Flags"/> mirrors the same string-keyed contract
/// <c>QuestResetPlanner</c> already resets per-quest and owner-wide, so a decision point's
/// <c>oncePerRun</c> flag and the quest-first-accepted single-fire persistence share one space.
/// </summary>
public sealed class ScenarioProgressComponent
{
    /// <summary>
    /// Flag names are case-sensitive.
    /// </summary>
    public HashSet<string> Flags { get; } = new(StringComparer.Ordinal);

    /// <summary>Server-only per-(point) last-open tick, for cooldown/once-per-player gates and
    /// server-time first-encounter journal flags - never loaded from or written to a
    /// completed-step clock value, so an offline browser replay stays impossible by construction.</summary>
    public Dictionary<int, int> LastFiredTick { get; } = new();

    /// <summary>
    /// After a reset, once-per-player points can fire again and cooldowns start fresh.
    /// </summary>
    public void Reset()
    {
        Flags.Clear();
        LastFiredTick.Clear();
    }
}
