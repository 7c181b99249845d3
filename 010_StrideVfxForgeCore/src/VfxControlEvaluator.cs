namespace StrideVfxForge.Core;

/// <summary>
/// Turns layer controls into multipliers. A control reads its effect parameter (Float or Int,
/// times the spawn intensity) and moves 1 toward that value by its weight:
/// multiplier = clamp(1 + (value − 1) × weight, min, max). Several controls on one target
/// multiply; a target with no control, or a control whose parameter is unbound, gives 1.
/// </summary>
public static class VfxControlEvaluator
{
    public static float ResolveMultiplier(IReadOnlyList<VfxLayerControlSpec> controls, VfxControlTarget target, VfxParameterBinding binding, float intensity)
    {
        float multiplier = 1f;
        foreach (var control in controls)
        {
            if ((control.Targets & target) == 0 || !TryReadScalar(binding, control.ParameterName, out float value))
            {
                continue;
            }

            float driven = 1f + (value * intensity - 1f) * control.Weight;
            multiplier *= Math.Clamp(driven, control.MinMultiplier, control.MaxMultiplier);
        }

        return multiplier;
    }

    /// <summary>
    /// Applies the particle targets (count, size, velocity, jitter, emission gain, parametric
    /// amplitude). Returns the same instance when nothing changes.
    /// </summary>
    public static ParticleEmitterSpec ApplyParticleControls(ParticleEmitterSpec spec, IReadOnlyList<VfxLayerControlSpec> controls, VfxParameterBinding binding, float intensity)
    {
        ArgumentNullException.ThrowIfNull(spec);
        if (controls.Count == 0) return spec;

        float count = ResolveMultiplier(controls, VfxControlTarget.ParticleCount, binding, intensity);
        float size = ResolveMultiplier(controls, VfxControlTarget.ParticleSize, binding, intensity);
        float velocity = ResolveMultiplier(controls, VfxControlTarget.ParticleVelocity, binding, intensity);
        float jitter = ResolveMultiplier(controls, VfxControlTarget.ParticleJitter, binding, intensity);
        float gain = ResolveMultiplier(controls, VfxControlTarget.ParticleEmissionGain, binding, intensity);
        float amplitude = ResolveMultiplier(controls, VfxControlTarget.ParticleParametricAmplitude, binding, intensity);
        if (count == 1f && size == 1f && velocity == 1f && jitter == 1f && gain == 1f && amplitude == 1f) return spec;

        return spec with
        {
            Count = Math.Max(1, (int)MathF.Round(spec.Count * count)),
            SpawnRate = MathF.Max(0.001f, spec.SpawnRate * count),
            SizeMin = MathF.Max(0.001f, spec.SizeMin * size),
            SizeMax = MathF.Max(0.001f, spec.SizeMax * size),
            VelocityBase = spec.VelocityBase * velocity,
            VelocitySpread = spec.VelocitySpread * velocity,
            PositionJitter = spec.PositionJitter * jitter,
            EmitRadius = MathF.Max(0.001f, spec.EmitRadius * jitter),
            EmissionGain = MathF.Max(0f, spec.EmissionGain * gain),
            Parametric = spec.Parametric is { } parametric && amplitude != 1f
                ? parametric with { Amplitude = parametric.Amplitude * amplitude, AmplitudeVector = parametric.AmplitudeVector * amplitude }
                : spec.Parametric,
        };
    }

    private static bool TryReadScalar(VfxParameterBinding binding, string name, out float value)
    {
        value = 0f;
        if (!binding.TryGetValue(name, out var bound)) return false;
        switch (bound.Type)
        {
            case VfxParameterType.Float: value = bound.FloatValue; return true;
            case VfxParameterType.Int: value = bound.IntValue; return true;
            default: return false;
        }
    }
}
