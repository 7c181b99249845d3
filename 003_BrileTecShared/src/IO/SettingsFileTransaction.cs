using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace BrileTec.Shared.IO;

/// <summary>
/// Serializes and persists changes over a settings document that may have been written by another
/// process. Callers reload while holding the lease, merge only keys they changed since their load,
/// and publish through an atomic replacement.
/// </summary>
public static class SettingsFileTransaction
{
    /// <summary>
    /// Takes the lease every settings reader and writer must share. Acquisition is bounded, so a
    /// second desktop process receives a diagnostic instead of blocking settings-bound service.
    /// </summary>
    public static IDisposable Acquire(string path)
    {
        // Case is folded so differently cased spellings of one path share a lock on
        // case-insensitive filesystems.
        var key = Path.GetFullPath(path).ToUpperInvariant();
        // Hashing keeps the mutex name a fixed length of hex characters whatever the path
        // contains; Local scopes it to the session.
        var lockName = "Local\\AldetoSettings-" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        var mutex = new Mutex(initiallyOwned: false, lockName);
        try
        {
            try
            {
                // Waits at most 250 ms, then reports contention as an IOException rather than
                // blocking.
                if (!mutex.WaitOne(TimeSpan.FromMilliseconds(250)))
                    throw new IOException("Settings are being updated by another process.");
            }
            catch (AbandonedMutexException)
            {
                // The prior owner stopped holding the lease; the last atomically published file is
                // still valid, so this process may proceed as the new owner.
            }
            // Reached with ownership both after a normal wait and after an abandoned one, which
            // still grants the mutex.
            return new Lease(mutex);
        }
        catch
        {
            // Only on failure; on success the lease owns and later disposes the mutex.
            mutex.Dispose();
            throw;
        }
    }

    private sealed class Lease(Mutex mutex) : IDisposable
    {
        public void Dispose()
        {
            // Must run on the acquiring thread, since a mutex is owned by a thread.
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }

    /// <summary>
    /// Replaces the destination in one filesystem operation after the new document is complete.
    /// Readers therefore observe either the old valid file or the new valid file.
    /// </summary>
    public static void WriteAtomic(string path, string json)
    {
        // A unique name in the same directory keeps concurrent writers apart and lets the move
        // stay a rename on one volume.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, json);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Only left behind if the write or move threw; after a successful move it no longer
            // exists.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Applies requested changes only where the requester's loaded snapshot still matches the
    /// current file. Nested object keys absent from either side are preserved, so unrelated panes
    /// remain independent while explicit null and array-element changes remain authoritative.
    /// </summary>
    public static JsonObject Merge(JsonObject current, JsonObject requested, JsonObject baseline)
    {
        foreach (var (key, value) in requested)
        {
            // A null baseline treats every requested key as changed.
            var original = baseline?[key];
            // Keys whose value the requester did not change since loading are skipped, leaving
            // another process's edit in place.
            if (baseline is not null && JsonNode.DeepEquals(original, value)) continue;
            // Recurses only when all three sides are objects; otherwise the requested value
            // replaces the whole key, including arrays and nulls.
            if (value is JsonObject nested && original is JsonObject originalNested && current[key] is JsonObject currentNested)
            {
                Merge(currentNested, nested, originalNested);
                continue;
            }
            // Cloned because a node may have only one parent, and so the caller's tree is not
            // shared with current.
            current[key] = value?.DeepClone();
        }
        return current;
    }
}
