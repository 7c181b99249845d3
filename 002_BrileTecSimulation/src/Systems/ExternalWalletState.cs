/*
 * Tracks one pending money change against an external wallet, plus the last acknowledged
 * cumulative delta and revision. TryBegin reserves the change and takes debits from player money
 * at once, while credits wait. Complete then either commits, which pays out a credit and records
 * the new totals, or rolls back, which refunds a held debit. Restore loads the acknowledged totals
 * only when nothing is pending.
 */
using System;

namespace BrileTec.Simulation.Systems;

public sealed class ExternalWalletState
{
    public long AppliedDelta { get; private set; }
    public long Revision { get; private set; }
    public Guid? PendingOperation { get; private set; }
    public int PendingDelta { get; private set; }
    public int ReservedCapacity => PendingOperation is null ? 0 : Math.Abs(PendingDelta);

    public bool TryBegin(PlayerState player, Guid operationId, int delta)
    {
        ArgumentNullException.ThrowIfNull(player);
        // int.MinValue is refused because Math.Abs on it would overflow in ReservedCapacity.
        if (operationId == Guid.Empty || delta == int.MinValue)
            return false;
        if (PendingOperation is not null)
            return PendingOperation == operationId && PendingDelta == delta;

        long projectedMoney = (long)player.Money + delta;
        if (projectedMoney < 0L || projectedMoney > int.MaxValue)
            return false;

        PendingOperation = operationId;
        PendingDelta = delta;
        if (delta < 0)
            player.Money += delta;
        return true;
    }

    /// <summary>
    /// Adds back a held debit. For example, money of 70 with a pending -30 captures as 100.
    /// </summary>
    public int CaptureMoney(PlayerState player)
        => checked(player.Money - Math.Min(PendingDelta, 0));

    public void Complete(
        PlayerState player,
        Guid operationId,
        bool committed,
        long appliedDelta,
        long revision)
    {
        ArgumentNullException.ThrowIfNull(player);
        if (PendingOperation != operationId)
            throw new InvalidOperationException("External wallet acknowledgement has no matching pending operation.");

        if (committed
            && (revision <= Revision || appliedDelta != checked(AppliedDelta + PendingDelta)))
        {
            throw new InvalidOperationException("External wallet acknowledgement revision or delta conflicts with live state.");
        }

        // One checked money change performs exactly one live-state bump. The
        // debit/refund polarity is fixed by the original pending operation.
        int walletRelease = committed ? Math.Max(PendingDelta, 0) : -Math.Min(PendingDelta, 0);
        // A -30 debit rolled back returns 30. A committed +50 adds 50. A committed debit or a
        // rolled-back credit adds 0.
        player.Money = checked(player.Money + walletRelease);

        if (committed)
        {
            AppliedDelta = appliedDelta;
            Revision = revision;
        }
        PendingOperation = null;
        PendingDelta = 0;
    }

    public void Restore(long appliedDelta, long revision)
    {
        if (revision < 0L || PendingOperation is not null)
            throw new InvalidOperationException("External wallet restore cannot replace a pending operation.");
        AppliedDelta = appliedDelta;
        Revision = revision;
    }
}
