namespace BrileTec.Shared.Networking;

/// <summary>A single selectable option offered by an open dialogue (Option metadata).</summary>
/// <param name="OptionId">The dialogue-prefix-specific option id; also the <c>c_option</c> payload (LEB128).</param>
/// <param name="Label">Localized option label shown to the player (LUF-ALP-003-A §5.1).</param>
/// <param name="Enabled">
/// The server-authoritative gate: <c>true</c> when the option may be selected now
/// (LUF-ALP-003-A §5.1) — play the <c>Mouse_Cursor_004</c> pointer cue on hover — else disabled
/// (<c>false</c>), play the <c>Error_Sound_001</c> error cue on hover. Beyond distinguishing
/// enabled from disabled, a publish must not infer any finer single-reason gating semantic.
/// </param>
/// <param name="Consequential">
/// Metadata flag: picking this option always leaves the dialogue (applies a quest outcome, sells,
/// equips, or walks away) rather than branching into another page (LUF-ALP-003-A §5.1). The client
/// appends the trailing <c>\n</c> on click and leaves the root dialogue panel; non-consequential
/// options stay as a player reply. Additive editor metadata — default <c>false</c>.
/// </param>
public sealed record DialogOptionEntry(
    int OptionId,
    string Label,
    bool Enabled,
    bool Consequential = false);
