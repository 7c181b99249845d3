using System.Numerics;

namespace BrileTec.Simulation.AI;

/// <summary>
/// Per-agent combat attention state:
/// Unaware -> Alerted (a new or unconfirmed target) -> Engaged (the same
/// target was observed again while in detection range).
/// </summary>
public enum CombatAwareness
{
    Unaware,
    Alerted,
    Engaged,
    Searching,
    Disengaged,
}

/// <summary>
/// Last-known combat sighting of an agent's current chase target, in
/// simulation coordinates (the same space as AIAgentState).
/// </summary>
public sealed class CombatPerception
{
    /// <summary>Practical awareness tier — see <see cref="CombatAwareness"/>.</summary>
    public CombatAwareness Awareness;

    public int TargetId;
    public Vector3 LastKnownPosition;
    /// <summary>
    /// -1 means never observed; tick 0 is a real observation.
    /// </summary>
    public int ObservedTick = -1;

    /// <summary>Tick of the last alert sighting (-1 = never alerted).</summary>
    public int LastAlertTick = -1;

    /// <summary>
    /// Records a sighting of the chase target. Re-acquiring the SAME
    /// previously-observed target on a later tick while it is seen upgrades the
    /// agent to Engaged; anything else leaves it Alerted.
    /// </summary>
    public void Record(int targetId, Vector3 position, int tick, bool seen)
    {
        // Engaged needs a seen sighting of the same target on a strictly later tick than the last
        // one. A repeat on the same tick, an unseen report or a target switch gives Alerted.
        Awareness = seen && TargetId == targetId && ObservedTick >= 0 && tick > ObservedTick
            ? CombatAwareness.Engaged
            : CombatAwareness.Alerted;
        TargetId = targetId;
        LastKnownPosition = position;
        // Position and tick update even when the target was not seen.
        ObservedTick = tick;
    }
}
