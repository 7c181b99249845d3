/*
 * Checks that every catalog effect survives a JSON round trip and still validates, and that an
 * exported pack loads back with the same ids. Each test instance gets its own temp root, which
 * Dispose deletes recursively. The second test also builds a folder with no manifest, holding one
 * exported file and one truncated file, to check that a partial load reports the bad file.
 */
using StrideVfxForge.Core;

namespace StrideVfxForge.Core.Tests;

public sealed class PackTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, and xUnit builds a new instance per
    /// test, so each fact writes under its own folder.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), "vfx-pack-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Guarded because a test can fail before it creates anything under the root; recursive
        // also removes the pack and loose subfolders.
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void JsonRoundTripsEveryCatalogEffect()
    {
        Assert.All(CatalogTests.AllCatalogs(), effect =>
        {
            var json = VfxJson.SerializeEffect(effect);
            var back = VfxJson.DeserializeEffect(json)!;
            // Comparing re-serialized text with the first pass shows that no field is lost or
            // altered by the round trip; the effect id is the failure message for validation.
            Assert.Equal(json, VfxJson.SerializeEffect(back));
            Assert.True(VfxSpecValidator.Validate(back).IsValid, effect.Id);
        });
    }

    [Fact]
    public void ExportedPackLoadsWithTheSameIdsAndABrokenFileIsReported()
    {
        var catalog = BuiltInEffectCatalog.CreateDefaultEffects();
        var pack = Path.Combine(_root, "pack");

        // Only the nova is requested, yet its child effect must appear in EffectIds, so export
        // brings in the children an effect spawns.
        var export = VfxPackExporter.Export(catalog, ["hero.frost.nova"], pack, "test.frost");
        var load = VfxEffectPackLoader.LoadDirectory(pack);

        Assert.True(export.Success, string.Join("; ", export.Errors));
        Assert.Contains("child.frost.nova-impact", export.EffectIds);
        Assert.True(load.Success, string.Join("; ", load.Errors));
        // The loaded order must equal the exported order, not just contain the same set.
        Assert.Equal(export.EffectIds, load.Effects.Select(e => e.Id));
        Assert.Equal("test.frost", load.Manifest!.Id);

        // Without a manifest every .json file is read; the broken one is named, the good one loads.
        var loose = Directory.CreateDirectory(Path.Combine(_root, "loose")).FullName;
        // Copies the first manifest entry's file, so the good file holds the first loaded effect,
        // which the id check below relies on.
        File.Copy(Path.Combine(pack, load.Manifest.Effects[0].File), Path.Combine(loose, "good.json"));
        File.WriteAllText(Path.Combine(loose, "broken.json"), "{ \"id\": ");
        var partial = VfxEffectPackLoader.LoadDirectory(loose);

        Assert.False(partial.Success);
        Assert.Equal([load.Effects[0].Id], partial.Effects.Select(e => e.Id));
        Assert.StartsWith("broken.json: JSON parse failed", Assert.Single(partial.Errors));
    }
}
