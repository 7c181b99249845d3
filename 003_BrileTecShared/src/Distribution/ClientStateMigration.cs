using System.Globalization;
using System.IO;

namespace BrileTec.Shared.Distribution;

/// <summary>
/// One file the startup migration seam would copy into the new state
/// directory. <see cref="Conflict"/> steps copy the losing file into a
/// timestamped parking folder instead of overwriting the winner.
/// </summary>
public sealed record ClientStateMigrationStep(
    string FileName,
    string SourcePath,
    string DestinationPath,
    bool Conflict);

/// <summary>
/// The pure planning half of the one-way startup migration: when the
/// resolved state directory differs from a formerly used one, carry the
/// state files into it — no Talnodor re-login, and the shared companion key
/// keeps every account on the device on one server row. Planning only reads;
/// the one startup call site decides when, and what, to apply.
/// <para>
/// The migration is one-way and non-destructive: nothing is ever deleted,
/// and the old copies are left in place. When both locations already hold a
/// file with different bytes, the winner stays in the state directory and the
/// older copy is parked under <c>migrated/&lt;source-label&gt;-&lt;timestamp&gt;/</c>
/// (logged in full, so a clean device can get its prior identity back by
/// hand). A file parked once stays parked: unchanged caller content never
/// parks a second timestamped copy.
/// </para>
/// </summary>
public static class ClientStateMigration
{
    /// <summary>The parking folder under the state directory.</summary>
    public const string ParkingFolderName = "migrated";

    /// <summary>
    /// Plans the migration of every name in <see cref="ClientStateFiles.Names"/>
    /// from the labelled legacy directories into the state directory. A
    /// candidate equal to the state directory itself is skipped: a
    /// same-directory "migration" would be a park-over-self.
    /// </summary>
    public static IReadOnlyList<ClientStateMigrationStep> Plan(
        string stateDirectory,
        IEnumerable<(string Label, string Path)> legacyDirectories,
        DateTime utcNow)
    {
        var steps = new List<ClientStateMigrationStep>();
        var state = Path.GetFullPath(stateDirectory);
        // Maps each file name to the first legacy source planned for it, ignoring case so names
        // differing only in case share one winner.
        var plannedFromLegacy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Invariant culture keeps the stamp's digits fixed across locales; one stamp is shared by
        // every file parked in this run.
        var stamp = utcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // Order matters: an earlier legacy directory wins over later ones when the state directory
        // lacks the file.
        foreach (var (label, candidate) in legacyDirectories)
        {
            if (string.IsNullOrWhiteSpace(candidate))
            {
                continue;
            }

            var legacy = Path.GetFullPath(candidate);
            // Trailing separators are trimmed so "C:\a\" and "C:\a" compare equal, and the
            // comparison ignores case.
            if (string.Equals(
                legacy.TrimEnd(Path.DirectorySeparatorChar),
                state.TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Labels that reduce to the same safe text share parking folders and the
            // already-parked check.
            var safeLabel = SafeLabel(label);
            foreach (var name in ClientStateFiles.Names)
            {
                var source = Path.Combine(legacy, name);
                if (!File.Exists(source))
                {
                    continue;
                }

                var destination = Path.Combine(state, name);

                // The winner among multiple legacy copies is the first
                // legacy source already planned; otherwise the state
                // directory's current file.
                var plannedSource = plannedFromLegacy.TryGetValue(name, out var planned) ? planned : null;
                // A planned legacy source wins even though nothing is copied yet, and the state
                // directory's own file is then not consulted.
                var existingWinner = plannedSource ?? (File.Exists(destination) ? destination : null);
                if (existingWinner is null)
                {
                    // A plain copy; recording the source makes later legacy copies of this name
                    // compare against it.
                    steps.Add(new ClientStateMigrationStep(name, source, destination, false));
                    plannedFromLegacy[name] = source;
                    continue;
                }

                // Identical bytes need no step, and a loser parked under this label by an earlier
                // run is not parked again.
                if (SameContent(existingWinner, source) || AlreadyParked(state, safeLabel, name, source))
                {
                    continue;
                }

                // Yields migrated/<safe-label>-<stamp>/<name> under the state directory.
                var parked = Path.Combine(state, ParkingFolderName, $"{safeLabel}-{stamp}", name);
                steps.Add(new ClientStateMigrationStep(name, source, parked, true));
            }
        }

        return steps;
    }

    /// <summary>
    /// Applies planned steps: copies never overwrite, and each applied copy
    /// reports its full path pair — a no-longer-used state directory's
    /// original files invite manual disposal, and a remembered location
    /// should be recoverable.
    /// </summary>
    /// <returns>How many files were copied.</returns>
    public static int Apply(
        IReadOnlyList<ClientStateMigrationStep> steps,
        Action<string>? log = null)
    {
        var copied = 0;
        foreach (var step in steps)
        {
            try
            {
                // This also creates the parking subfolder; a failure here is caught below and
                // skips only this step.
                var parent = Path.GetDirectoryName(step.DestinationPath);
                if (!string.IsNullOrEmpty(parent))
                {
                    Directory.CreateDirectory(parent);
                }

                // An existing destination is left untouched and not counted, so re-running Apply
                // on the same steps copies nothing twice.
                if (File.Exists(step.DestinationPath))
                {
                    continue;
                }

                // If the file appears after the check, overwrite:false throws and the catch logs
                // it instead of replacing it.
                File.Copy(step.SourcePath, step.DestinationPath, overwrite: false);
                copied++;
                log?.Invoke(step.Conflict
                    ? $"State migration: kept the existing {step.FileName}; parked the older copy from {step.SourcePath} at {step.DestinationPath}."
                    : $"State migration: copied {step.FileName} from {step.SourcePath}.");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Failures are logged per step and never stop the remaining steps.
                log?.Invoke($"State migration: could not copy {step.FileName} from {step.SourcePath}: {exception.Message}");
            }
        }

        return copied;
    }

    /// <summary>
    /// True when a parked folder for the label already holds a byte-identical
    /// copy of the file, so a repeated run does not park the same loser a
    /// second time.
    /// </summary>
    private static bool AlreadyParked(string state, string label, string name, string source)
    {
        var parking = Path.Combine(state, ParkingFolderName);
        if (!Directory.Exists(parking))
        {
            return false;
        }

        // Any stamp for this label matches, so a copy parked in an earlier run still counts.
        foreach (var folder in Directory.EnumerateDirectories(parking, label + "-*"))
        {
            var parked = Path.Combine(folder, name);
            if (File.Exists(parked) && SameContent(parked, source))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Identical size and bytes. The state files are small; a read failure on
    /// either side reads as "not the same" so the conflict path parks rather
    /// than guessing.
    /// </summary>
    private static bool SameContent(string a, string b)
    {
        try
        {
            var infoA = new FileInfo(a);
            var infoB = new FileInfo(b);
            // Differing sizes settle the answer without reading either file.
            if (infoA.Length != infoB.Length)
            {
                return false;
            }

            return File.ReadAllBytes(a).AsSpan().SequenceEqual(File.ReadAllBytes(b).AsSpan());
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The label reduced to safe folder-name characters.</summary>
    private static string SafeLabel(string label)
    {
        var source = string.IsNullOrWhiteSpace(label) ? "legacy" : label;
        // Every other character, including '.', spaces and separators, becomes '-', e.g. "old dir"
        // becomes "old-dir".
        var chars = source.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '-').ToArray();
        return new string(chars);
    }
}
