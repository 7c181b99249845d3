/*
 * Builds a warmup list of sampled effect ages. For every effect that VfxPackGraph.Closure yields,
 * it adds one age for each non-child layer that stays within the quality budget, plus one for each
 * SpawnEffect event. Samples keep the order in which effects, layers and events are enumerated.
 */
namespace StrideVfxForge.Core;

public static class VfxWarmupPlan
{
    /// <summary>Deterministic sampled ages covering trigger fade, active content, and residual tails for each selected root layer.</summary>
    public static IReadOnlyList<VfxWarmupSample> Create(
        IEnumerable<VfxEffectSpec> catalog,
        IEnumerable<string> selected,
        int level = VfxLevelGenerator.DefaultLevel,
        VfxQualityTier quality = VfxQualityTier.Balanced)
    {
        // A level outside 1 to 4 and an undefined quality both throw ArgumentOutOfRangeException,
        // reported under the level parameter name.
        if (level is < 1 or > 4 || !Enum.IsDefined(quality)) throw new ArgumentOutOfRangeException(nameof(level));

        List<VfxWarmupSample> samples = [];
        foreach (VfxEffectSpec authored in VfxPackGraph.Closure(catalog, selected))
        {
            VfxEffectSpec effect = VfxLevelGenerator.AtLevel(authored, level);
            foreach (VfxLayerSpec layer in VfxLayerSelection.SelectWithinBudget(effect, quality).Where(static layer => layer.Kind != VfxLayerKind.ChildEffect))
            {
                float delay = layer.Particle?.DelaySeconds ?? layer.Timeline.DelaySeconds;
                float lifetime = layer.Particle?.LifetimeMaxSeconds ?? layer.Timeline.DurationSeconds;
                // Lifetimes over 60 s count as persistent, so for lights the sample uses 2.2 times
                // the fade-in instead. For example, a 0.5 s fade-in gives 1.1 s, and the result is
                // never below 0.1 s.
                if (layer.Kind == VfxLayerKind.Light && lifetime > 60f) lifetime = Math.Max(0.1f, layer.Timeline.FadeInSeconds * 2.2f);
                if (layer.Mesh is { GrowthSeconds: > 0f } mesh && lifetime > 60f) lifetime = Math.Max(0.1f, Math.Max(mesh.GrowthSeconds, layer.Timeline.FadeInSeconds) * 2.2f);
                if (layer.Particle is { Looping: true } looping)
                {
                    ParticleEmitterSpec tuned = VfxEffectScaler.ApplyQualityTier(looping, quality, 0f, effect.Optimization ?? VfxOptimizationProfile.Default);
                    // A looping emitter's lifetime is at least 2.2 spawn intervals at the tuned
                    // rate; for example, a rate of 10 gives 2.2 / 10 = 0.22 s.
                    lifetime = Math.Max(lifetime, 2.2f / Math.Max(0.01f, tuned.SpawnRate));
                }
                // The sample age is the delay plus half the lifetime, capped just inside the
                // duration. For example, a 0.2 s delay and a 1 s lifetime give 0.7, but a 0.5 s
                // effect caps the age at 0.49.
                float age = Math.Min(effect.DurationSeconds - 0.01f, delay + Math.Max(0.05f, lifetime * 0.5f));
                if (age > 60f) throw new VfxSpecException($"warmup.age.exceeds_replay_limit:{effect.Id}:{layer.Id}");
                samples.Add(new VfxWarmupSample(effect.Id, level, quality, Math.Max(0.02f, age), layer.Id));
            }
            foreach (VfxTimedEventSpec timedEvent in effect.Events.Where(static e => e.Action == VfxEventAction.SpawnEffect))
            {
                float age = timedEvent.NormalizedTime * effect.DurationSeconds + 0.05f;
                if (age > 60f) throw new VfxSpecException($"warmup.age.exceeds_replay_limit:{effect.Id}:{timedEvent.Id}");
                // Event samples sit 0.05 s after the event; for example, 0.5 of a 2 s effect gives
                // 1.05. They are labelled with the target effect id rather than a layer id.
                samples.Add(new VfxWarmupSample(effect.Id, level, quality, age, "event:" + timedEvent.TargetEffectId));
            }
        }
        return samples;
    }
}
