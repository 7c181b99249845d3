namespace BrileTec.Shared.Building;

/// <summary>
/// Shared authorization for the staff build-cost bypass.
/// </summary>
public static class BuildMaterialPolicy
{
    /// <summary>
    /// God mode is always required. Beyond that, staff role 2 or higher, or the host operator,
    /// waives costs.
    /// </summary>
    public static bool IsCostWaived(bool godModeActive, byte staffRole, bool isHostOperator)
        => godModeActive && (staffRole >= 2 || isHostOperator);
}
