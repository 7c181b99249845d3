/*
 * Renames an oversized log file into numbered backups, and reads the size cap from environment
 * variables, for FileLogger.
 */
using System;
using System.IO;

namespace BrileTec.Shared.Logging
{
/// <summary>
/// Size-based rotation for long-lived server/client log files.
/// Rename: base → base.1, base.1 → base.2 (up to the requested number of copies).
/// </summary>
public static class LogRotation
{
    public static bool RotateIfNeeded(string path, long currentLengthBytes, long maxBytes, int keepFiles)
    {
        // Returns false without touching any file when rotation is off (0, negative or
        // long.MaxValue) or the size is under the cap.
        if (maxBytes <= 0 || maxBytes == long.MaxValue || currentLengthBytes < maxBytes)
            return false;

        try
        {
            if (!File.Exists(path))
                return false;

            var keep = Math.Max(1, keepFiles);
            // Shifts the oldest copy first so nothing is overwritten too early: with keep 3, .2
            // becomes .3 and then .1 becomes .2. With keep 1 the loop is skipped and .1 is simply
            // replaced.
            for (var i = keep - 1; i >= 1; i--)
            {
                var older = $"{path}.{i}";
                if (File.Exists(older))
                    File.Move(older, $"{path}.{i + 1}", overwrite: true);
            }

            // Any I/O failure, such as a locked file, returns false, and the caller then keeps
            // appending to the same file.
            File.Move(path, path + ".1", overwrite: true);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static long ResolveMaxFileBytesFromEnvironment()
    {
        try
        {
            // ALDETO_LOG_ROTATE=0 gives long.MaxValue, which turns rotation off;
            // ALDETO_LOG_MAX_MB=8 gives 8,388,608 bytes; unset, invalid or non-positive values
            // fall back to 32 MiB.
            var off = Environment.GetEnvironmentVariable("ALDETO_LOG_ROTATE");
            if (string.Equals(off, "0", StringComparison.OrdinalIgnoreCase))
                return long.MaxValue;

            var mb = Environment.GetEnvironmentVariable("ALDETO_LOG_MAX_MB");
            if (long.TryParse(mb, out var n) && n > 0)
                return n * 1024L * 1024L;
        }
        catch { }

        return DefaultMaxFileBytes;
    }

    /// <summary>32 MiB soft cap per log file unless overridden.</summary>
    public const long DefaultMaxFileBytes = 32L * 1024 * 1024;
}
}
