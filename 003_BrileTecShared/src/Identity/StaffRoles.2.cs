/*
 * Converts between staff role claim strings and StaffRole values; Parse maps unrecognized claims
 * to StaffRole.None.
 */
namespace BrileTec.Shared.Identity;

/// <summary>Claim-string ↔ enum parsing for the staff roles.</summary>
public static class StaffRoles
{
    public static StaffRole Parse(string claim)
    {
        if (string.IsNullOrWhiteSpace(claim))
        {
            return StaffRole.None;
        }

        if (claim.Equals(StaffRole.Admin.ToString(), StringComparison.OrdinalIgnoreCase))
        {
            return StaffRole.Admin;
        }

        // Matching ignores case, and "Mod" is accepted as an alias, so "mod" and "MODERATOR" both
        // yield Moderator.
        if (claim.Equals(StaffRole.Moderator.ToString(), StringComparison.OrdinalIgnoreCase)
            || claim.Equals("Mod", StringComparison.OrdinalIgnoreCase))
        {
            return StaffRole.Moderator;
        }

        return StaffRole.None;
    }

    /// <summary>
    /// Emits the enum name, which Parse reads back; None and any other value become an empty
    /// string, which Parse turns into None.
    /// </summary>
    public static string ToClaimString(StaffRole role) => role switch
    {
        StaffRole.Admin => StaffRole.Admin.ToString(),
        StaffRole.Moderator => StaffRole.Moderator.ToString(),
        _ => string.Empty,
    };

    public static StaffRole FromByte(byte value) => Enum.IsDefined(typeof(StaffRole), value) ? (StaffRole)value : StaffRole.None;
}
