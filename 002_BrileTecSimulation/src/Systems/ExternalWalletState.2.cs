/*
 * Tracks at most one in-flight external wallet operation against a player's Money, plus the last
 * committed revision and cumulative applied delta. TryBegin deducts a debit at once as a
 * reservation, and Complete credits a committed gain or refunds a rolled-back debit.
 */
namespace BrileTec.Simulation.Systems;

/// <summary>
/// Simulation-owned view of externally settled wallet revisions.
/// Negative deltas reserve Money until the operation completes.
/// </summary>
public sealed class ExternalWalletState
{
    public long AppliedDelta { get; private set; }
    public long Revision { get; private set; }
    public Guid? PendingOperation { get; private set; }
    public int PendingDelta { get; private set; }
    public int ReservedCapacity => PendingOperation.HasValue ? Math.Abs(PendingDelta) : 0;

    public bool TryBegin(PlayerState player, Guid operationId, int delta)
    {
        ArgumentNullException.ThrowIfNull(player);
        // int.MinValue is refused because its absolute value, taken by ReservedCapacity, does not
        // fit in an int.
        if (operationId == Guid.Empty || delta == int.MinValue)
            return false;
        // A retry with the same id and delta succeeds without deducting again; any other request
        // fails while one is pending.
        if (PendingOperation.HasValue)
            return PendingOperation == operationId && PendingDelta == delta;

        // Computed in long so the check cannot overflow; Money 100 with delta -150 gives -50 and
        // is refused.
        long next = (long)player.Money + delta;
        if (next < 0 || next > int.MaxValue)
            return false;

        PendingOperation = operationId;
        PendingDelta = delta;
        if (delta < 0)
            player.Money += delta;
        return true;
    }

    /// <summary>
    /// Adds back a pending debit, so Money 70 with -30 pending captures as 100; pending credits are
    /// not added.
    /// </summary>
    public int CaptureMoney(PlayerState player)
        => checked(player.Money - Math.Min(PendingDelta, 0));

    public void Complete(PlayerState player, Guid operationId, bool committed,
        long appliedDelta, long revision)
    {
        ArgumentNullException.ThrowIfNull(player);
        if (PendingOperation != operationId)
            throw new InvalidOperationException("External wallet acknowledgement has no matching pending operation.");
        if (committed &&
            (revision <= Revision || appliedDelta != checked(AppliedDelta + PendingDelta)))
        {
            throw new InvalidOperationException("External wallet acknowledgement revision or delta conflicts with live state.");
        }

        // Committed credits are paid now, while committed debits were already taken; a rolled-back
        // debit of -30 is refunded as +30.
        int correction = committed ? Math.Max(PendingDelta, 0) : -Math.Min(PendingDelta, 0);
        player.Money = checked(player.Money + correction);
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
        if (revision < 0 || PendingOperation.HasValue)
            throw new InvalidOperationException("External wallet restore cannot replace a pending operation.");
        AppliedDelta = appliedDelta;
        Revision = revision;
    }
}
