namespace CombatCore.Status;

/// <summary>
/// How a new application meets an effect of the same type already on the target.
/// </summary>
public enum StatusEffectStackMode : byte
{
    Refresh = 0,
    Replace = 1,
    Extend = 2,
    Stack = 3,
    RefreshSharedDuration = 4,

    Stackable = Stack,
}
