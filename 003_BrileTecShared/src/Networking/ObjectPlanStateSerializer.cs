/*
 * Records for syncing object state: a snapshot ties a base receipt, state revision and resolved
 * hash to per-object health states, and an acknowledgement repeats all of these except the states.
 */
using BrileTec.Shared.WorldObjects;

namespace BrileTec.Shared.Networking;

public readonly record struct ObjectPlanHealthState(
    int Id,
    int Health,
    ObjectIntactState State);

public sealed record ObjectPlanStateSnapshot(
    ObjectPlanReceipt BaseReceipt,
    long StateRevision,
    string ResolvedPlanHash,
    ObjectPlanHealthState[] States);

public sealed record ObjectPlanStateAck(
    ObjectPlanReceipt BaseReceipt,
    long StateRevision,
    string ResolvedPlanHash);
