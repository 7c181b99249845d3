/*
 * Tracks one review session over a definition's subjects: which subject is selected, whether an
 * action is running, and the feedback recorded for the selected subject. Begin only starts an
 * action when the caller's revision and hash match the selected subject. Complete clears the busy
 * flag and stores any error, and CreateFeedback refuses while busy, closed or after a failed
 * action. A separate generic registry groups resources by owner string so that one owner's
 * resources can be removed together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace ReviewLab.Core;

public sealed class LabSession
{
    public LabDefinition Definition { get; }
    public int SelectedIndex { get; private set; }
    public LabSubject Selected => Definition.Subjects[SelectedIndex];
    public bool Busy { get; private set; }
    public bool Closed { get; private set; }
    public string? Error { get; private set; }
    public string SessionId { get; } = Guid.NewGuid().ToString("N");

    public LabSession(LabDefinition definition) => Definition = definition;

    public void Select(int index)
    {
        EnsureIdle();
        // Casting to uint turns negative indexes into large values, so one comparison rejects both
        // -1 and Count or above.
        if ((uint)index >= (uint)Definition.Subjects.Count) throw new ArgumentOutOfRangeException(nameof(index));
        SelectedIndex = index;
    }

    public void Begin(string? revision, string? hash)
    {
        EnsureIdle();
        // Revision compares exactly, while the hash ignores case, so "AB" matches "ab". A mismatch
        // means the caller acted on stale data.
        if (Selected.Revision != revision || !string.Equals(Selected.ContentSha256, hash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The displayed subject changed. Refresh the review.");
        Busy = true;
        Error = null;
    }

    /// <summary>
    /// Does not check the idle state, so calling it without Begin still resets Busy and overwrites
    /// Error.
    /// </summary>
    public void Complete(string? error = null)
    {
        Busy = false;
        Error = error;
    }

    public void Close()
    {
        EnsureIdle();
        Closed = true;
    }

    public LabFeedback CreateFeedback(string? decision, string? notes)
    {
        EnsureIdle();
        if (Error != null) throw new InvalidOperationException("Resolve the failed action before recording feedback.");
        // Null notes pass, because the null-conditional length is null and null is not greater
        // than 2000.
        if (decision is not ("accept" or "needs-changes") || notes?.Length > 2000) throw new ArgumentException("Invalid feedback.");
        return new(SessionId, Definition.Id, Definition.BuildSha256, Selected.Id, Selected.Revision!, Selected.ContentSha256!, decision, notes, DateTimeOffset.UtcNow);
    }

    private void EnsureIdle()
    {
        if (Closed || Busy) throw new InvalidOperationException(Closed ? "The lab is closed." : "An action is still running.");
    }
}

public sealed class LabOwnedResources<T>
{
    private readonly Dictionary<string, HashSet<T>> _owned = new(StringComparer.Ordinal);

    public int Count(string owner) => _owned.TryGetValue(owner, out var set) ? set.Count : 0;

    public void Register(string owner, T resource)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(owner);
        if (!_owned.TryGetValue(owner, out var set)) _owned[owner] = set = [];
        set.Add(resource);
    }

    public void RemoveOwned(string owner, Action<T> remove)
    {
        if (!_owned.TryGetValue(owner, out var set)) return;
        // Iterates over a copy so the set can shrink inside the loop. If remove throws, that
        // resource and the owner entry stay registered.
        foreach (var resource in set.ToArray()) { remove(resource); set.Remove(resource); }
        _owned.Remove(owner);
    }
}
