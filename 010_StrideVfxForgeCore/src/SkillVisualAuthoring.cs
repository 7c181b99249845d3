/*
 * Adjusts an effect spec's layers in place for a skill family and returns the same instance. A
 * first pass thins accent particle layers and reshapes Mind plasma-lobe emitters. Fire effects in
 * environment or status categories then have their higher-level particle layers turned into flame
 * licks and return early. Every other effect gets three orchestrated-arc mesh layers appended, one
 * for each rank from 2 to 4. Their timing, size and controls come from the effect's duration, peak
 * time and any length or radius parameter.
 */
namespace StrideVfxForge.Core;

internal static class SkillVisualAuthoring
{
    internal static VfxEffectSpec Orchestrate(VfxEffectSpec effect, SkillVisualFamily family)
    {
        for (int i = 0; i < effect.Layers.Count; i++)
        {
            var layer = effect.Layers[i];
            if (layer.Particle is { } emitter && layer.Priority == VfxLayerPriority.Accent)
            {
                effect.Layers[i] = layer with
                {
                    Particle = emitter with
                    {
                        Count = Math.Max(1, emitter.Count / 2),
                        SpawnRate = emitter.SpawnRate * 0.5f
                    }
                };
            }
            // This branch rebuilds from the original layer, so on a Mind plasma-lobe accent layer
            // it replaces the accent halving above rather than compounding it: a count of 20 ends
            // at 10, and a count of 8 ends at 6.
            if (family == SkillVisualFamily.Mind &&
                layer.Particle is { } mind && mind.MaskShape == VfxParticleMaskShape.PlasmaLobe)
            {
                effect.Layers[i] = layer with
                {
                    Particle = mind with
                    {
                        Count = Math.Max(6, mind.Count / 2),
                        SizeMin = mind.SizeMin * 1.7f,
                        SizeMax = mind.SizeMax * 1.7f,
                        EmissionGain = mind.EmissionGain * 0.65f,
                        VelocitySpread = mind.VelocitySpread * 0.65f
                    }
                };
            }
        }
        if (family == SkillVisualFamily.Fire &&
            (effect.Category.StartsWith("environment", StringComparison.Ordinal) ||
             effect.Category.StartsWith("status", StringComparison.Ordinal)))
        {
            for (int i = 0; i < effect.Layers.Count; i++)
            {
                var layer = effect.Layers[i];
                // Only particle layers from level 3 up are converted; the caps turn an emitter of
                // 20 particles at rate 12 into 6 particles at rate 5.
                if (layer.MinLevel < 3 || layer.Particle is not { } emitter)
                    continue;
                effect.Layers[i] = layer with
                {
                    Priority = VfxLayerPriority.Core,
                    MinQualityTier = VfxQualityTier.Performance,
                    Particle = emitter with
                    {
                        MaskShape = VfxParticleMaskShape.FlameLick,
                        Shader = ParticleShaderPresets.ForMask(VfxParticleMaskShape.FlameLick),
                        Count = Math.Min(6, emitter.Count),
                        SpawnRate = Math.Min(5f, emitter.SpawnRate),
                        SizeMin = Math.Max(0.12f, emitter.SizeMin * 1.4f),
                        SizeMax = Math.Max(0.24f, emitter.SizeMax * 1.4f),
                        BendStrength = 0.45f,
                        BendFrequency = 0.8f,
                        SpinDegreesPerSecond = 8f,
                        VelocityBase = new(0f, 0.6f, 0f),
                        VelocitySpread = new(0.06f, 0.12f, 0.06f)
                    }
                };
            }
            // Returning here skips the identity arc layers added below.
            return effect;
        }

        // Beam always uses "length", so a Beam effect needs a parameter with that name or First
        // throws; other families use "radius" only when it is present, and a missing Max falls
        // back to 24.
        string? geometryControl = family is SkillVisualFamily.Beam
            ? "length"
            : effect.Parameters.Any(p => p.Name == "radius") ? "radius" : null;
        float geometryMax = geometryControl is null
            ? 1f
            : effect.Parameters.First(p => p.Name == geometryControl).Max ?? 24f;
        bool lingering = effect.DurationSeconds > 8f;
        float baseDelay = effect.Intent?.PeakSeconds ?? 0.15f;
        for (int rank = 2; rank <= 4; rank++)
        {
            // With no intent peak, baseDelay 0.15 gives delays of 0.0525, 0.1125 and 0.1725 for
            // ranks 2 to 4, capped at a quarter of the duration; a duration under 0.06 s puts the
            // upper bound below 0.015, and Math.Clamp throws.
            float delay = Math.Clamp(baseDelay * 0.35f + (rank - 2) * 0.06f, 0.015f, effect.DurationSeconds * 0.25f);
            // Lingering effects (over 8 s) keep the arc until the end, while others cap it at 0.85
            // s.
            float duration = lingering ? effect.DurationSeconds - delay : Math.Min(0.85f, effect.DurationSeconds - delay);
            float scale = family == SkillVisualFamily.Fire ? 3f : family == SkillVisualFamily.Earth ? 2.1f : 1.6f;
            // Scale grows 35% per rank, so Fire gives 3, 4.05 and 5.1; Mind overrides this with
            // fixed values.
            scale *= 1f + (rank - 2) * 0.35f;
            if (family == SkillVisualFamily.Mind)
                scale = rank switch { 2 => 0.8f, 3 => 2f, _ => 3.4f };
            float rotation = (rank - 2) * 65f;
            string id = $"identity.{family.ToString().ToLowerInvariant()}.L{rank}";
            var meshKind = family == SkillVisualFamily.Mind ? VfxMeshKind.Sphere : VfxMeshKind.TesseractHull;
            // Mind arcs are spheres lifted 0.15 and stretched vertically, so rank 3 is 0.79 by 2
            // by 0.79; other families use a tesseract hull rotated 90 degrees on X, raised by half
            // its scale and offset 1 on Z for length-driven arcs.
            VfxLayerSpec layer = VfxCatalogBuilders.MeshLayer(
                id, meshKind,
                new(delay, duration, Math.Min(0.09f, duration * 0.2f), Math.Min(0.35f, duration * 0.5f)),
                effect.PrimaryColor with { A = lingering ? 0.28f : 0.52f },
                VfxColor.Transparent, VfxBlendMode.AlphaPremultiplied,
                VfxCatalogBuilders.WithParams(
                    VfxCatalogBuilders.Shader(
                        "ForgeOrchestratedArcShader", "orchestrated-arc",
                        "Assets/Shaders/ForgeOrchestratedArcShader.sdsl",
                        ("palette", "theme")),
                    ("shape", (float)family), ("rank", rank)),
                new(0f, family == SkillVisualFamily.Mind ? 0.15f : scale * 0.5f, geometryControl == "length" ? 1 : 0),
                new(family == SkillVisualFamily.Mind ? 0 : 90, rotation, 0f),
                family == SkillVisualFamily.Mind ? new(0.55f + rank * 0.08f, scale, 0.55f + rank * 0.08f) : new(scale, 1f, scale),
                growthSeconds: Math.Min(0.2f, duration * 0.3f),
                groundConform: false) with
            {
                MinLevel = rank,
                Priority = VfxLayerPriority.Core,
                ThemeSlot = VfxThemeSlot.Primary,
                Beat = lingering ? VfxBeatKind.Sustain : VfxBeatKind.Orchestrated
            };
            if (geometryControl == "length")
            {
                layer = VfxCatalogBuilders.WithControls(layer,
                    VfxCatalogBuilders.Control(geometryControl, VfxControlTarget.PositionZ, 1f, 0.5f, geometryMax));
            }
            if (family == SkillVisualFamily.Beam && rank >= 3)
            {
                float width = rank == 3 ? 0.52f : 0.78f;
                // Ranks 3 and 4 of Beam swap the hull for a beam mesh of width 0.52 or 0.78 that
                // copies the hull's colours, blend, shader and fade settings.
                VfxLayerSpec waist = layer with
                {
                    Transform = new(
                        new(0f, 1.1f, 0.5f),
                        new(90f, 0f, 0f),
                        new(width, 1f, width))
                };
                waist.Mesh = new()
                {
                    MeshKind = VfxMeshKind.Beam,
                    GrowthSeconds = 0.035f,
                    StartColor = layer.Mesh.StartColor,
                    EndColor = layer.Mesh.EndColor,
                    BlendMode = layer.Mesh.BlendMode,
                    Shader = layer.Mesh.Shader,
                    FadeStyle = layer.Mesh.FadeStyle,
                    GrowthEase = layer.Mesh.GrowthEase
                };
                // Assigning the list replaces the copy's controls with a single length control
                // that scales Y and moves Z together.
                waist.Controls = [VfxCatalogBuilders.Control(geometryControl, VfxControlTarget.ScaleY | VfxControlTarget.PositionZ, 1f, 0.5f, geometryMax)];
                layer = waist;
            }
            if (family == SkillVisualFamily.Mind && geometryControl == "radius")
            {
                layer = VfxCatalogBuilders.WithControls(layer,
                    VfxCatalogBuilders.Control(geometryControl, VfxControlTarget.ScaleXz, 1f, 0.3f, geometryMax));
            }
            effect.Layers.Add(layer);
        }
        return effect;
    }
}
