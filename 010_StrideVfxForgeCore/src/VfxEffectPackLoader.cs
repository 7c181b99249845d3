using System.Text.Json;

namespace StrideVfxForge.Core;

/// <summary>
/// Reads a curated effect pack: one saved <see cref="VfxEffectSpec"/> JSON per file in a
/// directory (top level only, .json). Nothing is trimmed, invented or omitted: every file is
/// decoded through the same JSON contract as the CLI, and it is only loaded when it passes
/// <see cref="VfxSpecValidator"/> — header-only for the unsupported-effect-type diagnostic, so a
/// Model3D/Trail file readable in the catalog stays loadable here too (that is how the failure
/// probes in a pack are represented). Files that do not load are reported with their path and
/// reason, never silently dropped, and duplicate effect ids fail the pack like the catalog does.
/// A missing or empty directory is a pack failure, not an empty success.
/// </summary>
public static class VfxEffectPackLoader
{
    /// <summary>Optional pack manifest filename inside a pack root.</summary>
    public const string ManifestFileName = "pack.json";

    private static readonly string[] MissingDirectoryError = ["Pack directory does not exist."];
    private static readonly string[] EmptyPackError = ["Pack directory contains no effect .json files."];

    /// <summary>Loads every effect JSON file directly inside <paramref name="directory"/> (non-recursive) with manifest validation/dependency policy when a manifest exists.</summary>
    public static VfxEffectPackLoadResult LoadDirectory(string directory)
    {
        // GetFullPath throws on malformed input. The failure is then reported against the raw
        // argument, because no full path exists yet.
        string fullPath;
        try
        {
            fullPath = Path.GetFullPath(directory);
        }
        catch (Exception exception)
        {
            return new VfxEffectPackLoadResult(directory, [], [new VfxEffectPackFileResult(directory, null, false,
                [$"Invalid pack path: {exception.Message}"])]);
        }

        // A missing directory is a failed pack, not an empty success, so it gets a failing entry
        // instead of an empty file list.
        if (!Directory.Exists(fullPath))
        {
            return new VfxEffectPackLoadResult(fullPath, [], [new VfxEffectPackFileResult(fullPath, null, false, MissingDirectoryError)]);
        }

        List<VfxEffectSpec> effects = [];
        List<VfxEffectPackFileResult> files = [];

        string manifestPath = Path.Combine(fullPath, ManifestFileName);
        // If the root itself or the manifest is a reparse point, the whole pack is rejected before
        // any content is read.
        if (HasLinkedPath(fullPath, fullPath) || HasLinkedPath(manifestPath, fullPath))
        {
            return new VfxEffectPackLoadResult(fullPath, effects,
                [new VfxEffectPackFileResult(manifestPath, null, false, ["pack.entry.link_not_supported"])]);
        }
        VfxPackManifest? manifest = VfxPackGraph.ReadManifest(manifestPath, files);
        // Any manifest read failure stops loading. No effect file is decoded, and the effects list
        // stays empty.
        if (files.Any(static f => !f.Success))
        {
            return new VfxEffectPackLoadResult(fullPath, effects, files) { Manifest = manifest };
        }

        // Ids are compared case-insensitively, so ids that differ only in case are treated as
        // duplicates.
        Dictionary<string, string> seenIds = new(StringComparer.OrdinalIgnoreCase);
        // With a manifest only the manifest-named entries load; other
        // *.json files in the root (stray scratch files, .export.json sidecars) are not loaded.
        IEnumerable<string> ordered = manifest is not null
            ? manifest.Effects.Select(e => Path.Combine(fullPath, e.File))
            : Directory.EnumerateFiles(fullPath, "*.json", SearchOption.TopDirectoryOnly);
        // Sorting makes load order, and so which file counts as the first owner of a duplicate id,
        // independent of filesystem enumeration order.
        foreach (string file in ordered.OrderBy(static f => f, StringComparer.OrdinalIgnoreCase))
        {
            // The manifest is skipped whether it was enumerated or named as an entry in itself.
            if (string.Equals(Path.GetFileName(file), ManifestFileName, StringComparison.OrdinalIgnoreCase)) continue;
            // Manifest entries may hold ".." segments or rooted paths, and Path.Combine returns a
            // rooted second argument unchanged, so containment is checked on the resolved path.
            if (!IsInsideRoot(file, fullPath))
            {
                files.Add(new VfxEffectPackFileResult(file, null, false, ["pack.entry.outside_root"]));
                continue;
            }
            if (HasLinkedPath(file, fullPath))
            {
                files.Add(new VfxEffectPackFileResult(file, null, false, ["pack.entry.link_not_supported"]));
                continue;
            }
            files.Add(LoadFile(file, effects, seenIds));
        }
        if (manifest is not null)
        {
            foreach (VfxPackEntry entry in manifest.Effects)
            {
                // Every manifest entry needs a result at its combined path that carries the
                // declared id. A file that failed to parse, was skipped, or holds another id adds
                // a mismatch on top of its own failure.
                if (!files.Any(f => string.Equals(f.FilePath, Path.Combine(fullPath, entry.File), StringComparison.OrdinalIgnoreCase)
                                  && string.Equals(f.EffectId, entry.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    // This result records the entry's relative file name, not the combined path.
                    files.Add(new VfxEffectPackFileResult(entry.File, entry.Id, false, ["pack.entry.identity_mismatch"]));
                }
            }
            foreach (VfxPackEntry entry in manifest.Effects.Where(static e => e.Preview is not null))
            {
                string preview = Path.Combine(fullPath, entry.Preview!);
                if (!IsInsideRoot(preview, fullPath) || HasLinkedPath(preview, fullPath) || !File.Exists(preview))
                {
                    files.Add(new VfxEffectPackFileResult(preview, entry.Id, false, ["pack.preview.unavailable"]));
                }
            }
            // Dependency checks run only over effects that actually loaded.
            foreach (string message in VfxPackGraph.Validate(effects, manifest.Dependencies))
            {
                files.Add(new VfxEffectPackFileResult(ManifestFileName, null, false, [message]));
            }
        }
        // This is reached only when nothing at all was reported, for example no .json files and no
        // manifest entries.
        if (files.Count == 0)
        {
            files.Add(new VfxEffectPackFileResult(fullPath, null, false, EmptyPackError));
        }

        return new VfxEffectPackLoadResult(fullPath, effects, files) { Manifest = manifest };
    }


    private static bool IsInsideRoot(string path, string root)
    {
        string relative;
        try
        {
            relative = Path.GetRelativePath(root, Path.GetFullPath(path));
        }
        catch (ArgumentException)
        {
            return false;
        }
        // "." is the root itself and is not treated as an entry inside it.
        return relative != "."
            && relative != ".."
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
            && !Path.IsPathRooted(relative);
    }

    /// <summary>
    /// Walks from the path up through its ancestors, up to and including the root, and reports true
    /// if any existing link is found. For a path outside the root, the walk continues to the
    /// filesystem root.
    /// </summary>
    private static bool HasLinkedPath(string path, string root)
    {
        // A path that does not exist is treated as a file. Since it does not exist, only its
        // existing ancestors are tested.
        FileSystemInfo? current = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
        while (current is not null)
        {
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0) return true;
            if (string.Equals(current.FullName, root, StringComparison.OrdinalIgnoreCase)) break;
            current = current is FileInfo file ? file.Directory : ((DirectoryInfo)current).Parent;
        }
        return false;
    }

    private static VfxEffectPackFileResult LoadFile(string file,
        List<VfxEffectSpec> effects, Dictionary<string, string> seenIds)
    {
        VfxEffectSpec? spec;
        try
        {
            spec = VfxJson.DeserializeEffect(File.ReadAllText(file));
        }
        catch (Exception exception)
        {
            return new VfxEffectPackFileResult(file, null, false, [$"JSON parse failed: {exception.Message}"]);
        }

        // Validation receives the decoded value even when it is null.
        VfxValidationResult validation = VfxSpecValidator.Validate(spec);
        if (!validation.IsValid)
        {
            // Only Error-severity messages are reported, and warnings alone never fail a file.
            string[] messages = validation.Messages
                .Where(static m => m.Severity == VfxValidationSeverity.Error)
                .Select(static m => $"{m.Code} {m.Path}: {m.Message}")
                .ToArray();
            return new VfxEffectPackFileResult(file, spec?.Id, false, messages);
        }

        // This relies on a valid result meaning the spec and its id are present.
        if (seenIds.TryGetValue(spec!.Id, out string? firstFile))
        {
            return new VfxEffectPackFileResult(file, spec.Id, false,
                [$"Duplicate effect id '{spec.Id}' (already defined in '{Path.GetFileName(firstFile)}')."]);
        }

        // The first file is recorded so later duplicates can name it. A duplicate is never added
        // to the effects list.
        seenIds[spec.Id] = file;
        effects.Add(spec);
        return new VfxEffectPackFileResult(file, spec.Id, true, []);
    }
}
