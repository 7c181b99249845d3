/*
 * Rescales a particle emitter spec, its counts by quality tier and camera distance, or its sizes
 * and emission by an intensity factor. Each method returns the input itself when its factor is
 * within 0.0001 of 1; otherwise it returns a `with` copy with floored fields.
 */
namespace StrideVfxForge.Core;

using System;

public static class VfxEffectScaler
{
    public static ParticleEmitterSpec ApplyQualityTier(ParticleEmitterSpec spec, VfxQualityTier tier, float cameraDistance, VfxOptimizationProfile profile)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentNullException.ThrowIfNull(profile);
        // Example: a tier factor of 0.5 and a distance factor of 0.6 give 0.3, so Count 40 becomes
        // 12.
        float countMultiplier = profile.CountMultiplierFor(tier) * profile.DistanceMultiplierFor(cameraDistance);
        if (MathF.Abs(countMultiplier - 1f) < 0.0001f)
        {
            return spec;
        }
        return spec with
        {
            Count = Math.Max(1, (int)MathF.Round(spec.Count * countMultiplier)),
            SpawnRate = MathF.Max(0.001f, spec.SpawnRate * countMultiplier)
        };
    }

    public static ParticleEmitterSpec ApplyBaseIntensity(ParticleEmitterSpec spec, float intensityScale)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (MathF.Abs(intensityScale - 1f) < 0.0001f)
        {
            return spec;
        }
        // The 0.05 floor applies only after the near-1 check, so an intensity of 0.01 still scales
        // by 0.05.
        float scale = MathF.Max(0.05f, intensityScale);
        return spec with
        {
            SizeMin = MathF.Max(0.001f, spec.SizeMin * scale),
            SizeMax = MathF.Max(0.001f, spec.SizeMax * scale),
            EmissionGain = MathF.Max(0f, spec.EmissionGain * scale)
        };
    }
}
