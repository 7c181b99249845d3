// Stands in for Stride (Stride.Core.IO.VirtualFileSystem, which the served Stride.Core lacks): mount points over the real file system.
namespace Stride.Core.IO;

public static class VirtualFileSystem
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, string> Mounts = new(StringComparer.Ordinal);

    /// <summary>Makes a real directory visible under a virtual mount point such as "/shaders".</summary>
    public static void MountFileSystem(string mountPoint, string path)
    {
        ArgumentException.ThrowIfNullOrEmpty(mountPoint);
        ArgumentException.ThrowIfNullOrEmpty(path);
        lock (Gate)
        {
            Mounts[mountPoint.TrimEnd('/')] = path;
        }
    }

    /// <summary>Whether the virtual path names an existing directory under a mount point.</summary>
    public static bool DirectoryExists(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        return ResolvePath(path) is { } physical && Directory.Exists(physical);
    }

    private static string? ResolvePath(string path)
    {
        var trimmed = path.TrimEnd('/');
        lock (Gate)
        {
            foreach (var (mountPoint, physicalRoot) in Mounts)
            {
                if (trimmed == mountPoint)
                {
                    return physicalRoot;
                }

                if (trimmed.StartsWith(mountPoint + "/", StringComparison.Ordinal))
                {
                    return Path.Combine(physicalRoot, trimmed[(mountPoint.Length + 1)..].Replace('/', Path.DirectorySeparatorChar));
                }
            }
        }

        return null;
    }
}
