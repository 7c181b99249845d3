using System.Text.Json.Serialization;

namespace Galtarex.Accounts;

/// <summary>A signed-in session as the sign-in service granted it.</summary>
public sealed record TalnodorSession
{
    public string UserId { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public DateTime ExpiresUtc { get; init; }

    [JsonIgnore]
    public bool IsActive => ExpiresUtc > DateTime.UtcNow;
}
