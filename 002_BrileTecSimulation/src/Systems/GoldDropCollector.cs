using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// Shared authoritative claim path for both manual and automatic gold pickup.
///
/// Ownership/timing rule: ownerless drops become neutral for anyone once the
/// short post-combat-death grace expires; protected drops are reserved for the
/// named owner until that expiry. World arena gating is enforced by the caller
/// (collect packet) or by the ground-radius check in LootDropSystem.
/// Ownership (contribution) is earned by combat only; proximity never
/// transfers ownership.
/// </summary>
public static class GoldDropCollector
{
    /// <summary>
    /// Returns the amount actually credited, or 0 when nothing changed; callers treat a positive
    /// result as a completed claim.
    /// </summary>
    public static int TryCollect(
        SimulationContext context,
        PlayerState player,
        WorldGoldDropState drop,
        int currentTick,
        IWalletService walletService)
    {
        if (context == null || player == null || drop == null || walletService == null)
            return 0;
        if (drop.Amount <= 0)
            return 0;
        if (!drop.Lifecycle.CanBeCollectedBy(player.PlayerId, currentTick))
            return 0;
        // Rejects the pickup outright when the credit would overflow int, leaving the drop in the
        // world instead of granting a partial amount.
        if ((long)player.Money + drop.Amount > int.MaxValue)
            return 0;

        // Atomically remove the drop first so that two racing pickup paths
        // (manual C2SCollectGoldDrop and automatic LootDropSystem) cannot
        // both credit the wallet. After this point the drop is gone from
        // the world; the wallet credit is the standard WalletService path.
        if (!context.RemoveGoldDrop(drop.GoldDropId, WorldObjectRemovalReason.Collected, player.PlayerId))
            return 0;

        // The return value can be less than the drop amount; it is passed back unchanged so
        // callers see what was really credited.
        int granted = walletService.Credit(player, drop.Amount, WalletTransactionReason.GoldDrop, drop.GoldDropId, currentTick);
        if (granted != drop.Amount)
        {
            // Caps or invalid balance prevented full grant. The drop is already
            // gone; this is recorded as an admin warning rather than restored,
            // because restoring would risk a duplicate-grant loop.
            SimLogger.Warn(
                $"GoldDrop grant mismatch after authoritative claim: player={player.PlayerId} " +
                $"drop={drop.GoldDropId} requested={drop.Amount} credited={granted}");
        }

        return granted;
    }
}
