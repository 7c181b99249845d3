/*
 * Immutable session token value with issue and expiry times in ticks; a null value is stored as an
 * empty string.
 */
namespace BrileTec.Shared.Networking;

public readonly struct SessionToken
{
    public SessionToken(string value, long issuedUtcTicks, long expiresUtcTicks)
    {
        Value = value ?? string.Empty;
        IssuedUtcTicks = issuedUtcTicks;
        ExpiresUtcTicks = expiresUtcTicks;
    }

    public string Value { get; }
    public long IssuedUtcTicks { get; }
    public long ExpiresUtcTicks { get; }

    /// <summary>
    /// True for an empty or whitespace-only value, including the empty string that a null argument
    /// becomes.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Value);
}
