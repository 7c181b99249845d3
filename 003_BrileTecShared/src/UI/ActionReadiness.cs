/*
 * Byte readiness states for an action, where Unknown = 0 is the default value.
 */
namespace BrileTec.Shared.UI;

public enum ActionReadiness : byte
{
    Unknown,
    Ready,
    Blocked,
    TargetRequired
}
