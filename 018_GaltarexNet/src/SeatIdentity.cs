namespace Galtarex.Net;

/// <summary>The identity a seat plays under: its kind and, for a signed-in user, the user id.</summary>
public sealed record NormalizedIdentity(string Kind, string? GolgufusUserId);

/// <summary>Cleans what a join declares about the player before it is seated and shown.</summary>
public static class SeatIdentity
{
    public const int MaxDisplayNameLength = 24;

    /// <summary>
    /// A declared user id makes a "user" identity; without one the seat is "simple" if it said so,
    /// else a "guest". The id is taken as declared: the match server verifies nothing.
    /// </summary>
    public static NormalizedIdentity Normalize(JoinRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.GolgufusUserId?.Trim() is { Length: > 0 } userId)
            return new NormalizedIdentity("user", userId);
        return new NormalizedIdentity(request.IdentityKind?.Trim() == "simple" ? "simple" : "guest", null);
    }

    /// <summary>
    /// The name with control characters dropped, blanks collapsed and the length capped; an empty
    /// result names the seat after its role ("Master", "Challenger").
    /// </summary>
    public static string NormalizeDisplayName(string? name, string role)
    {
        var cleaned = string.Join(' ', new string((name ?? string.Empty).Where(c => !char.IsControl(c)).ToArray())
            .Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (cleaned.Length > MaxDisplayNameLength)
            cleaned = cleaned[..MaxDisplayNameLength].TrimEnd();
        if (cleaned.Length > 0)
            return cleaned;
        return role == "master" ? "Master" : "Challenger";
    }
}
