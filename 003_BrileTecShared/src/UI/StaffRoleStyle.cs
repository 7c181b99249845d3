using Hexa.NET.ImGui;
using BrileTec.Shared.Identity;

namespace BrileTec.Shared.UI;

/// <summary>
/// Display label and accent color for <see cref="StaffRole"/>.
/// Centralizes the role label strings.
/// </summary>
public static class StaffRoleStyle {
    /// <summary>
    /// Label is null in a default Style, which is what TryResolve outputs when it returns false.
    /// </summary>
    public readonly record struct Style(string Label, System.Numerics.Vector4 Color);

    /// <summary>
    /// Returns style for Moderator and Admin; false for anything else (Player input, unknown bytes, etc.).
    /// </summary>
    public static bool TryResolve(StaffRole role, out Style style) {
        switch (role) {
            case StaffRole.Moderator:
                style = new Style("Moderator", UITheme.Colors.Warning);
                return true;
            case StaffRole.Admin:
                style = new Style("Admin", UITheme.Colors.Danger);
                return true;
            default:
                style = default;
                return false;
        }
    }

    /// <summary>
    /// This overload maps the byte through StaffRoles.FromByte. Any role other than Moderator or
    /// Admin returns false.
    /// </summary>
    public static bool TryResolve(byte roleByte, out Style style)
        => TryResolve(StaffRoles.FromByte(roleByte), out style);
}
