/*
 * Exercises game content: the shared default catalog and item database, the manifest validator's
 * foreign-key checks, loading JSON tables from a directory, studio bundle packing and the editor
 * schema. Defaults() fills the process-wide shared instances before handing them out. The
 * directory-load test uses fresh instances so a failed load can be observed without touching the
 * shared tables. That test writes one shops table twice, first with a dangling item reference and
 * then with a valid reference plus a comment and a trailing comma.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BrileTec.Shared.GameData;
using BrileTec.Shared.GameData.EditorSchema;
using BrileTec.Shared.Items;

namespace BrileTec.Shared.Tests;

public class GameDataTests
{
    /// <summary>
    /// EnsureDefaults runs on both shared singletons before they are returned, so the tests reading
    /// them find the default tables loaded.
    /// </summary>
    private static (GameDataCatalog Catalog, ItemTemplateDatabase Items) Defaults()
    {
        GameDataCatalog.Shared.EnsureDefaults();
        ItemTemplateDatabase.Shared.EnsureDefaults();
        return (GameDataCatalog.Shared, ItemTemplateDatabase.Shared);
    }

    [Fact]
    public void SharedCatalogHoldsDefaultsAndTryGetRefusesUnknownIds()
    {
        var (catalog, _) = Defaults();

        // The defaults hold exactly three classes. The lookups below check that each of the
        // warrior's starting skills resolves, and that unknown ids, numeric or string, return
        // false.
        Assert.Equal(3, catalog.Classes.Count);
        Assert.True(catalog.TryGetClass("warrior", out var warrior));
        Assert.All(warrior.StartingSkills, id => Assert.True(catalog.TryGetSkill(id, out _)));
        Assert.True(catalog.TryGetCreature(1, out var recruit));
        Assert.Equal("Kazrin Recruit", recruit.Name);
        Assert.False(catalog.TryGetSkill(987654, out _));
        Assert.False(catalog.TryGetClass("Necromancer", out _));
        Assert.True(catalog.ArenaRoutesRevision > 0);
    }

    [Fact]
    public void ValidatorPassesDefaultsAndReportsMissingForeignKeys()
    {
        var (catalog, items) = Defaults();

        Assert.Empty(GameDataManifestValidator.Validate(catalog, items));

        // An empty item database leaves every item reference dangling. Among other errors, the
        // validator reports the shop and recipe lines below in exactly this wording.
        var errors = GameDataManifestValidator.Validate(catalog, new ItemTemplateDatabase());
        Assert.Contains("Shop 1 references missing item 1001.", errors);
        Assert.Contains("Recipe 1 outputs missing item 1008.", errors);
    }

    [Fact]
    public void DirectoryLoadRefusesContentWithABrokenReferenceAndKeepsTheLiveTables()
    {
        var catalog = new GameDataCatalog();
        var items = new ItemTemplateDatabase();
        var directory = Directory.CreateTempSubdirectory().FullName;
        var shops = Path.Combine(directory, "shops.json");
        // Only shops.json is written, so every other table is absent from the directory.
        File.WriteAllText(shops, """[{ "id": 1, "name": "Night Market", "items": [{ "itemTemplateId": 424242, "stock": 1 }] }]""");

        // Item 424242 is not among the item templates, so the load fails with that message. Shops
        // stays empty because the catalog keeps its previous live tables.
        Assert.False(catalog.TryLoadFromDirectory(directory, items, out var error));
        Assert.Contains("Shop 1 references missing item 424242.", error);
        Assert.Empty(catalog.Shops);

        // Comments and trailing commas are accepted by the load and by the manifest it reports.
        File.WriteAllText(shops, """
            // the night market
            [{ "id": 1, "name": "Night Market", "items": [{ "itemTemplateId": 1005, "stock": 1 },] }]
            """);
        // The successful load lists classes among the tables that fell back to defaults and leaves
        // item 1002 available in the passed-in item database.
        Assert.True(catalog.TryLoadFromDirectory(directory, items, out error), error);
        Assert.Equal("Night Market", Assert.Single(catalog.Shops.Values).Name);
        Assert.Contains("classes", catalog.TablesUsingDefaults);
        Assert.True(items.TryGet(1002, out _));
        // The manifest's content hash is 64 characters long. ContentVersion is built from "v", the
        // schema version, a dash and the hash's first 12 characters, and shopCount counts the
        // single shop.
        Assert.True(GameDataContentManifestBuilder.TryReadOrBuild(directory, out var manifest, out error), error);
        Assert.Equal(64, manifest.ContentHash.Length);
        Assert.Equal($"v{GameDataContentContract.SchemaVersion}-{manifest.ContentHash[..12]}", manifest.ContentVersion);
        Assert.Equal(1, manifest.Counts["shopCount"]);
    }

    [Fact]
    public void StudioBundleRoundTripsAndRefusesUnsafePaths()
    {
        // The companion's manifest entry records the same path, byte size and lower-case hex
        // SHA-256 as the bytes given to the bundle, so the manifest and the contents agree.
        var companion = Encoding.UTF8.GetBytes("review notes");
        var manifest = new StudioBundleManifest
        {
            Companions =
            [
                new StudioBundleCompanion
                {
                    Path = "companions/notes.txt", ContentType = "text/plain", ByteSize = companion.Length,
                    Sha256 = Convert.ToHexStringLower(SHA256.HashData(companion)), Lifecycle = "review-evidence",
                },
            ],
        };
        var package = Package();

        // Create packs the package, the companion bytes keyed by path and the manifest, and
        // TryRead returns all three. The manifest's Revision is never set here, so the rev-3 read
        // back comes from the package envelope's version field.
        var bundle = StudioBundle.Create(package, new Dictionary<string, byte[]> { ["companions/notes.txt"] = companion }, manifest);
        var contents = StudioBundle.TryRead(bundle)!;

        Assert.Equal(package, contents.Package);
        Assert.Equal("rev-3", contents.Manifest.Revision);
        Assert.Equal(companion, contents.Companions["companions/notes.txt"]);
        // A companion path with a parent-directory segment makes Create throw. IsAllowedAssetPath
        // likewise rejects a generated-model path containing .. segments while accepting the plain
        // one.
        Assert.Throws<InvalidDataException>(() => StudioBundle.Create(package, new Dictionary<string, byte[]> { ["../escape.txt"] = companion }));
        Assert.True(GameDataContentContract.IsAllowedAssetPath("RuntimeAssets/Models/Generated/sword.lmesh"));
        Assert.False(GameDataContentContract.IsAllowedAssetPath("RuntimeAssets/Models/Generated/../../secrets.lmesh"));
    }

    private static byte[] Package()
    {
        // Package builds an in-memory zip holding only envelope.json, with version fields, a
        // 64-character content hash and a package id and version. A fresh Guid on each call makes
        // every package distinct.
        var envelope = JsonSerializer.Serialize(new
        {
            envelopeVersion = 2,
            protocolVersion = 1,
            schemaVersion = 7,
            contentHash = new string('a', 64),
            package = new { id = Guid.NewGuid(), version = "rev-3" },
        });
        using var stream = new MemoryStream();
        // The zip is opened with leaveOpen set and disposed before ToArray, so its central
        // directory is written into the still-open stream. Reading the array earlier would give an
        // incomplete archive.
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry("envelope.json").Open()))
            writer.Write(envelope);
        return stream.ToArray();
    }

    [Fact]
    public void EditorSchemaNamesEveryContentTable()
    {
        var document = EditorSchemaBuilder.Build();
        var json = EditorSchemaBuilder.Serialize(document);

        // The schema keys its tables by name and records each table's id field. Items use
        // templateId, and the serialized JSON names creatureSpecs and scenarios.
        Assert.Contains("decisionPoints", document.Tables.Keys);
        Assert.Equal("templateId", document.Tables["items"].IdField);
        Assert.Contains("\"creatureSpecs\"", json);
        Assert.Contains("\"scenarios\"", json);
    }
}
