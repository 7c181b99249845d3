/*
 * Keeps the set of hint ids the player has hidden, and hides an id once it has been held for
 * DismissSeconds. Hold is polled with the current time while a hint is pressed. Capture and Load
 * round-trip the set as a sorted ordinal list. Changed fires on SetHidden, Restore and a completed
 * hold, but not on Load.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileTec.Shared.UI;

public sealed class HintPreferences
{
    public const double DismissSeconds = 1.2;

    private readonly HashSet<string> _hidden = new(StringComparer.Ordinal);
    private string? _holding;
    private double _started;

    public event Action? Changed;

    public bool IsHidden(string id) => _hidden.Contains(id);

    public void SetHidden(string id, bool hidden)
    {
        // Add and Remove return false when nothing changes, so Changed fires only on a real
        // change.
        if (hidden ? _hidden.Add(id) : _hidden.Remove(id)) Changed?.Invoke();
    }

    public string[] Capture() => _hidden.OrderBy(id => id, StringComparer.Ordinal).ToArray();

    public void Load(IEnumerable<string>? ids)
    {
        _hidden.Clear();
        if (ids != null)
            foreach (var id in ids)
                if (!string.IsNullOrWhiteSpace(id)) _hidden.Add(id);
        _holding = null;
    }

    public void Restore()
    {
        _hidden.Clear();
        _holding = null;
        Changed?.Invoke();
    }

    public float Hold(string id, bool held, double now)
    {
        if (!held)
        {
            if (_holding == id) _holding = null;
            return 0f;
        }

        // Only one id is tracked at a time; holding a different id restarts the timer from now.
        if (_holding != id)
        {
            _holding = id;
            _started = now;
        }

        // Example: held since 3.0, at now 3.6 progress is 0.5; from 4.2 on it clamps to 1.
        var progress = (float)Math.Clamp((now - _started) / DismissSeconds, 0, 1);
        // If the id is already hidden, Add returns false, so progress stays 1 without raising
        // Changed again.
        if (progress >= 1f && _hidden.Add(id))
        {
            _holding = null;
            Changed?.Invoke();
        }

        return progress;
    }
}
