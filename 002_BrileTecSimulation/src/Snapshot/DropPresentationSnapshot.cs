/*
 * Freezes a world drop's presentation and pickup rules; CanCollect joins the normalized player
 * list with a tick window.
 */
using BrileTec.Shared.Items;

namespace BrileTec.Simulation.Snapshot;

public sealed class DropPresentationSnapshot
{
    public DropPresentationSnapshot(WorldDropPresentation style, int sourceEntityId, float originX, float originY, float originZ,
        int collectibleAfterTick, int expireTick, IEnumerable<int> eligiblePlayerIds)
    {
        Style = style;
        SourceEntityId = sourceEntityId;
        OriginX = originX;
        OriginY = originY;
        OriginZ = originZ;
        CollectibleAfterTick = collectibleAfterTick;
        ExpireTick = expireTick;
        // Keeps only positive ids, removes duplicates and sorts ascending into a new array, so
        // input [3, 0, 3, 1] becomes [1, 3]; an empty result means no player can collect.
        EligiblePlayerIds = Array.AsReadOnly(eligiblePlayerIds.Where(id => id > 0).Distinct().Order().ToArray());
    }

    public WorldDropPresentation Style { get; }
    public int SourceEntityId { get; }
    public float OriginX { get; }
    public float OriginY { get; }
    public float OriginZ { get; }
    public int CollectibleAfterTick { get; }
    public int ExpireTick { get; }
    public IReadOnlyList<int> EligiblePlayerIds { get; }

    public bool IsEligible(int playerId) => EligiblePlayerIds.Contains(playerId);

    /// <summary>
    /// The window is half-open: with CollectibleAfterTick 10 and ExpireTick 20, ticks 10 to 19 pass
    /// and tick 20 fails.
    /// </summary>
    public bool CanCollect(int playerId, int tick) => tick >= CollectibleAfterTick && tick < ExpireTick && IsEligible(playerId);
}
