/*
 * Checks every built-in effect catalog together, plus one failing spec. AllCatalogs concatenates
 * the catalogs' effects. Each must validate without errors, have at least one layer, and carry an
 * id that is unique ignoring case across all catalogs. The second test shows the error code and
 * path given to a particle layer that has no particle data.
 */
using StrideVfxForge.Core;

namespace StrideVfxForge.Core.Tests;

public class CatalogTests
{
    internal static List<VfxEffectSpec> AllCatalogs() =>
    [
        .. BuiltInEffectCatalog.CreateDefaultEffects(),
        .. SampleEffectCatalog.CreateSampleEffects(),
        .. HeroThemedEffectCatalog.CreateThemedEffects(),
        .. SkillLabEffectCatalog.CreateEffects(),
        .. AldetoEffectCatalog.CreateEffects(),
        .. WeatherEffectCatalog.CreateEffects(),
        .. AirEffectCatalog.CreateEffects(),
    ];

    [Fact]
    public void EveryCatalogEffectValidatesUnderAUniqueId()
    {
        var effects = AllCatalogs();

        Assert.All(effects, effect =>
        {
            var errors = VfxSpecValidator.Validate(effect).Messages.Where(m => m.Severity == VfxValidationSeverity.Error);
            // On failure the message lists each error's code and path after the effect id.
            Assert.True(!errors.Any(), effect.Id + ": " + string.Join("; ", errors.Select(m => $"{m.Code} {m.Path}")));
            Assert.NotEmpty(effect.Layers);
        });
        // Ids must be unique ignoring case across all catalogs combined, not just within one.
        Assert.Equal(effects.Count, effects.Select(e => e.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count());
    }

    [Fact]
    public void ALayerWithoutItsPayloadFailsWithItsCode()
    {
        var spec = new VfxEffectSpec { Id = "broken", Layers = { new VfxLayerSpec { Id = "sparks", Kind = VfxLayerKind.Particle } } };

        var result = VfxSpecValidator.Validate(spec);

        Assert.False(result.IsValid);
        var error = Assert.Single(result.Messages, m => m.Severity == VfxValidationSeverity.Error);
        // The path names the layer index and the missing member.
        Assert.Equal((VfxValidationCodes.LayerParticleMissing, "layers[0].particle"), (error.Code, error.Path));
    }
}
