/*
 * Four UI enums whose members carry explicit numbers, so reordering or inserting members leaves
 * every existing member's number unchanged.
 */
namespace BrileTec.Shared.UI;

public enum UIButtonTone
{
    Neutral = 0,
    Accent = 1,
    Success = 2,
    Warning = 3,
    Danger = 4,
    Subtle = 5,
}

public enum UIState
{
    Neutral = 0,
    Stable = 1,
    Warning = 2,
    Danger = 3,
    Enemy = 4,
    Crit = 5,
}

public enum UIWindowHeaderStyle
{
    Decorated = 0,
    Simple = 1,
}

public enum UIWindowPresentationCategory
{
    StandardWindow = 0,
    StaticWindow = 1,
    PlayerWindow = 2,
    ToolWindow = 3,
    BareWindow = 4,
}
