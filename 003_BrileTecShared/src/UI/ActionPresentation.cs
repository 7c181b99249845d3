/*
 * Gates user actions on server confirmation. TryBegin marks a key pending with a new version and a
 * deadline, and TransportResult records whether the send left the client. Present settles a
 * pending entry when its observed callback succeeds or its deadline passes. All tracker state is
 * guarded by one lock.
 */
namespace BrileTec.Shared.UI
{
    using System;
    using System.Collections.Generic;

    public readonly record struct ActionPresentation(bool Available, bool Pending = false, string DisabledReason = null, string Result = null)
    {
        public bool CanExecute => Available && !Pending;
    }

    public sealed class ActionRequestTracker
    {
        private sealed record Entry(long Version, double Deadline, Func<bool> Observed, bool Pending, string Result);
        private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
        private readonly object _sync = new();

        /// <summary>
        /// Returns 0 for an unknown key, and 0 never matches an entry because versions are
        /// pre-incremented from 1.
        /// </summary>
        public long Version(string key) { lock (_sync) return _entries.TryGetValue(key, out var e) ? e.Version : 0; }
        public ActionPresentation Present(string key, bool available, string reason, double now)
        {
            lock (_sync)
            {
                if (!_entries.TryGetValue(key, out var entry)) return new(available, false, reason);
                // Present changes state here. The observed callback is checked before the
                // deadline, so a confirmation seen after the deadline still counts as success.
                if (entry.Pending && entry.Observed()) _entries[key] = entry = entry with { Pending = false, Result = "Server state updated." };
                else if (entry.Pending && now >= entry.Deadline) _entries[key] = entry = entry with { Pending = false, Result = "No confirmation received. Check the current state before retrying." };
                return new(available, entry.Pending, entry.Pending ? "Waiting for the server…" : reason, entry.Result);
            }
        }
        public bool TryBegin(string key, bool available, string reason, double now, Func<bool> observed)
        {
            lock (_sync)
            {
                var presentation = Present(key, available, reason, now);
                if (!presentation.CanExecute) return false;
                // Above 256 entries, only non-pending entries are pruned, so in-flight requests
                // keep their outcome.
                if (_entries.Count > 256) foreach (var stale in new List<string>(_entries.Keys)) if (!_entries[stale].Pending) _entries.Remove(stale);
                // The deadline is eight units of now later; for example, now 100 gives 108.
                _entries[key] = new(++_version, now + 8, observed, true, "Sending request…");
                return true;
            }
        }
        /// <summary>Records the transport result.
        /// Pending is proof that the request left the client and is awaiting a server observation;
        /// a failed or abandoned send must be immediately retryable.</summary>
        public void TransportResult(string key, bool sent, string message, long? version = null)
        { lock (_sync) if (_entries.TryGetValue(key, out var e) && (version is null || version == e.Version)) _entries[key] = e with { Pending = sent && e.Pending, Result = sent ? (e.Pending ? "Request sent; awaiting server state." : e.Result) : message }; }
        public void Clear() { lock (_sync) _entries.Clear(); }
        /// <summary>
        /// When a caller passes a version to TransportResult, a result carrying a superseded
        /// version is ignored.
        /// </summary>
        private long _version;
    }
}
