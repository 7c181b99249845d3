namespace BrileTec.Shared.UI;

/// <summary>Per-installation hide/restore state for chrome hints. An installation concern (like audio
/// volume) rather than a UI.lua concern, so it lives outside the interpreter and round-trips through its calls.</summary>
public sealed class HintPreferences
{
	public const double DismissSeconds = 1.2;
	private readonly HashSet<string> _hidden = new(StringComparer.Ordinal);

	public event Action? Changed;

	public bool IsHidden(string id) => _hidden.Contains(id);

	public void SetHidden(string id, bool hidden)
	{
		// Changed fires only when the set actually changes, so repeated calls stay quiet.
		if (hidden ? _hidden.Add(id) : _hidden.Remove(id))
			Changed?.Invoke();
	}

	/// <summary>The hidden hints as saved; sorted so saving the same set is saving the same bytes.</summary>
	public string[] Capture() => _hidden.OrderBy(id => id, StringComparer.Ordinal).ToArray();

	/// <summary>Adopts a saved set at startup, when no hint has been drawn yet and nobody is watching.</summary>
	public void Load(IEnumerable<string>? ids)
	{
		_hidden.Clear();
		// Blank or whitespace ids are dropped, and Changed is not raised.
		if (ids is not null)
			foreach (string id in ids)
				if (!string.IsNullOrWhiteSpace(id)) _hidden.Add(id);
		// Any hold in progress is dropped so it cannot finish against the new set.
		_holding = null;
	}

	public void Restore()
	{
		_hidden.Clear();
		_holding = null;
		Changed?.Invoke();
	}

	// Returns how far the hold has progressed (0..1) so the caller can draw the sweep, and hides the hint
	// once it has been held long enough.
	private string? _holding;
	private double _started;

	public float Hold(string id, bool held, double now)
	{
		if (!held)
		{
			if (_holding == id) _holding = null;
			return 0;
		}
		// Switching to another hint restarts the timer from now.
		if (_holding != id)
		{
			_holding = id;
			_started = now;
		}
		// Progress is the held time over 1.2 s, clamped to 0..1; 0.6 s held gives 0.5.
		float progress = (float)Math.Clamp((now - _started) / DismissSeconds, 0d, 1d);
		// Changed fires once, on the tick the hint becomes hidden; later holds on an already
		// hidden id keep returning 1 without firing.
		if (progress >= 1f && _hidden.Add(id))
		{
			_holding = null;
			Changed?.Invoke();
		}
		return progress;
	}
}
