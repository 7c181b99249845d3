using StrideVfxForge.Core;

namespace StrideVfxForge.Core.Tests;

public class ResolutionTests
{
    private static VfxEffectSpec Spec() => new()
    {
        Id = "test.burst",
        Levels = new VfxLevelSpec(),
        Layers =
        {
            VfxCatalogBuilders.ParticleLayer("core", ParticleEmitterPresets.Spark("core", 25), VfxLayerPriority.Core) with { ThemeSlot = VfxThemeSlot.Primary },
            VfxCatalogBuilders.ParticleLayer("accent", ParticleEmitterPresets.Mote("accent", 25), VfxLayerPriority.Accent),
            VfxCatalogBuilders.MeshLayer("ring", VfxMeshKind.Ring, VfxTimeline.Instant, VfxColor.White, VfxColor.Transparent, VfxBlendMode.Additive) with { MinLevel = 3 },
        },
    };

    [Fact]
    public void LevelThemeTierAndBudgetReshapeTheSpec()
    {
        var spec = Spec();

        // Levels: L1 drops the level-3 ring and thins the burst (40 × 0.65), L4 keeps it and grows (40 × 2.2).
        Assert.Equal(["core", "accent"], VfxLevelGenerator.AtLevel(spec, 1).Layers.Select(l => l.Id));
        Assert.Equal(26, VfxLevelGenerator.AtLevel(spec, 1).Layers[0].Particle!.Count);
        Assert.Equal(88, VfxLevelGenerator.AtLevel(spec, 4).Layers[0].Particle!.Count);
        Assert.Equal(3, VfxLevelGenerator.AtLevel(spec, 4).Layers.Count);

        // Theme: only the slotted layer takes the ramp; its first stop gets the core colour, alpha kept.
        var frost = VfxThemeRecolor.Apply(spec, VfxTheme.Frost);
        var core = VfxThemePalette.For(VfxTheme.Frost).Core;
        var first = frost.Layers[0].Particle!.ColorStops[0].Color;
        Assert.Equal((core.R, core.G, core.B, spec.Layers[0].Particle!.ColorStops[0].Color.A), (first.R, first.G, first.B, first.A));
        Assert.Same(spec.Layers[1], frost.Layers[1]);
        Assert.Same(spec, VfxThemeRecolor.Apply(spec, VfxTheme.Neutral));

        // Quality tier: Performance halves the count and the spawn rate.
        var scaled = VfxEffectScaler.ApplyQualityTier(spec.Layers[0].Particle!, VfxQualityTier.Performance, 0f, VfxOptimizationProfile.Default);
        Assert.Equal((20, spec.Layers[0].Particle!.SpawnRate * 0.5f), (scaled.Count, scaled.SpawnRate));

        // Budget: with room for one 40-particle burst the accent layer goes, the core layer stays;
        // with no room at all the spawn is refused.
        var binding = VfxParameterBinder.Bind(spec.Parameters);
        var context = new VfxSpawnContext(VfxVec3.Zero, VfxVec3.Forward, 1f, 1, VfxQualityTier.Quality);
        var trimmed = VfxBudgetPlanner.Select(spec, context, binding, new VfxRuntimeBudget(MaxParticleCapacity: 50), 0, default);
        Assert.True(trimmed.Success);
        Assert.Equal(["core", "ring"], trimmed.Effect!.Layers.Select(l => l.Id));
        var refused = VfxBudgetPlanner.Select(spec, context, binding, new VfxRuntimeBudget(MaxParticleCapacity: 10), 0, default);
        Assert.Equal((false, "runtime.budget.core_capacity"), (refused.Success, refused.Error));
    }
}
