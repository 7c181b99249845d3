using System.IO;

namespace BrileTec.Shared.Testing;

/// <summary>
/// Path rules for a Scenario Lab root handed to the client and for the files read from it.
/// Every failure throws (ArgumentException, IOException), which admission turns into a refusal.
/// </summary>
public static class ScenarioLabPaths
{
    /// <summary>
    /// Resolves the lab root, a relative one against the executable directory, and requires an
    /// existing directory.
    /// </summary>
    public static string Validate(string root, string executableDirectory)
    {
        if (string.IsNullOrWhiteSpace(root))
            throw new ArgumentException("Scenario Lab root is empty.", nameof(root));
        string full = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(root, Path.GetFullPath(executableDirectory)));
        if (!Directory.Exists(full))
            throw new DirectoryNotFoundException("Scenario Lab root does not exist.");
        return full;
    }

    /// <summary>
    /// The full path of a file directly inside the directory. A name that leaves the directory
    /// (separators, "..") is refused; with requireFile the file must exist.
    /// </summary>
    public static string Contained(string directory, string fileName, bool requireFile = false)
    {
        string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        string path = Path.GetFullPath(Path.Combine(root, fileName));
        if (!string.Equals(Path.GetDirectoryName(path), root, StringComparison.Ordinal))
            throw new ArgumentException("Scenario Lab file escapes its directory.", nameof(fileName));
        if (requireFile && !File.Exists(path))
            throw new FileNotFoundException("Scenario Lab file is missing.", path);
        return path;
    }
}
