/*
 * Byte-backed reasons a dialog command can fail, with None at zero as the default.
 */
namespace BrileTec.Simulation.Scenario
{
    public enum DialogCommandFailure : byte
    {
        None = 0,
        PlayerNotReady = 1,
        NoActiveDialog = 2,
        StaleDialogInstance = 3,
        DecisionPointNotFound = 4,
        OptionNotFound = 5,
        OptionDisabled = 6,
        NotDismissable = 7,
        ChainBroken = 8,
        EffectsUnavailable = 9,
        ContentChanged = 10,
    }
}
