namespace StrideVfxForge.Core;

/// <summary>
/// Cross-effect LOD / quality settings for the <c>Vfx*</c> utility layer
/// (light, ring, orb). Drive one instance per project — most
/// games keep a Performance/Balanced/Cinematic preset and hand it to every
/// effect via <see cref="VfxLevelMultipliers"/> + a global quality scalar.
///
/// There is no C# cast runtime here; this is a parameter container plus
/// helpers that the effect builders consume to pick heater counts, noise
/// octaves, and ring segment counts.
/// </summary>
/// <param name="PerformanceCount">Heater multiplier at Performance tier.</param>
/// <param name="BalancedCount">Heater multiplier at Balanced tier.</param>
/// <param name="QualityCount">Heater multiplier at Quality tier.</param>
/// <param name="CinematicCount">Heater multiplier at Cinematic tier.</param>
/// <param name="DistanceFalloffStart">Camera distance where quality scaling
/// begins (0 = disable distance-driven LOD).</param>
/// <param name="DistanceFalloffEnd">Camera distance where scaling reaches its
/// minimum; below Start it stays at max quality.</param>
/// <param name="DistanceMinScale">Minimum effect scale at the far fixture
/// distance (clamped, never zero).</param>
public sealed record VfxOptimizationProfile(
    float PerformanceCount = 0.50f,
    float BalancedCount = 0.75f,
    float QualityCount = 1.00f,
    float CinematicCount = 1.30f,
    float DistanceFalloffStart = 0f,
    float DistanceFalloffEnd = 0f,
    float DistanceMinScale = 0.40f)
{
    /// <summary>
    /// Tier values outside the four named members return 1, the neutral multiplier.
    /// </summary>
    public float CountMultiplierFor(VfxQualityTier tier) => tier switch
    {
        VfxQualityTier.Performance => PerformanceCount,
        VfxQualityTier.Balanced => BalancedCount,
        VfxQualityTier.Quality => QualityCount,
        VfxQualityTier.Cinematic => CinematicCount,
        _ => 1f,
    };

    /// <summary>
    /// Returns a 0..1 multiplier for a camera distance falloff. Pure: no C#
    /// allocation, suitable to feed a <c>VfxFloat.Param</c> graph each tick.
    /// </summary>
    public float DistanceMultiplierFor(float cameraDistance)
    {
        // Covers the default Start = End = 0 case that disables distance LOD and a reversed range,
        // and avoids dividing by zero.
        if (DistanceFalloffEnd <= DistanceFalloffStart)
            return 1f;
        // Distance maps linearly to 0..1 and is clamped; with Start 10 and End 30, distance 20
        // gives t = 0.5 and anything past 30 gives 1.
        float t = System.Math.Clamp(
            (cameraDistance - DistanceFalloffStart) / (DistanceFalloffEnd - DistanceFalloffStart),
            0f, 1f);
        // The 0.05 floor keeps the far scale above zero even when DistanceMinScale is 0 or below.
        return VfxMath.Lerp(1f, System.MathF.Max(0.05f, DistanceMinScale), t);
    }

    /// <summary>The shared profile with the default tier multipliers.</summary>
    public static VfxOptimizationProfile Default { get; } = new();
}
