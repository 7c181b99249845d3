/*
 * Copies shader sources into a `shaders` folder under the app base directory and mounts that
 * folder at the virtual `/shaders` path, once per process. Sources come from local `.sdsl` files,
 * from Stride NuGet package `Assets` folders, and from resources embedded in this assembly.
 * Package folders are found through the app's `.deps.json` files and the usual NuGet cache
 * locations. `EnsureMounted` builds the mirror before mounting it and publishes the directory list
 * only after both steps have run. The diagnostic members call `EnsureMounted` first, so they
 * always see a mirror that has been built.
 */
using Stride.Core.IO;
using System.Reflection;
using System.Text.Json;

namespace StrideVfxForge.Stride;

/// <summary>
/// Lets Stride's runtime shader compiler inherit the Forge shader sources through
/// the virtual file system. Some hosts pin Stride's shader assets to their own
/// compiler versions; the checked-in Forge sources are therefore compiled from
/// one explicit directory mounted for shader data.
/// </summary>
public static class ForgeShaderSourceMount
{
    /// <summary>
    /// Serializes the first mount, so concurrent callers never build the mirror twice.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Stays 0 until the first mount finishes, then becomes 1; it is an int so it can be read and
    /// written through `Volatile`.
    /// </summary>
    private static int _mounted;
    private static IReadOnlyList<string> _mountedDirectories = Array.Empty<string>();

    /// <summary>Directories made visible to Stride's shader data mount.</summary>
    public static IReadOnlyList<string> MountedDirectoriesForDiagnostics
    {
        // Reading this mounts the mirror first, so callers never see the empty initial array after
        // setup.
        get { EnsureMounted(); return _mountedDirectories; }
    }

    /// <summary>Resolves a shader's current backing file after the mirror has been mounted.</summary>
    /// <remarks>Shader names are flat SDSL association names, so path syntax is stripped
    /// defensively before it reaches the file system.</remarks>
    public static bool TryResolveShaderSourcePathForDiagnostics(string shaderName, out string path)
    {
        // A null name throws `ArgumentNullException`; an empty or whitespace name throws
        // `ArgumentException`.
        ArgumentException.ThrowIfNullOrWhiteSpace(shaderName);
        // Keeps only the last path segment, so "sub/../Foo" becomes "Foo" and can't point outside
        // a mounted directory.
        string fileName = Path.GetFileName(shaderName);
        if (string.IsNullOrWhiteSpace(Path.GetExtension(fileName)))
            fileName += ".sdsl";
        foreach (string directory in MountedDirectoriesForDiagnostics)
        {
            string candidate = Path.Combine(directory, fileName);
            // Missing files are skipped rather than reported, so the method returns false only
            // after every directory has been checked.
            if (!File.Exists(candidate)) continue;
            path = candidate;
            return true;
        }
        path = string.Empty;
        return false;
    }

    /// <summary>Mounts the compatible shader mirror once.</summary>
    public static void EnsureMounted()
    {
        // The fast path takes no lock once mounting is done; the volatile read pairs with the
        // volatile write below.
        if (Volatile.Read(ref _mounted) == 1)
            return;

        lock (SyncRoot)
        {
            // Checked again under the lock because another thread may have finished mounting while
            // this one waited.
            if (_mounted == 1)
                return;

            // The mirror is filled before the mount, so the virtual path never exposes a
            // half-copied folder; if copying throws, `_mounted` stays 0 and the next call retries.
            string shaderMirrorDirectory = EnsureShaderMirrorDirectory();
            TryMountShaderMirror(shaderMirrorDirectory);
            _mountedDirectories = new[] { shaderMirrorDirectory };
            // Written last, so any thread that reads 1 also sees the directory list assigned just
            // above.
            Volatile.Write(ref _mounted, 1);
        }
    }

    private static string EnsureShaderMirrorDirectory()
    {
        string mirrorRoot = Path.Combine(AppContext.BaseDirectory, "shaders");
        Directory.CreateDirectory(mirrorRoot);

        // Compares names case-insensitively, so "Foo.sdsl" and "foo.sdsl" count as one shader and
        // the higher-precedence source wins.
        var copied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string source in EnumerateShaderSourceFiles())
        {
            string fileName = Path.GetFileName(source);
            if (string.IsNullOrWhiteSpace(fileName) || !copied.Add(fileName))
                continue;

            string destination = Path.Combine(mirrorRoot, fileName);
            // Unchanged files are left alone, which keeps repeated startups from rewriting the
            // whole mirror.
            if (NeedsCopy(source, destination))
                File.Copy(source, destination, overwrite: true);
        }

        // Also write SDSL embedded in the Forge renderer assembly.
        Assembly assembly = typeof(ForgeShaderSourceMount).Assembly;
        // Embedded shaders are written after the disk copies, so one with the same file name
        // overwrites the copied file.
        foreach (string name in assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("StrideVfxForge.Stride.Assets.Shaders.", StringComparison.Ordinal)))
        {
            // The resource prefix is stripped to give the file name, e.g.
            // "StrideVfxForge.Stride.Assets.Shaders.Foo.sdsl" becomes "Foo.sdsl".
            string destination = Path.Combine(mirrorRoot, name["StrideVfxForge.Stride.Assets.Shaders.".Length..]);
            using Stream resource = assembly.GetManifestResourceStream(name)!;
            using var ms = new MemoryStream();
            resource.CopyTo(ms);
            byte[] bytes = ms.ToArray();
            // Compares whole contents byte by byte, so the file is rewritten only when the bytes
            // differ.
            if (!File.Exists(destination) || !File.ReadAllBytes(destination).AsSpan().SequenceEqual(bytes))
                File.WriteAllBytes(destination, bytes);
        }
        return mirrorRoot;
    }

    private static void TryMountShaderMirror(string shaderMirrorDirectory)
    {
        try
        {
            // If `/shaders` is already mounted, the existing mount is kept and this mirror is not
            // mounted over it.
            if (!VirtualFileSystem.DirectoryExists("/shaders"))
                VirtualFileSystem.MountFileSystem("/shaders", shaderMirrorDirectory);
        }
        catch
        {
            // A pre-mounted overlay in the same process is still useful as a source
            // for the private mirror above and must not take the host down.
        }
    }

    private static bool NeedsCopy(string source, string destination)
    {
        if (!File.Exists(destination))
            return true;

        var sourceInfo = new FileInfo(source);
        var destinationInfo = new FileInfo(destination);
        // Copies when the size differs or the source is newer, e.g. same length but a later source
        // write time; a same-size edit with an older timestamp is not copied.
        return sourceInfo.Length != destinationInfo.Length ||
               sourceInfo.LastWriteTimeUtc > destinationInfo.LastWriteTimeUtc;
    }

    private static IEnumerable<string> EnumerateShaderSourceFiles()
    {
        // Order is highest precedence first: the first file seen for a name wins, so
        // workspace-local Forge shaders override the Stride package shaders by filename.
        foreach (string path in EnumerateLocalShaderSourceFiles())
            yield return path;
        // Package roots come after local files, so a local shader shadows a package shader of the
        // same name.
        foreach (string root in EnumerateStridePackageAssetRoots())
            foreach (string path in EnumerateFiles(root, "*.sdsl", SearchOption.AllDirectories))
                yield return path;
    }

    private static IEnumerable<string> EnumerateLocalShaderSourceFiles()
    {
        string baseDirectory = AppContext.BaseDirectory;
        string shaderDirectory = Path.Combine(baseDirectory, "Assets", "Shaders");
        // `Assets/Shaders` is listed before the base directory, so it wins when both hold the same
        // file name.
        foreach (string path in EnumerateFiles(shaderDirectory, "*.sdsl", SearchOption.TopDirectoryOnly))
            yield return path;
        foreach (string path in EnumerateFiles(baseDirectory, "*.sdsl", SearchOption.TopDirectoryOnly))
            yield return path;
    }

    private static IEnumerable<string> EnumerateStridePackageAssetRoots()
    {
        foreach (string packagePath in EnumerateStridePackagePaths())
        {
            foreach (string nugetRoot in EnumerateNuGetPackageRoots())
            {
                // A deps path such as "stride.engine/<version>" becomes
                // "<nugetRoot>/stride.engine/<version>/stride/Assets", with separators normalized
                // for the OS.
                string assetRoot = Path.Combine(
                    nugetRoot,
                    packagePath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar),
                    "stride",
                    "Assets");
                if (Directory.Exists(assetRoot))
                    yield return assetRoot;
            }
        }

        // Installed package versions are scanned after the deps-listed ones, so the versions the
        // app actually references take precedence by file name.
        foreach (string fallback in EnumerateInstalledStridePackageAssetRoots())
            yield return fallback;
    }

    private static IEnumerable<string> EnumerateStridePackagePaths()
    {
        foreach (string depsFile in EnumerateDepsJsonFiles())
        {
            foreach (string path in ReadStridePackagePaths(depsFile))
                yield return path;
        }
    }

    private static IEnumerable<string> EnumerateDepsJsonFiles()
    {
        string root = AppContext.BaseDirectory;
        if (!Directory.Exists(root))
            yield break;

        foreach (string file in Directory.EnumerateFiles(root, "*.deps.json", SearchOption.TopDirectoryOnly))
            yield return file;
    }

    private static string[] ReadStridePackagePaths(string depsFile)
    {
        try
        {
            using FileStream stream = File.OpenRead(depsFile);
            using var document = JsonDocument.Parse(stream);
            // A deps file without a `libraries` object adds no package paths.
            if (!document.RootElement.TryGetProperty("libraries", out JsonElement libraries))
                return Array.Empty<string>();

            var paths = new List<string>();
            foreach (JsonProperty library in libraries.EnumerateObject())
            {
                if (!library.Name.StartsWith("Stride.", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Only `package` entries whose names start with "Stride." are kept; project
                // references and other libraries are skipped.
                if (!library.Value.TryGetProperty("type", out JsonElement type) ||
                    !string.Equals(type.GetString(), "package", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (!library.Value.TryGetProperty("path", out JsonElement path))
                    continue;
                string? value = path.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                    paths.Add(value);
            }
            return paths.ToArray();
        }
        catch
        {
            // A malformed file, or any value of the wrong JSON kind, drops the whole file's list
            // instead of failing the mount.
            return Array.Empty<string>();
        }
    }

    private static IEnumerable<string> EnumerateNuGetPackageRoots()
    {
        // Roots come in precedence order and the same folder may be yielded more than once;
        // duplicates are harmless because files are later deduplicated by name.
        string? env = Environment.GetEnvironmentVariable("NUGET_PACKAGES");
        if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env))
            yield return env;

        string? userProfile = Environment.GetEnvironmentVariable("USERPROFILE");
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            string path = Path.Combine(userProfile, ".nuget", "packages");
            if (Directory.Exists(path))
                yield return path;
        }

        string? home = Environment.GetEnvironmentVariable("HOME");
        if (!string.IsNullOrWhiteSpace(home))
        {
            string path = Path.Combine(home, ".nuget", "packages");
            if (Directory.Exists(path))
                yield return path;
        }

        string profileFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!string.IsNullOrWhiteSpace(profileFolder))
        {
            string path = Path.Combine(profileFolder, ".nuget", "packages");
            if (Directory.Exists(path))
                yield return path;
        }
    }

    private static IEnumerable<string> EnumerateInstalledStridePackageAssetRoots()
    {
        foreach (string nugetRoot in EnumerateNuGetPackageRoots())
        {
            // Matches every package folder starting with "stride." and then every version folder
            // beneath it.
            foreach (string packageRoot in EnumerateDirectories(nugetRoot, "stride.*"))
            {
                foreach (string versionRoot in EnumerateDirectories(packageRoot, "*"))
                {
                    string assetRoot = Path.Combine(versionRoot, "stride", "Assets");
                    if (Directory.Exists(assetRoot))
                        yield return assetRoot;
                }
            }
        }
    }

    private static string[] EnumerateDirectories(string path, string searchPattern)
    {
        try
        {
            // `ToArray` runs the lazy enumeration inside the try, so access errors are caught here
            // and not later in the caller's `foreach`.
            return Directory.EnumerateDirectories(path, searchPattern, SearchOption.TopDirectoryOnly).ToArray();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    private static string[] EnumerateFiles(string path, string searchPattern, SearchOption searchOption)
    {
        try
        {
            // A missing directory gives an empty array; any enumeration error inside the try also
            // gives an empty array.
            return Directory.Exists(path)
                ? Directory.EnumerateFiles(path, searchPattern, searchOption).ToArray()
                : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
