namespace BrileTec.Shared.Identity;

/// <summary>Converts staff roles to and from claim strings and persisted ranks, so only
/// recognized staff values can confer ban/unban power.</summary>
public static class StaffRoles
{
    /// <summary>Collapses the staff claim to the enum. Unknown or empty claims are
    /// <see cref="StaffRole.None"/>, so an unrecognized value can never confer
    /// moderation power. A client that wants to display some other string does so
    /// before calling this; the collapse is one-way.</summary>
    public static StaffRole Parse(string? claim)
    {
        // A surrounding space is not trimmed, so " Admin" does not match below and falls through
        // to None.
        if (string.IsNullOrWhiteSpace(claim)) return StaffRole.None;
        // Matching is case-insensitive, and both "Moderator" and "Mod" map to Moderator.
        // ToClaimString only ever writes "Moderator".
        if (claim.Equals("Admin", StringComparison.OrdinalIgnoreCase)) return StaffRole.Admin;
        if (claim.Equals("Moderator", StringComparison.OrdinalIgnoreCase)
            || claim.Equals("Mod", StringComparison.OrdinalIgnoreCase)) return StaffRole.Moderator;
        return StaffRole.None;
    }

    /// <summary>The claim string the matchmaking verifier expects in the account JWT.
    /// Returns empty for <see cref="StaffRole.None"/>, so issuing it never mints a
    /// staff claim.</summary>
    public static string ToClaimString(StaffRole role) => role switch
    {
        StaffRole.Moderator => "Moderator",
        StaffRole.Admin => "Admin",
        _ => string.Empty,
    };

    /// <summary>Decodes a persisted numeric staff rank (the database's smallint). Any value
    /// outside the known roles collapses to <see cref="StaffRole.None"/>, mirroring
    /// <see cref="Parse"/>, so an unrecognized persisted value can never confer power.</summary>
    public static StaffRole FromByte(byte value) =>
        Enum.IsDefined(typeof(StaffRole), (StaffRole)value) ? (StaffRole)value : StaffRole.None;
}
