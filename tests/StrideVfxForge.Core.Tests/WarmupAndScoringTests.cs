/*
 * Checks the shader-variant manifest and warmup plan for the frost nova, then the scoring helpers.
 * For the critic, every score and the reconstructed peak must lie in 0..1. For the frame analyzer,
 * a synthetic RGBA frame with known coverage, clipping, focal point and saturation is measured.
 */
using StrideVfxForge.Core;

namespace StrideVfxForge.Core.Tests;

public class WarmupAndScoringTests
{
    [Fact]
    public void ManifestAndWarmupCoverTheEffectAndTheChildrenItSpawns()
    {
        var catalog = BuiltInEffectCatalog.CreateDefaultEffects();
        var nova = catalog.Single(e => e.Id == "hero.frost.nova");

        var manifest = ShaderVariantManifestBuilder.Build([nova]);
        // The warmup plan gets the whole catalog plus the requested id, so it can resolve the
        // child effects the nova spawns; the manifest is built from the nova alone.
        var samples = VfxWarmupPlan.Create(catalog, ["hero.frost.nova"]);

        var glyph = manifest.Variants.Single(v => v.LayerId == "frost.anticipation.glyph");
        Assert.Equal(("ForgeGroundSigilSdfShader", "palette=frost;shape=crackDisc"), (glyph.EffectName, glyph.VariantKey));
        Assert.Equal("default", manifest.Variants.Single(v => v.LayerId == "frost.anticipation.motes").VariantKey);
        // Distinct is needed because samples can repeat an effect at several ages; Order makes the
        // check independent of plan order.
        Assert.Equal(["child.frost.nova-impact", "child.shatter.shards", "hero.frost.nova"], samples.Select(s => s.EffectId).Distinct().Order());
        Assert.Contains(samples, s => s.Coverage == "event:child.shatter.shards");
        // Each sample's age is checked against its own effect's duration, so child samples are
        // bounded by the child's length, not the nova's.
        Assert.All(samples, s => Assert.InRange(s.AgeSeconds, 0.02f, catalog.Single(e => e.Id == s.EffectId).DurationSeconds));
    }

    [Fact]
    public void SpecCritiqueAndFrameAnalysisMeasure()
    {
        var critique = VfxSpecCritic.Critique(BuiltInEffectCatalog.CreateDefaultEffects().Single(e => e.Id == "hero.frost.nova"));
        Assert.All([critique.PaletteHarmony, critique.ValueStructure, critique.TimingEnvelope, critique.CentricSpawn, critique.Crowding],
            score => Assert.InRange(score, 0.0, 1.0));
        Assert.InRange(critique.ReconstructedPeakAtNormalized, 0f, 1f);

        // A black 16×16 frame with a white 4×4 block at x 8..11, y 2..5.
        var rgba = new byte[16 * 16 * 4];
        // Pixel (x, y) starts at byte (y*16+x)*4, and filling its four bytes with 255 makes it
        // opaque white, so 16 of 256 pixels are lit.
        for (var y = 2; y < 6; y++)
            for (var x = 8; x < 12; x++)
                Array.Fill(rgba, (byte)255, (y * 16 + x) * 4, 4);

        var frame = VfxFrameQualityAnalyzer.AnalyzeRgba(rgba, 16, 16);

        Assert.Equal(16.0 / 256, frame.Coverage, 6);
        Assert.Equal(16.0 / 256, frame.HighlightClipFraction, 6);
        // The block spans x 8..11 and y 2..5, so its centre in pixel units is (10, 4); divided by
        // 16 that gives 0.625 and 0.25.
        Assert.Equal((0.625, 0.25), (Math.Round(frame.FocalX, 6), Math.Round(frame.FocalY, 6)));
        // White and black both have zero saturation, so the mean is zero.
        Assert.Equal(0.0, frame.MeanSaturation, 6);
    }
}
