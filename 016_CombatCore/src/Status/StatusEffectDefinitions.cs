namespace CombatCore.Status;

public static class StatusEffectDefinitions
{
    /// <summary>
    /// A burn lasts 150 ticks and deals damage every 25, so it lands 6 damage ticks.
    /// </summary>
    public const int BurnDotTickCount = 6;
}
