namespace BrileTec.Shared.Building;

/// <summary>
/// Code-side policy for construction material requirements.
/// With god mode engaged, staff and the host operator can place
/// any build piece without first acquiring resources.
/// </summary>
public static class BuildMaterialPolicy
{
    /// <param name="godModeActive">True when /god is engaged server-side.</param>
    /// <param name="staffRole">Raw AdminRole byte for the placing process.</param>
    /// <param name="isHostOperator">True when the owning desktop process is also the local host.</param>
    public static bool IsCostWaived(bool godModeActive, byte staffRole, bool isHostOperator)
    {
        // Both conditions are needed: god mode alone waives nothing. A staffRole of 2 or higher
        // qualifies, as does the host operator at any role.
        return godModeActive && (staffRole >= 2 || isHostOperator);
    }
}
