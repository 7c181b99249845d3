/*
 * Immutable value records for territory economy state: per-territory tax rates stamped with their
 * update tick, grace windows, and clan-owned siege assets with health.
 */
namespace BrileTec.Simulation.Territory;

// ── Value objects ─────────────────────────────────────────────────────────

public readonly record struct TerritoryTaxPolicy(
    int TerritoryId,
    float VendorTaxRate,
    float AuctionTaxRate,
    int UpdatedAtTick);

public readonly record struct GracePeriodWindow(int TerritoryId, int StartTick, int EndTick)
{
    /// <summary>
    /// Both bounds are inclusive, so a window spanning ticks 10 to 20 is active at 10 and at 20,
    /// and never active if StartTick exceeds EndTick.
    /// </summary>
    public bool IsActive(int tick) => tick >= StartTick && tick <= EndTick;
}

public readonly record struct SiegeAsset(int AssetId, string AssetType, int OwnerClanId, int SpawnTick, float Health);
