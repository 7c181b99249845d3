/*
 * Holds a player's handover mode and a short note; Validate rejects bad values by throwing.
 */
namespace BrileTec.Shared.Automation;
public sealed record PlayerHandoverPreferences {
    public const int MaximumNoteLength = 200;

    public PlayerHandoverMode Mode { get; init; } = PlayerHandoverMode.Balanced;
    public string Note { get; init; } = "";
    public void Validate() {
        // A null note or one over 200 characters fails here; the loop then rejects any control
        // character, including newlines and tabs.
        if (!Enum.IsDefined(Mode) || Note is null || Note.Length > MaximumNoteLength) throw new ArgumentException("Invalid player handover preferences.");
        foreach (char c in Note) if (char.IsControl(c)) throw new ArgumentException("The handover note must be one line.");
    }
}
