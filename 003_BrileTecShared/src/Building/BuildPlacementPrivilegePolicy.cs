/*
 * Host operators and staff roles of 2 or above may skip both the placement quota and distance
 * checks.
 */
namespace BrileTec.Shared.Building;

public static class BuildPlacementPrivilegePolicy
{
    public static bool CanIgnoreQuota(byte staffRole, bool isHostOperator)
    {
        return isHostOperator || staffRole >= 2;
    }

    public static bool CanIgnoreDistance(byte staffRole, bool isHostOperator)
    {
        return isHostOperator || staffRole >= 2;
    }
}
