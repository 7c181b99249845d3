/*
 * Quest mark kinds with fixed values 0 to 4; an unset mark is Available.
 */
namespace BrileTec.Shared.UI;

public enum QuestMarkKind
{
    Available = 0,
    InProgress = 1,
    TurnIn = 2,
    Vendor = 3,
    Done = 4,
}
