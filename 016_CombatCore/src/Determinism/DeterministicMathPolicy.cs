using System;

namespace CombatCore.Determinism;

/// <summary>
/// Authoritative values are kept as whole thousandths, so every machine rounds them the same way.
/// </summary>
public static class DeterministicMathPolicy
{
    public const int UnitsPerOne = 1000;

    /// <summary>
    /// NaN counts as 0, so a bad resistance or chance never spreads into the result.
    /// </summary>
    public static float Clamp01(float value) => float.IsNaN(value) ? 0f : Math.Clamp(value, 0f, 1f);

    /// <summary>
    /// Rounds to the nearest thousandth, halves away from zero: 12.3456 gives 12346. NaN gives 0
    /// and values beyond the int range saturate.
    /// </summary>
    public static int ToAuthorityUnits(float value)
    {
        if (float.IsNaN(value))
        {
            return 0;
        }

        double units = Math.Round((double)value * UnitsPerOne, MidpointRounding.AwayFromZero);
        return (int)Math.Clamp(units, int.MinValue, int.MaxValue);
    }

    public static float FromAuthorityUnits(int units) => (float)((double)units / UnitsPerOne);
}
