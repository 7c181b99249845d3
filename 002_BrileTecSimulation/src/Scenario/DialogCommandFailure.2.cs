/*
 * Byte-backed reasons a dialog command can fail, with None as the zero default.
 */
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.Scenario;

public enum DialogCommandFailure : byte
{
    None = 0,
    PlayerNotReady,
    NoActiveDialog,
    StaleDialogInstance,
    DecisionPointNotFound,
    OptionNotFound,
    OptionDisabled,
    NotDismissable,
    ChainBroken
}
