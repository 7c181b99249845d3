namespace BrileTec.Simulation.Scenario;

/// <summary>
/// Per-character open-dialog latch. The account-owned character is the stable scenario
/// identity (docs/persistence-and-save-recovery.md's "authenticated owner plus stable
/// character identifier" wording is kept honest only if scenario state lives here on the
/// character, not duplicated on the account).
/// </summary>
public sealed class PlayerDialogComponent
{
    /// <summary>0 = no open dialog, otherwise the open DecisionPointDefinition's Id.</summary>
    public int ActiveDecisionPointId { get; set; }

    /// <summary>
    /// Monotonic per-player counter, bumped on every open, so a reply to a dialog that has
    /// since been replaced can't be mis-applied to the wrong prompt - the reply carries the
    /// instance it was produced for, and <see cref="DecisionPointSystem.TryChoose"/> rejects
    /// one that no longer matches.
    /// </summary>
    public int DialogInstanceId { get; set; }

    /// <summary>
    /// Tick of the most recent open. TTL expiry and remaining time are both measured from it.
    /// </summary>
    public int OpenedTick { get; set; }

    /// <summary>Server-only identity of the authored content used to open the active prompt.
    /// The static revision is emitted; the generation never crosses the wire.</summary>
    public string ContentRevision { get; set; } = string.Empty;
    /// <summary>
    /// Compared with the catalog generation in TryChoose. A mismatch closes the prompt unanswered.
    /// </summary>
    public int ContentGeneration { get; set; }

    public bool IsOpen => ActiveDecisionPointId != 0;

    /// <summary>
    /// Close resets only the point id. The instance counter keeps counting, and the old stamps
    /// remain until the next open.
    /// </summary>
    public void Close() => ActiveDecisionPointId = 0;
}
