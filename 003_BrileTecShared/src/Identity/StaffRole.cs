namespace BrileTec.Shared.Identity;

/// <summary>
/// Server-owned staff authority. Ordered so comparisons read naturally: `<c>role >= StaffRole.Moderator</c>`.
/// The server derives the effective role from account/character state only; clients never choose it.
/// </summary>
public enum StaffRole : byte
{
    /// <summary>
    /// Explicit values keep the role comparisons above valid; a new role must sit numerically by
    /// its authority.
    /// </summary>
    None = 0,
    Moderator = 1,
    Admin = 2,
}
