/*
 * Immutable status-effect snapshot containers: each entry holds one entity's id, a count byte and
 * its effect summaries, and the state snapshot groups the entries and offers a shared empty
 * instance.
 */
using System.Collections.Generic;

namespace BrileTec.Shared.Contracts.Snapshot;

public readonly struct StatusEffectEntrySnapshot
{
    public StatusEffectEntrySnapshot(
        int entityId,
        byte activeCount,
        IReadOnlyList<ActiveEffectSummary> effects)
    {
        EntityId = entityId;
        ActiveCount = activeCount;
        // A null list is replaced with an empty array, so readers can enumerate Effects without a
        // null check.
        Effects = effects ?? System.Array.Empty<ActiveEffectSummary>();
    }

    public int EntityId { get; }

    public byte ActiveCount { get; }

    public IReadOnlyList<ActiveEffectSummary> Effects { get; }
}

public sealed class StatusEffectStateSnapshot
{
    public const int MaxEffectsPerEntity = 8;
    public static StatusEffectStateSnapshot Empty { get; } = new(System.Array.Empty<StatusEffectEntrySnapshot>());

    public StatusEffectStateSnapshot(IReadOnlyList<StatusEffectEntrySnapshot> entries)
    {
        Entries = entries ?? System.Array.Empty<StatusEffectEntrySnapshot>();
    }

    public IReadOnlyList<StatusEffectEntrySnapshot> Entries { get; }
}
