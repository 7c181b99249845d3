/*
 * Turns a staff role into a display label and accent color, and returns false for every role other
 * than Moderator and Admin.
 */
using System.Numerics;
using BrileTec.Shared.Identity;

namespace BrileTec.Shared.UI;

/// <summary>
/// 本鯖 wire の権限 byte（<see cref="StaffRole" />）→ 復刻版での表示文言と
/// キャラクター 2.5D 装飾色。
/// </summary>
public static class StaffRoleStyle
{
    public readonly record struct Style(string Label, Vector4 Color);

    /// <summary>
    /// 未知バイトを含む通常権限。装飾は嘘を避けるため付けず <c>false</c> を返す。
    /// </summary>
    public static bool TryResolve(StaffRole role, out Style style)
    {
        switch (role)
        {
            case StaffRole.Moderator:
                style = new Style("Moderator", UITheme.Colors.Warning);
                return true;
            case StaffRole.Admin:
                style = new Style("Admin", UITheme.Colors.Danger);
                return true;
            default:
                // On false, style is default with a null Label, so callers must check the result
                // before using it.
                style = default;
                return false;
        }
    }

    /// <summary>
    /// Converts the raw byte with StaffRoles.FromByte and then applies the same two-case mapping.
    /// </summary>
    public static bool TryResolve(byte roleByte, out Style style)
        => TryResolve(StaffRoles.FromByte(roleByte), out style);
}
