/*
 * Holds tuning values for falling rain and snow particles, with one style per weather kind and a
 * spawn rate for each of three quality levels.
 */
namespace StrideVfxForge.Core;

public readonly record struct WeatherParticleStyle(
    float FallSpeed,
    float Lifetime,
    float WidthMin,
    float WidthMax,
    float StreakLength,
    float Drift,
    float Wiggle,
    float PerformanceRate,
    float BalancedRate,
    float QualityRate);

public static class WeatherParticlePresets
{
    /// <summary>
    /// Rain is fast and thin with a 0.65 streak and no wiggle; its quality rate of 800 is 2.5 times
    /// the performance rate of 320.
    /// </summary>
    public static WeatherParticleStyle Rain => new(
        FallSpeed: 16f,
        Lifetime: 1.15f,
        WidthMin: 0.025f,
        WidthMax: 0.045f,
        StreakLength: 0.65f,
        Drift: 0.8f,
        Wiggle: 0f,
        PerformanceRate: 320f,
        BalancedRate: 560f,
        QualityRate: 800f);

    /// <summary>
    /// Snow has zero streak length and some wiggle, and lives 4.5 against rain's 1.15.
    /// </summary>
    public static WeatherParticleStyle Snow => new(
        FallSpeed: 2.4f,
        Lifetime: 4.5f,
        WidthMin: 0.08f,
        WidthMax: 0.15f,
        StreakLength: 0f,
        Drift: 0.35f,
        Wiggle: 0.15f,
        PerformanceRate: 65f,
        BalancedRate: 110f,
        QualityRate: 170f);
}
