namespace Galtarex.Game;

/// <summary>A single on-screen message that disappears once its lifetime has passed.</summary>
internal struct TransientMessage
{
    /// <summary>
    /// Used when Set is called without an explicit lifetime.
    /// </summary>
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromSeconds(5);

    private string? _text;
    private DateTime _expiresUtc;

    /// <summary>The message text while it is still live; otherwise null.</summary>
    public readonly string? Value => _text is not null && DateTime.UtcNow < _expiresUtc ? _text : null;

    public void Set(string? text, TimeSpan? lifetime = null)
    {
        _text = text;
        // A null text gets an expiry of MinValue, so Value reads null at once rather than after a
        // stale deadline.
        _expiresUtc = text is not null
            ? DateTime.UtcNow + (lifetime ?? DefaultLifetime)
            : DateTime.MinValue;
    }
}
