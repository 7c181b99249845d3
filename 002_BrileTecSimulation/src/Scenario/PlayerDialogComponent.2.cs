namespace BrileTec.Simulation.Scenario;

/// <summary>
/// Per-player dialog state. At most one dialog is open per player.
/// </summary>
public sealed class PlayerDialogComponent
{
    /// <summary>0 = no dialog open.</summary>
    public int ActiveDecisionPointId { get; set; }

    /// <summary>
    /// Increases with every dialog opened for the player; a choice must carry the
    /// current value to be accepted.
    /// </summary>
    public int DialogInstanceId { get; set; }

    /// <summary>Simulation tick the open dialog appeared on (TTL clock).</summary>
    public int OpenedTick { get; set; }

    /// <summary>
    /// Decision point ids must be nonzero, because 0 means no dialog is open.
    /// </summary>
    public bool IsOpen => ActiveDecisionPointId != 0;

    public void Close() => ActiveDecisionPointId = 0;
}
