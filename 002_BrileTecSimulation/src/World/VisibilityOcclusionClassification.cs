namespace BrileTec.Simulation.World;

/// <summary>
/// Server-authoritative gameplay visibility decision for one remote combatant.
/// </summary>
public enum VisibilityOcclusionClassification : byte
{
    /// <summary>Suppress target identity and acquisition for the whole viewing interval.</summary>
    Hidden = 0,
    /// <summary>Expose the combatant as gameplay-visible and with the partial presentation cue.</summary>
    PartiallyVisible = 1,
    /// <summary>Expose the cover-visible combatant with no partial cue.</summary>
    Visible = 2
}
