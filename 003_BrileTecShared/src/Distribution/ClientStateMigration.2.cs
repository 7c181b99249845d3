using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrileTec.Shared.Distribution;
/// <summary>
/// Seeds the shared state directory from the per-player files of legacy locations —
/// and never over an existing file. Nothing is deleted; a conflicting file is parked
/// under <c>state\migrated\</c>, never dropped.
/// </summary>
public static class ClientStateMigration
{
    /// <summary>
    /// Folder under <c>state\</c> where a conflicting copy is parked. Never deleted
    /// automatically.
    /// </summary>
    public const string ParkingFolderName = "migrated";

    /// <summary>
    /// The copies that would be needed — "copying" is not always right:
    /// <list type="bullet">
    /// <item>destination missing → a plain copy;</item>
    /// <item>destination identical → nothing to do;</item>
    /// <item>destination different → keep it, and park the legacy copy under
    /// <see cref="ParkingFolderName"/>, timestamped — a legacy copy is never silently
    /// dropped.</item>
    /// </list>
    /// No file is moved or created.
    /// </summary>
    public static IReadOnlyList<ClientStateMigrationStep> Plan(
        string stateDirectory,
        IEnumerable<(string Label, string Directory)> legacyDirectories,
        DateTime utcNow)
    {
        var steps = new List<ClientStateMigrationStep>();
        var destination = Path.GetFullPath(stateDirectory);
        // Keyed by file name, case-insensitively, and holds the first legacy path planned for each
        // name. Later roots compare against that copy, because its destination does not exist yet
        // during planning.
        var planned = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // One stamp is shared by every conflict in this plan; 2024-03-05 14:07:09 UTC becomes
        // 20240305-140709.
        var stamp = utcNow.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);

        foreach (var (label, directory) in legacyDirectories)
        {
            // Blank entries are skipped rather than resolved to the working directory.
            if (string.IsNullOrWhiteSpace(directory)) continue;
            var source = Path.GetFullPath(directory);
            // Never plan a copy of a directory onto itself.
            if (string.Equals(source.TrimEnd(Path.DirectorySeparatorChar), destination.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                continue;

            var realLabel = SafeLabel(label);

            foreach (var name in ClientStateFiles.Names)
            {
                var from = Path.Combine(source, name);
                if (!File.Exists(from)) continue;

                var to = Path.Combine(destination, name);
                // Compare against the legacy copy already claimed by an earlier root, or
                // else the file already in the destination — byte-identical ones are ONE
                // fact, not a conflict.
                var existing = planned.TryGetValue(name, out var claimant) ? claimant
                    : File.Exists(to) ? to : null;

                if (existing is null)
                {
                    // The destination path is still free, so this is a plain copy that later roots
                    // must not duplicate.
                    steps.Add(new(name, from, to, Conflict: false));
                    planned[name] = from;
                }
                else if (SameContent(existing, from))
                {
                    // Identical — nothing to do.
                    continue;
                }
                else
                {
                    // Genuinely different — keep what is there (or the first legacy copy)
                    // and park THIS one under state\migrated\<label>-<date-time>\.
                    if (AlreadyParked(destination, realLabel, name, from)) continue;
                    steps.Add(new(name, from,
                        Path.Combine(destination, ParkingFolderName, realLabel + "-" + stamp, name),
                        Conflict: true));
                }
            }
        }

        return steps;
    }

    /// <summary>
    /// Carries the plan out and reports how many files actually landed. A destination
    /// that already exists is never overwritten.
    /// </summary>
    public static int Apply(IReadOnlyList<ClientStateMigrationStep> steps, Action<string>? log = null)
    {
        var moved = 0;
        foreach (var step in steps)
        {
            try
            {
                var directory = Path.GetDirectoryName(step.DestinationPath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                // Checked again at apply time because the file may have appeared since planning.
                // The Copy call also refuses to overwrite if a file lands between the check and
                // the copy.
                if (File.Exists(step.DestinationPath)) continue;

                File.Copy(step.SourcePath, step.DestinationPath, overwrite: false);
                moved++;
                // Only copies that landed are counted and logged; steps skipped because the
                // destination exists produce no message.
                log?.Invoke(step.Conflict
                    ? $"State migration: kept the existing {step.FileName}; parked the older copy from {step.SourcePath} at {step.DestinationPath}."
                    : $"State migration: copied {step.FileName} from {step.SourcePath}.");
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A locked or unreadable source file is skipped, not fatal: the affected
                // file simply was not seeded.
                log?.Invoke($"State migration: could not copy {step.FileName} from {step.SourcePath}: {error.Message}");
            }
        }
        return moved;
    }

    /// <summary>Whether an equal copy of <paramref name="name"/> is already parked for
    /// <paramref name="label"/> — across every timestamp folder for that label, so the
    /// same file is never parked again. Content-keyed: a genuinely DIFFERENT same-named
    /// file still gets its own parking.</summary>
    private static bool AlreadyParked(string state, string label, string name, string source)
    {
        var park = Path.Combine(state, ParkingFolderName);
        if (!Directory.Exists(park)) return false;
        // The pattern matches every timestamp folder for this label. A label that is a prefix of
        // another, such as a and a-b, also matches the longer label's folders.
        foreach (var folder in Directory.EnumerateDirectories(park, label + "-*"))
        {
            var again = Path.Combine(folder, name);
            if (File.Exists(again) && SameContent(again, source)) return true;
        }
        return false;
    }

    private static bool SameContent(string a, string b)
    {
        try
        {
            // Length first — a cheap check before reading bytes.
            var left = new FileInfo(a);
            var right = new FileInfo(b);
            if (left.Length != right.Length) return false;
            // Both files are read fully into memory for the byte comparison.
            return File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // An unreadable file counts as different, so the caller treats it as a conflict and
            // plans a parking copy.
            return false;
        }
    }

    private static string SafeLabel(string label)
    {
        // Labels become part of a folder name under "migrated\".
        var name = string.IsNullOrWhiteSpace(label) ? "legacy" : label;
        // Every character that is not a letter, digit or hyphen becomes a hyphen, so "Old Dir\x"
        // becomes "Old-Dir-x". Different labels can therefore map to the same folder.
        return new string(name.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '-').ToArray());
    }
}
