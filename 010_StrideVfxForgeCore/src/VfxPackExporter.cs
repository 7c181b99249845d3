/*
 * Exports the selected effects, plus whatever VfxPackGraph.Closure adds for them, into an empty
 * directory as a pack.json manifest and one numbered JSON file per effect. Validation errors and
 * the caught exception types come back as a failed result with a status key, and only a successful
 * export carries an evidence hash.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace StrideVfxForge.Core;

public static class VfxPackExporter
{
    public static VfxPackExportResult Export(
        IEnumerable<VfxEffectSpec> catalog,
        IEnumerable<string> selectedIds,
        string directory,
        string packId = "forge.authored")
    {
        // Starts as the raw argument so the catch can still report a destination if GetFullPath
        // throws.
        var destination = directory;
        try
        {
            destination = Path.GetFullPath(directory);
            if (string.IsNullOrWhiteSpace(packId))
            {
                throw new ArgumentException("A pack identity is required.");
            }
            // A missing directory counts as empty, but any existing entry refuses the export so no
            // files are overwritten or mixed.
            if (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any())
            {
                return new VfxPackExportResult(false, "pack.export.destination_not_empty", destination, null,
                    Array.Empty<string>(), Array.Empty<string>());
            }

            var effects = VfxPackGraph.Closure(catalog, selectedIds);
            if (effects.Count == 0)
            {
                throw new VfxSpecException("pack.effects.empty");
            }
            // Only Error severity blocks export, and warnings are dropped.
            var invalid = effects.SelectMany(effect => VfxSpecValidator.Validate(effect).Messages)
                .Where(error => error.Severity == VfxValidationSeverity.Error)
                .Select(error => error.Message)
                .ToArray();
            if (invalid.Length > 0)
            {
                return new VfxPackExportResult(false, "pack.export.invalid", destination, null,
                    Array.Empty<string>(), invalid);
            }

            var manifest = new VfxPackManifest
            {
                Id = packId,
                Effects = effects.Select((effect, i) => new VfxPackEntry(effect.Id, $"effect-{i:D3}.json", null)).ToList(),
            };
            var manifestText = JsonSerializer.Serialize(manifest, VfxJson.CreateOptions(writeIndented: true));
            // The hash covers the manifest text followed by each serialized effect in order, which
            // is the same text the loop below writes.
            var evidence = VfxReviewEvidence.Hash(manifestText + string.Concat(effects.Select(VfxJson.SerializeEffect)));
            Directory.CreateDirectory(destination);
            File.WriteAllText(Path.Combine(destination, "pack.json"), manifestText);
            for (var i = 0; i < effects.Count; i++)
            {
                // Index i pairs each effect with its manifest entry, so the name and the content
                // match.
                File.WriteAllText(Path.Combine(destination, manifest.Effects[i].File), VfxJson.SerializeEffect(effects[i]));
            }
            return new VfxPackExportResult(true, "pack.exported", destination, evidence,
                effects.Select(e => e.Id).ToArray(), Array.Empty<string>());
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or VfxSpecException)
        {
            return new VfxPackExportResult(false, "pack.export.failed", destination, null,
                Array.Empty<string>(), [ex.Message]);
        }
    }
}
