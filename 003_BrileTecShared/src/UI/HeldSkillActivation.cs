/*
 * Byte enums describing a held skill activation: its shape, its input source, the confirm result,
 * why it ended, and its phase. Each starts at a zero default.
 */
namespace BrileTec.Shared.UI;

public enum HeldSkillShape : byte
{
    Self,
    Direction,
    Area,
    Channel
}

public enum HeldSkillSource : byte
{
    Key,
    Wheel
}

public enum HeldSkillConfirm : byte
{
    None,
    Fire,
    Wait,
    Expired
}

public enum HeldSkillEndReason : byte
{
    None,
    Completed,
    Discarded,
    Rejected,
    TimedOut,
    Superseded,
    Reset
}

public enum HeldSkillPhase : byte
{
    None,
    Selecting,
    Committed,
    Casting,
    Ending
}
