/*
 * Smooths successive build-environment analyses so that structure and static-wall records can rise
 * at once but can only fall after a dwell period. Stabilize keeps one Hold per structure TowerId
 * and one per static-wall key, and passes each incoming record through the matching Resolve
 * method, which either adopts the record or returns the one published before. Holds for owners
 * missing from the latest analysis are dropped, and the other snapshot lists pass through
 * untouched. When the result matches the last published content, that same instance is returned
 * again. When nothing is held, the analyzer's own instance is published. Call Reset when the
 * history no longer applies.
 */
using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.Building;

public sealed class BuildEnvironmentStabilizer
{
    /// <summary>
    /// Minimum ticks since a record's last strict rise (or its first appearance) before a lower
    /// Kind or HeightScale is accepted. Example: a record upgraded at tick 100 that drops at tick
    /// 300 is held (300 - 100 = 200, less than 250), and the same drop at tick 350 is accepted.
    /// </summary>
    public const int ComponentDowngradeDwellTicks = 250;

    /// <summary>
    /// Keyed by TowerId. Every structure seen in the latest Stabilize call has an entry here, and
    /// RemoveVanishedOwners relies on that.
    /// </summary>
    private readonly Dictionary<int, Hold<BuildStructureEnvironmentSnapshot>> _structureHolds = new();
    /// <summary>
    /// Keyed by StaticWallKey, which packs the arena and wall index into one long.
    /// </summary>
    private readonly Dictionary<long, Hold<StaticWallEnvironmentSnapshot>> _staticWallHolds = new();
    private BuildEnvironmentSnapshot _lastPublished = BuildEnvironmentSnapshot.Empty;
    /// <summary>
    /// Together with _hasPendingHolds, this lets Stabilize skip all work when it is handed the same
    /// analysis instance again and no record is waiting on the dwell timer.
    /// </summary>
    private BuildEnvironmentSnapshot? _lastInput;
    private bool _hasPendingHolds;

    /// <summary>
    /// Clears all history. The next Stabilize treats every record as new, publishes it unchanged
    /// and starts its dwell window at that tick.
    /// </summary>
    public void Reset()
    {
        _structureHolds.Clear();
        _staticWallHolds.Clear();
        _lastInput = null;
        _lastPublished = BuildEnvironmentSnapshot.Empty;
        _hasPendingHolds = false;
    }

    public BuildEnvironmentSnapshot Stabilize(
        BuildEnvironmentSnapshot analyzed,
        int currentTick)
    {
        // A repeated instance can only be skipped when nothing is held, because held records can
        // expire as currentTick advances even when the input is identical.
        if (ReferenceEquals(analyzed, _lastInput) && !_hasPendingHolds)
            return _lastPublished;

        var anyHeld = false;
        var structures = new List<BuildStructureEnvironmentSnapshot>(analyzed.Structures.Count);
        // Duplicate TowerIds collapse in this set. A second record with the same id is resolved
        // against the hold that the first one has just written.
        var seenStructureIds = new HashSet<int>();
        for (var i = 0; i < analyzed.Structures.Count; i++)
        {
            var incoming = analyzed.Structures[i];
            seenStructureIds.Add(incoming.TowerId);
            structures.Add(ResolveStructureRecord(incoming, currentTick, ref anyHeld));
        }

        var staticWalls = new List<StaticWallEnvironmentSnapshot>(
            analyzed.StaticWalls.Count);
        var seenStaticWallKeys = new HashSet<long>();
        for (var i = 0; i < analyzed.StaticWalls.Count; i++)
        {
            var incoming = analyzed.StaticWalls[i];
            seenStaticWallKeys.Add(StaticWallKey(incoming));
            staticWalls.Add(ResolveStaticWallRecord(incoming, currentTick, ref anyHeld));
        }

        // Runs after both loops, so every owner seen in this pass already has a hold and only
        // stale holds are removed.
        RemoveVanishedOwners(seenStructureIds, seenStaticWallKeys);
        // Saved before the early return below, so a held record keeps forcing recomputation on
        // later calls.
        _hasPendingHolds = anyHeld;
        _lastInput = analyzed;
        // When the content is unchanged, the old instance is reused so the published reference
        // stays the same.
        if (PublishedContentEquals(_lastPublished, structures, staticWalls, analyzed))
            return _lastPublished;

        // No hold active — the analysis is already stabilized, so hand
        // back the very instance the analyzer produced.
        if (!anyHeld)
        {
            _lastPublished = analyzed;
            return analyzed;
        }

        // Held records differ from the analysis, so a new snapshot combines them with the
        // analyzer's other lists, which are passed through unchanged.
        _lastPublished = new BuildEnvironmentSnapshot(
            structures,
            staticWalls,
            analyzed.EnclosedAreaOcclusions,
            analyzed.SunShadowBlockers,
            analyzed.BuiltWallSegments,
            analyzed.RemovedEnclosedAreas);
        return _lastPublished;
    }

    private BuildStructureEnvironmentSnapshot ResolveStructureRecord(
        BuildStructureEnvironmentSnapshot incoming,
        int currentTick,
        ref bool anyHeld)
    {
        if (!_structureHolds.TryGetValue(incoming.TowerId, out var hold))
        {
            _structureHolds[incoming.TowerId] = new Hold<BuildStructureEnvironmentSnapshot>(
                incoming,
                currentTick);
            return incoming;
        }

        // An upgrade needs neither Kind nor HeightScale to drop. A mixed change, such as a higher
        // Kind with a lower HeightScale, goes down the downgrade path.
        var upgrade = !(incoming.Kind < hold.Published.Kind
            || incoming.HeightScale < hold.Published.HeightScale);

        if (upgrade)
        {
            // The dwell clock restarts only on a strict rise. An equal record replaces the stored
            // value but keeps the old LastUpgradeTick.
            _structureHolds[incoming.TowerId] = new Hold<BuildStructureEnvironmentSnapshot>(
                incoming,
                incoming.Kind > hold.Published.Kind
                || incoming.HeightScale > hold.Published.HeightScale
                    ? currentTick
                    : hold.LastUpgradeTick);
            return incoming;
        }

        // Once the dwell has elapsed the downgrade is accepted and LastUpgradeTick is left as it
        // was, so later drops also pass straight through until the next rise.
        if (currentTick - hold.LastUpgradeTick >= ComponentDowngradeDwellTicks)
        {
            _structureHolds[incoming.TowerId] = new Hold<BuildStructureEnvironmentSnapshot>(
                incoming,
                hold.LastUpgradeTick);
            return incoming;
        }

        anyHeld = true;
        // While held, the old Kind and HeightScale are kept but the current LosMode is taken. held
        // is a copy of the struct, so the hold is rewritten with it.
        var held = hold.Published;
        held.LosMode = incoming.LosMode;
        hold = hold with { Published = held };
        _structureHolds[incoming.TowerId] = hold;
        return held;
    }

    /// <summary>
    /// Follows the same upgrade, dwell and hold rules as ResolveStructureRecord, applied to static
    /// walls keyed by StaticWallKey.
    /// </summary>
    private StaticWallEnvironmentSnapshot ResolveStaticWallRecord(
        StaticWallEnvironmentSnapshot incoming,
        int currentTick,
        ref bool anyHeld)
    {
        var key = StaticWallKey(incoming);
        if (!_staticWallHolds.TryGetValue(key, out var hold))
        {
            _staticWallHolds[key] = new Hold<StaticWallEnvironmentSnapshot>(
                incoming,
                currentTick);
            return incoming;
        }

        var upgrade = !(incoming.Kind < hold.Published.Kind
            || incoming.HeightScale < hold.Published.HeightScale);

        if (upgrade)
        {
            _staticWallHolds[key] = new Hold<StaticWallEnvironmentSnapshot>(
                incoming,
                incoming.Kind > hold.Published.Kind
                || incoming.HeightScale > hold.Published.HeightScale
                    ? currentTick
                    : hold.LastUpgradeTick);
            return incoming;
        }

        if (currentTick - hold.LastUpgradeTick >= ComponentDowngradeDwellTicks)
        {
            _staticWallHolds[key] = new Hold<StaticWallEnvironmentSnapshot>(
                incoming,
                hold.LastUpgradeTick);
            return incoming;
        }

        anyHeld = true;
        var held = hold.Published;
        held.LosMode = incoming.LosMode;
        hold = hold with { Published = held };
        _staticWallHolds[key] = hold;
        return held;
    }

    private void RemoveVanishedOwners(
        HashSet<int> seenStructureIds,
        HashSet<long> seenStaticWallKeys)
    {
        // Every seen id has a hold, so holds can outnumber seen ids only when some owner has
        // vanished. Equal counts mean there is nothing to remove.
        if (_structureHolds.Count > seenStructureIds.Count)
        {
            var staleStructures = new List<int>();
            foreach (var towerId in _structureHolds.Keys)
            {
                if (!seenStructureIds.Contains(towerId))
                    staleStructures.Add(towerId);
            }

            for (var i = 0; i < staleStructures.Count; i++)
                _structureHolds.Remove(staleStructures[i]);
        }

        if (_staticWallHolds.Count > seenStaticWallKeys.Count)
        {
            var staleWalls = new List<long>();
            foreach (var key in _staticWallHolds.Keys)
            {
                if (!seenStaticWallKeys.Contains(key))
                    staleWalls.Add(key);
            }

            for (var i = 0; i < staleWalls.Count; i++)
                _staticWallHolds.Remove(staleWalls[i]);
        }
    }

    /// <summary>
    /// Compares list lengths first and then each element by position. The same records in a
    /// different order therefore count as a change.
    /// </summary>
    private static bool PublishedContentEquals(
        BuildEnvironmentSnapshot published,
        List<BuildStructureEnvironmentSnapshot> structures,
        List<StaticWallEnvironmentSnapshot> staticWalls,
        BuildEnvironmentSnapshot analyzed)
    {
        if (published.Structures.Count != structures.Count
            || published.StaticWalls.Count != staticWalls.Count
            || published.EnclosedAreaOcclusions.Count != analyzed.EnclosedAreaOcclusions.Count
            || published.SunShadowBlockers.Count != analyzed.SunShadowBlockers.Count
            || published.BuiltWallSegments.Count != analyzed.BuiltWallSegments.Count
            || published.RemovedEnclosedAreas.Count != analyzed.RemovedEnclosedAreas.Count)
        {
            return false;
        }

        for (var i = 0; i < structures.Count; i++)
        {
            if (published.Structures[i] != structures[i])
                return false;
        }

        for (var i = 0; i < staticWalls.Count; i++)
        {
            if (published.StaticWalls[i] != staticWalls[i])
                return false;
        }

        for (var i = 0; i < analyzed.EnclosedAreaOcclusions.Count; i++)
        {
            if (published.EnclosedAreaOcclusions[i] != analyzed.EnclosedAreaOcclusions[i])
                return false;
        }

        for (var i = 0; i < analyzed.SunShadowBlockers.Count; i++)
        {
            if (published.SunShadowBlockers[i] != analyzed.SunShadowBlockers[i])
                return false;
        }

        for (var i = 0; i < analyzed.BuiltWallSegments.Count; i++)
        {
            if (published.BuiltWallSegments[i] != analyzed.BuiltWallSegments[i])
                return false;
        }

        for (var i = 0; i < analyzed.RemovedEnclosedAreas.Count; i++)
        {
            if (published.RemovedEnclosedAreas[i] != analyzed.RemovedEnclosedAreas[i])
                return false;
        }

        return true;
    }

    /// <summary>
    /// The arena index fills the high 32 bits and the wall index the low 32. The uint cast stops a
    /// negative wall index from sign-extending over the arena bits. Example: arena 2 and wall 5
    /// give 8589934597.
    /// </summary>
    private static long StaticWallKey(StaticWallEnvironmentSnapshot record)
    {
        return ((long)record.ArenaIndex << 32) | (uint)record.WallIndex;
    }

    /// <summary>
    /// Published is the record last returned for an owner. LastUpgradeTick is the tick at which
    /// that owner first appeared or last strictly rose.
    /// </summary>
    private readonly record struct Hold<TRecord>(TRecord Published, int LastUpgradeTick)
        where TRecord : struct;
}
