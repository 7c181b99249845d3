/*
 * Carries a request to demolish one tower and computes how much of each spent material is
 * refunded.
 */
using System;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Top-icon demolish: refunds 95% of original purchase crafting materials on success.
/// </summary>
public sealed class DemolishTowerCommand : IOrderedCommand, ICommand
{
    public const float RecycleRate = 0.95f;

    public int Tick { get; }
    public int PlayerId { get; }
    public int TowerId { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;

    public DemolishTowerCommand(int tick, int playerId, int towerId, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        TowerId = towerId;
        CommandId = commandId;
    }

    public static int ComputeRecycleRefund(int spentQuantity)
    {
        // A spent amount of zero or less refunds nothing, so a negative quantity can never produce
        // a negative refund.
        if (spentQuantity <= 0)
        {
            return 0;
        }

        // The refund is rounded half away from zero and then clamped to the spent amount. For
        // example, 100 spent gives 95 back, 20 gives 19, and 1 gives 0.95, which rounds to a full
        // 1.
        var refund = (int)MathF.Round(spentQuantity * RecycleRate, MidpointRounding.AwayFromZero);
        return Math.Clamp(refund, 0, spentQuantity);
    }
}
