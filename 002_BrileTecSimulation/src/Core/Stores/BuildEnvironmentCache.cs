/*
 * Keeps the simulation's build environment snapshot (structures, static walls, enclosed-area
 * occlusions, sun-shadow blockers and roof regions) cached, and refreshes it under the tower
 * store's lock. RefreshBuildEnvironment is the main entry. It first reconciles generated castle
 * gates, then gathers finished towers and fingerprints them. It reanalyzes only the arenas whose
 * fingerprint or grid changed. The analyzed result goes through the stabilizer and then has merged
 * built-wall segments composed on top before it is published. Callers mark the cache dirty to
 * force reanalysis on the next refresh; otherwise reanalysis waits for the refresh interval, and
 * ResetForArenaRegen discards all cached state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Shared.Building;
using BrileTec.Shared.Diagnostics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Hashing;
using BrileTec.Shared.Navigation;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Movement;
using BrileTec.Simulation.World;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.Core.Stores;

/// <summary>
/// Owns the dirty-driven build environment cache (per-arena analysis, stabilizer, published snapshot)
/// plus the merge-overlay composition state that recomputes between re-analysis passes. All build
/// environment state is shared mutable state guarded by the tower store lock — the lock is the single
/// serialization point — so the cache reuses the tower store's lock object.
/// </summary>
internal sealed class BuildEnvironmentCache
{
    /// <summary>
    /// An undirtied, unforced refresh reanalyzes only once 6000 ticks have passed since the last
    /// analysis pass.
    /// </summary>
    private const int BuildEnvironmentRefreshTicks = 100 * 60;

    private readonly SimulationContext _context;
    private readonly TowerStore _towerStore;
    /// <summary>
    /// Same object as TowerStore.Lock; members suffixed UnderLock or AssumesTowersLockHeld expect
    /// the caller to already hold it.
    /// </summary>
    private readonly object _towersLock;

    // Dirty-driven build environment cache: rebuilds whenever it is marked dirty, otherwise at a long cooldown.
    private bool _buildEnvironmentDirty = true;
    /// <summary>
    /// Only feeds the "dirty:&lt;reason&gt;" trigger label written to the analysis log line.
    /// </summary>
    private string _buildEnvironmentDirtyReason = "initial";
    /// <summary>
    /// Set for any dirty reason other than the three tower reasons, and makes AnalyzeChangedArenas
    /// bypass its per-arena cache; cleared right after that call.
    /// </summary>
    private bool _buildEnvironmentNonTowerDirty;
    /// <summary>
    /// The 32-bit fold of the global fingerprint from the last analysis pass, compared against the
    /// fresh fold to decide whether analysis must run.
    /// </summary>
    private int _buildEnvironmentTowerSetHash;
    /// <summary>
    /// What callers see: the stabilized analyzed snapshot with merged wall segments composed in.
    /// </summary>
    private BuildEnvironmentSnapshot _buildEnvironmentSnapshot = BuildEnvironmentSnapshot.Empty;
    /// <summary>
    /// Raw aggregated analyzer output before stabilization and segment merging.
    /// </summary>
    private BuildEnvironmentSnapshot _buildEnvironmentAnalyzedSnapshot = BuildEnvironmentSnapshot.Empty;
    /// <summary>
    /// Per-arena cache keyed by arena index; an entry is reused only when its fingerprint matches
    /// and its grid is the same object as the arena's current grid.
    /// </summary>
    private readonly Dictionary<int, (ulong Fingerprint, NavigationGrid Grid, BuildEnvironmentSnapshot Snapshot)> _arenaAnalysis = new();
    private readonly BuildEnvironmentStabilizer _buildEnvironmentStabilizer = new();
    /// <summary>
    /// -1 means never refreshed, which makes the elapsed-ticks check treat the interval as fully
    /// expired.
    /// </summary>
    private int _buildEnvironmentLastRefreshTick = -1;
    /// <summary>
    /// Bumped when the global fingerprint changes or on arena regen; compose compares it to know
    /// whether merged segments must be rebuilt.
    /// </summary>
    private int _builtWallMergeInputRevision;
    /// <summary>
    /// Tower set, arena count and fingerprint captured at the last analysis pass, used as
    /// BuiltWallMerger input.
    /// </summary>
    private TowerState[] _builtWallMergeTowers = Array.Empty<TowerState>();
    private int _builtWallMergeArenaCount = 1;
    private ulong _builtWallMergeInputFingerprint;
    /// <summary>
    /// Compose memo: the stabilized input it last saw (compared by reference), the revision used
    /// then, and the resulting snapshot.
    /// </summary>
    private BuildEnvironmentSnapshot _lastPublishedForSegments;
    private BuildEnvironmentSnapshot _lastComposedBuildEnvironmentSnapshot;
    /// <summary>
    /// int.MinValue can never equal a real revision, so the first compose always merges.
    /// </summary>
    private int _lastComposedBuiltWallMergeInputRevision = int.MinValue;

    internal BuildEnvironmentCache(SimulationContext context, TowerStore towerStore)
    {
        _context = context;
        _towerStore = towerStore;
        // Reusing the store's lock makes tower mutations and cache updates serialize on one
        // object.
        _towersLock = towerStore.Lock;
    }

    /// <summary>The last published build environment snapshot. Captured under the tower lock.</summary>
    internal BuildEnvironmentSnapshot Published
    {
        get
        {
            // Locking ensures the reference is read consistently with writers inside
            // RefreshBuildEnvironment.
            lock (_towersLock)
            {
                return _buildEnvironmentSnapshot;
            }
        }
    }

    /// <summary>
    /// Caller must hold the tower lock. createTower, removeTower and towerSystem only raise the
    /// main dirty flag, because per-arena tower fingerprints already catch those changes; any other
    /// reason also forces every arena to be reanalyzed.
    /// </summary>
    internal void MarkDirtyAssumesTowersLockHeld(string reason)
    {
        _buildEnvironmentDirty = true;
        _buildEnvironmentDirtyReason = reason;
        if (!string.Equals(reason, "createTower", StringComparison.Ordinal) &&
            !string.Equals(reason, "removeTower", StringComparison.Ordinal) &&
            !string.Equals(reason, "towerSystem", StringComparison.Ordinal))
        {
            _buildEnvironmentNonTowerDirty = true; // non-tower change → force a full pass
        }
    }

    internal BuildEnvironmentSnapshot RefreshBuildEnvironment(bool forceRefresh)
    {
        lock (_towersLock)
        {
            // Example: last refresh at tick 1000, current tick 4000 gives 3000, under the 6000
            // interval; Math.Max keeps a backward tick from going negative.
            int ticksSinceRefresh = _buildEnvironmentLastRefreshTick < 0 ? int.MaxValue : Math.Max(0, _context.CurrentTick - _buildEnvironmentLastRefreshTick);
            if (!forceRefresh && !_buildEnvironmentDirty && ticksSinceRefresh < BuildEnvironmentRefreshTicks)
            {
                // Even without reanalysis, the stabilizer runs with the current tick on every
                // call, so its grace windows keep advancing.
                var stabilized = _buildEnvironmentStabilizer.Stabilize(_buildEnvironmentAnalyzedSnapshot, _context.CurrentTick); // bridge shadow lifecycle gaps
                _buildEnvironmentSnapshot = ComposePublishedWithMergedSegmentsUnderLock(stabilized);
                return _buildEnvironmentSnapshot;
            }

            // Reached when forced, dirty or the interval expired, but analysis is not repeated
            // twice in one tick; the dirty flag stays set, so the next tick analyzes.
            if (_buildEnvironmentLastRefreshTick == _context.CurrentTick)
            {
                var stabilized = _buildEnvironmentStabilizer.Stabilize(_buildEnvironmentAnalyzedSnapshot, _context.CurrentTick);
                _buildEnvironmentSnapshot = ComposePublishedWithMergedSegmentsUnderLock(stabilized);
                return _buildEnvironmentSnapshot;
            }

            using (var scope = PerformanceSpikeRecorder.Measure("buildEnv.serverAnalyze", 1f))
            {
                // Label used only in the log line below.
                string trigger = forceRefresh ? "force" : _buildEnvironmentDirty ? "dirty:" + _buildEnvironmentDirtyReason : "periodic";

                // Reconcile generated castle gates BEFORE analysis so that removal or creation
                // of gate structures is reflected in shadow blockers and navigation cells.
                // Returns true when gate state changed (marks the environment dirty).
                bool gateReconcileChanged = ReconcileGeneratedCastleGatesUnderLock();

                // Towers still under construction are excluded. Ordering by TowerId makes the
                // fingerprint independent of dictionary enumeration order. Gates created by the
                // reconcile step just above are already in the store and are included.
                var towers = _towerStore.Entities.Values
                    .Where(tower => !tower.IsUnderConstruction(_context.CurrentTick))
                    .OrderBy(tower => tower.TowerId)
                    .ToArray();
                // A multi-arena layout is analyzed as 10 arenas; otherwise only arena 0 exists.
                int arenaCount = _context.MultiArena != null ? 10 : 1;
                ulong globalFp = ComputeBuiltWallMergeInputFingerprint(towers, arenaCount);
                // The full 64-bit comparison drives the merge revision, while the folded 32-bit
                // hash is compared against the value from the previous pass.
                bool aggregateChanged = globalFp != _builtWallMergeInputFingerprint;
                int blockerHash = FoldFingerprint(globalFp);

                // When the interval simply expired and nothing changed, analysis is skipped, but
                // the dirty flag and refresh tick are still reset below.
                if (forceRefresh || _buildEnvironmentDirty || aggregateChanged || blockerHash != _buildEnvironmentTowerSetHash)
                {
                    // A forced refresh or a non-tower change bypasses the per-arena cache
                    // entirely; otherwise only arenas whose inputs changed are recomputed.
                    var snapshot = AnalyzeChangedArenas(towers, arenaCount, force: forceRefresh || _buildEnvironmentNonTowerDirty);
                    _buildEnvironmentNonTowerDirty = false;
                    MultiArenaLayout multiLayout = _context.MultiArena;
                    // Room enclosures are applied to the aggregated snapshot, and only in
                    // multi-arena mode.
                    if (multiLayout != null)
                        snapshot = UndercroftLayout.ApplyRoomEnclosures(snapshot, multiLayout);
                    SimLogger.WorldInfo($"BuildEnv analyze: tick={_context.CurrentTick} trigger={trigger} " +
                                        $"reconcileChanged={gateReconcileChanged} " +
                                        $"towerHash={blockerHash:X8} blockerHash={ComputeBuildEnvironmentBlockerContentHash(snapshot):X8} " +
                                        $"towers={towers.Length} blockers={snapshot.SunShadowBlockers.Count} " +
                                        $"occlusions={snapshot.EnclosedAreaOcclusions.Count} " +
                                        $"staticWalls={snapshot.StaticWalls.Count}");
                    // Keeps the existing instance when content is unchanged, so downstream
                    // reference comparisons keep seeing the same object.
                    if (!BuildEnvironmentSnapshotContentEquals(_buildEnvironmentAnalyzedSnapshot, snapshot))
                        _buildEnvironmentAnalyzedSnapshot = snapshot;
                    // Merge inputs always take this pass's towers, but the revision only moves
                    // when the fingerprint changed, so compose does not remerge for an identical
                    // tower set.
                    _builtWallMergeTowers = towers;
                    _builtWallMergeArenaCount = arenaCount;
                    if (aggregateChanged)
                    {
                        _builtWallMergeInputFingerprint = globalFp;
                        _builtWallMergeInputRevision++;
                    }
                    // After the conditional replacement this is the snapshot that is now current.
                    LogBuildEnvironmentSnapshot(_buildEnvironmentAnalyzedSnapshot, _context.MultiArena, _context.ArenaLayout);
                    _buildEnvironmentTowerSetHash = blockerHash;
                }

                // Cleared whether or not analysis ran, so a periodic pass with no change still
                // restarts the interval.
                _buildEnvironmentDirty = false;
                _buildEnvironmentLastRefreshTick = _context.CurrentTick;
            }

            // Stabilization always precedes composition, matching the two early-return paths
            // above.
            var smoothed = _buildEnvironmentStabilizer.Stabilize(  // bridge periodic-refresh shadow lifecycle gaps (same grace as dirty return)
                _buildEnvironmentAnalyzedSnapshot,
                _context.CurrentTick);
            _buildEnvironmentSnapshot = ComposePublishedWithMergedSegmentsUnderLock(smoothed);
            return _buildEnvironmentSnapshot;
        }
    }

    /// <summary>
    /// Analyze per-arena and aggregate — only arenas whose barrier input fingerprint changed are reanalyzed.
    /// </summary>
    private BuildEnvironmentSnapshot AnalyzeChangedArenas(TowerState[] towers, int arenaCount, bool force)
    {
        // Results from all arenas are concatenated in ascending arena order.
        var structures = new List<BuildStructureEnvironmentSnapshot>();
        var staticWalls = new List<StaticWallEnvironmentSnapshot>();
        var occlusions = new List<BuildEnclosedAreaOcclusionSnapshot>();
        var blockers = new List<BuildSunShadowBlockerSnapshot>();
        var roofRegions = new List<BuildRoofRegion>();
        for (int arenaIndex = 0; arenaIndex < arenaCount; arenaIndex++)
        {
            int index = arenaIndex;
            // Each arena fingerprint also hashes arenaCount, so a change in arena count
            // invalidates every cached entry.
            var arenaTowers = towers.Where(t => t.ArenaIndex == index).ToArray();
            ulong fp = ComputeBuiltWallMergeInputFingerprint(arenaTowers, arenaCount);
            NavigationGrid grid = _context.GetGridForArena(arenaIndex);
            BuildEnvironmentSnapshot snapshot;
            // Recompute when forced, when uncached, when the tower fingerprint differs, or when
            // the arena's grid was replaced by a different object.
            if (force || !_arenaAnalysis.TryGetValue(arenaIndex, out var cached) || cached.Fingerprint != fp || !ReferenceEquals(cached.Grid, grid))
            {
                using var arenaScope = PerformanceSpikeRecorder.Measure("buildEnv.arenaAnalyze", 1f);
                // Each accessor returns data only for this arena index and null for any other,
                // which confines the analyzer to the current arena.
                snapshot = BuildEnvironmentAnalyzer.Analyze(
                    arenaTowers,
                    a => a == index ? grid : null,
                    a => a == index ? GetStaticWallsForArena(a) : null,
                    arenaCount,
                    a => a == index ? GetStaticWallRolesForArena(a) : null,
                    a => a == index ? GetStaticDoorsForArena(a) : null);
                // Roof regions are recomputed only when a grid exists; the rebuilt snapshot passes
                // null for merged segments and removed areas. Wall height falls back to 5.5 with
                // no arena layout.
                if (grid != null)
                {
                    snapshot = new BuildEnvironmentSnapshot(snapshot.Structures, snapshot.StaticWalls, snapshot.EnclosedAreaOcclusions, snapshot.SunShadowBlockers, null, null,
                        BuildRoofTopology.Analyze(arenaIndex, grid, arenaTowers, GetStaticWallsForArena(arenaIndex), GetStaticWallRolesForArena(arenaIndex),
                            GetStaticDoorsForArena(arenaIndex), _context.MultiArena != null, _context.ArenaLayout?.WallHeight ?? 5.5f));
                }
                // The grid reference is stored so a later grid replacement is detected.
                _arenaAnalysis[arenaIndex] = (fp, grid, snapshot);
            }
            else
            {
                snapshot = cached.Snapshot;
            }

            structures.AddRange(snapshot.Structures);
            staticWalls.AddRange(snapshot.StaticWalls);
            occlusions.AddRange(snapshot.EnclosedAreaOcclusions);
            blockers.AddRange(snapshot.SunShadowBlockers);
            roofRegions.AddRange(snapshot.RoofRegions);
        }
        // Merged segments are left out here; ComposePublishedWithMergedSegmentsUnderLock adds them
        // after stabilization.
        return new BuildEnvironmentSnapshot(structures, staticWalls, occlusions, blockers, null, null, roofRegions);
    }

    /// <summary>
    /// Caller holds the lock. Returns the memo when the same stabilized instance and the same merge
    /// revision come in. Otherwise it merges the last analyzed towers against the published
    /// structures. With zero merged segments the input instance itself is returned.
    /// </summary>
    private BuildEnvironmentSnapshot ComposePublishedWithMergedSegmentsUnderLock(BuildEnvironmentSnapshot published)
    {
        if (ReferenceEquals(published, _lastPublishedForSegments) &&
            _builtWallMergeInputRevision == _lastComposedBuiltWallMergeInputRevision &&
            _lastComposedBuildEnvironmentSnapshot != null)
        {
            return _lastComposedBuildEnvironmentSnapshot;
        }

        // Guards against a null tower array; the field starts as an empty array.
        TowerState[] towersForMerge = _builtWallMergeTowers ?? Array.Empty<TowerState>();
        IReadOnlyList<BuiltWallSegmentSnapshot> mergedSegments = BuiltWallMerger.Merge(
            towersForMerge,
            _context.GetGridForArena,
            _builtWallMergeArenaCount,
            published.Structures);

        _lastPublishedForSegments = published;
        _lastComposedBuiltWallMergeInputRevision = _builtWallMergeInputRevision;
        _lastComposedBuildEnvironmentSnapshot = mergedSegments.Count == 0
            ? published
            : new BuildEnvironmentSnapshot(
                published.Structures,
                published.StaticWalls,
                published.EnclosedAreaOcclusions,
                published.SunShadowBlockers,
                mergedSegments,
                published.RemovedEnclosedAreas,
                published.RoofRegions);
        return _lastComposedBuildEnvironmentSnapshot;
    }

    /// <summary>
    /// 64-bit FNV-1a, starting from its standard offset basis. Hashes the arena count, tower count
    /// and each tower's placement fields in array order, so callers must pass towers in a stable
    /// order.
    /// </summary>
    private static ulong ComputeBuiltWallMergeInputFingerprint(TowerState[] towers, int arenaCount)
    {
        ulong hash = 14695981039346656037UL;
        AddHashWord(ref hash, arenaCount);
        AddHashWord(ref hash, towers.Length);
        for (int i = 0; i < towers.Length; i++)
        {
            TowerState t = towers[i];
            AddHashWord(ref hash, t.TowerId);
            AddHashWord(ref hash, t.BuildTemplateId);
            AddHashWord(ref hash, (int)t.BuildPieceKind);
            // Liveness is hashed, so a tower dying changes the fingerprint even though it stays in
            // the array.
            AddHashWord(ref hash, t.IsAlive ? 1 : 0);
            AddHashWord(ref hash, t.ArenaIndex);
            AddHashWord(ref hash, t.GridX);
            AddHashWord(ref hash, t.GridZ);
            AddHashWord(ref hash, t.Rotation);
            // The cell count is hashed before the early continue, so zero cells still contribute a
            // word.
            AddHashWord(ref hash, t.BlockedCells.Count);
            if (t.BlockedCells.Count == 0)
            {
                continue;
            }

            // Cells are sorted by X then Z so set enumeration order cannot change the hash.
            // Example: (3,1),(1,5),(1,2) becomes (1,2),(1,5),(3,1).
            var cells = t.BlockedCells.ToArray();
            Array.Sort(cells, (a, b) =>
            {
                int c = a.Item1.CompareTo(b.Item1);
                return c != 0 ? c : a.Item2.CompareTo(b.Item2);
            });
            for (int c = 0; c < cells.Length; c++)
            {
                AddHashWord(ref hash, cells[c].Item1);
                AddHashWord(ref hash, cells[c].Item2);
            }
        }

        return hash;
    }

    /// <summary>
    /// XORs the high and low halves; example: 0x00000001_00000002 folds to 2 ^ 1 = 3.
    /// </summary>
    private static int FoldFingerprint(ulong fingerprint)
    {
        return unchecked((int)(fingerprint ^ (fingerprint >> 32)));
    }

    /// <summary>
    /// Roof regions are compared by their Fingerprint only, and every other list element by element
    /// with Equals. The &amp;&amp; chain stops at the first difference.
    /// </summary>
    internal static bool BuildEnvironmentSnapshotContentEquals(BuildEnvironmentSnapshot a, BuildEnvironmentSnapshot b)
    {
        return a.RoofRegions.Select(r => r.Fingerprint).SequenceEqual(b.RoofRegions.Select(r => r.Fingerprint))
               && SequenceEqual(a.Structures, b.Structures)
               && SequenceEqual(a.StaticWalls, b.StaticWalls)
               && SequenceEqual(a.EnclosedAreaOcclusions, b.EnclosedAreaOcclusions)
               && SequenceEqual(a.SunShadowBlockers, b.SunShadowBlockers)
               && SequenceEqual(a.RemovedEnclosedAreas, b.RemovedEnclosedAreas);
    }

    /// <summary>
    /// Used only in the analysis log line. Starts from the blocker count and XORs one 31-multiplier
    /// hash per blocker. Floats are quantized to 1/128 units, so 1.5 becomes 192.
    /// </summary>
    private static int ComputeBuildEnvironmentBlockerContentHash(BuildEnvironmentSnapshot snapshot)
    {
        static int Quantize(float value) => (int)MathF.Round(value * 128f);
        int result = snapshot.SunShadowBlockers.Count;
        for (int i = 0; i < snapshot.SunShadowBlockers.Count; i++)
        {
            var blocker = snapshot.SunShadowBlockers[i];
            unchecked
            {
                int current = 17;
                current = current * 31 + blocker.AreaId;
                current = current * 31 + blocker.ArenaIndex;
                current = current * 31 + Quantize(blocker.Center.X);
                current = current * 31 + Quantize(blocker.Center.Y);
                current = current * 31 + Quantize(blocker.Size.X);
                current = current * 31 + Quantize(blocker.Size.Y);
                current = current * 31 + Quantize(blocker.Strength);
                result ^= current;
            }
        }

        return result;
    }

    /// <summary>
    /// Compares the current live generated-gate set against the per-arena castle barrier and
    /// creates, removes, or repositions gate structures as needed. Returns true when gate state
    /// changed (in which case the spatial grids are invalidated).
    /// </summary>
    private bool ReconcileGeneratedCastleGatesUnderLock()
    {
        // Uses the same 10-or-1 arena count rule as the refresh path.
        int arenaCount = _context.MultiArena != null ? 10 : 1;
        IReadOnlyList<CastleGatePlan> desiredGates =
            CastleGateReconciler.PlanDesiredGates(_towerStore.Entities.Values.ToArray(), _context.GetGridForArena, arenaCount);

        // Only living towers with a generated-gate template count as existing gates; desired plans
        // are computed from every tower in the store.
        var currentGeneratedGates = _towerStore.Entities.Values
            .Where(tower => tower.IsAlive && BuildPieceTemplateIds.IsGeneratedCastleGate(tower.BuildTemplateId))
            .ToArray();

        var gatesToKeep = new HashSet<int>();
        var desiredSatisfied = new HashSet<int>();

        // Greedy one-to-one matching: each desired plan claims the first still-unclaimed current
        // gate that matches it exactly, so duplicates never share a gate.
        for (int desiredIndex = 0; desiredIndex < desiredGates.Count; desiredIndex++)
        {
            var desired = desiredGates[desiredIndex];
            for (int currentIndex = 0; currentIndex < currentGeneratedGates.Length; currentIndex++)
            {
                var current = currentGeneratedGates[currentIndex];
                if (gatesToKeep.Contains(current.TowerId))
                {
                    continue;
                }

                if (!GeneratedGateMatches(current, desired))
                {
                    continue;
                }

                gatesToKeep.Add(current.TowerId);
                desiredSatisfied.Add(desiredIndex);
                break;
            }
        }

        bool changed = false;
        // Unclaimed gates are removed before any creation, which clears their cells so a new gate
        // needing those cells passes the open-cell check.
        for (int i = 0; i < currentGeneratedGates.Length; i++)
        {
            var current = currentGeneratedGates[i];
            if (!gatesToKeep.Contains(current.TowerId))
            {
                RemoveGeneratedGateUnderLock(current);
                changed = true;
            }
        }

        for (int desiredIndex = 0; desiredIndex < desiredGates.Count; desiredIndex++)
        {
            if (desiredSatisfied.Contains(desiredIndex))
            {
                continue;
            }

            // A failed creation (unknown template, no grid, blocked or out-of-range cell) is not
            // counted as a change and will be retried on the next refresh.
            if (CreateGeneratedGateUnderLock(desiredGates[desiredIndex]))
            {
                changed = true;
            }
        }

        // Sets the main dirty flag directly rather than through MarkDirtyAssumesTowersLockHeld, so
        // the non-tower flag is not raised and per-arena fingerprints decide what is reanalyzed.
        if (changed)
        {
            _context.InvalidateSpatialGrids();
            _buildEnvironmentDirty = true;
            _buildEnvironmentDirtyReason = "gateReconcile";
        }

        return changed;
    }

    /// <summary>
    /// Rotation is normalized before comparing, so equivalent angles outside the normalized range
    /// still match; cell comparison is delegated to the reconciler.
    /// </summary>
    private static bool GeneratedGateMatches(TowerState tower, CastleGatePlan desired)
    {
        return tower.OwnerPlayerId == desired.OwnerPlayerId
            && tower.ArenaIndex == desired.ArenaIndex
            && tower.BuildTemplateId == desired.TemplateId
            && BuildPlacementEvaluator.NormalizeRotationDegrees(tower.Rotation) == desired.Rotation
            && CastleGateReconciler.CellsMatch(tower.BlockedCells, desired.Cells);
    }

    /// <summary>
    /// Creates a new generated castle gate structure. Caller is responsible for invalidating
    /// the spatial grids.
    /// </summary>
    private bool CreateGeneratedGateUnderLock(CastleGatePlan desired)
    {
        // Every check runs before a tower id is allocated or a cell is touched, so a false return
        // leaves the store and grid unchanged.
        if (!_context.GameData.TryGetBuildPiece(desired.TemplateId, out var piece))
        {
            return false;
        }

        NavigationGrid grid = _context.GetGridForArena(desired.ArenaIndex);
        if (grid == null)
        {
            return false;
        }

        // Re-validate that every desired cell is inside the grid and still empty.
        for (int i = 0; i < desired.Cells.Count; i++)
        {
            var cell = desired.Cells[i];
            // Each cell must lie inside the grid bounds and be Open; one bad cell rejects the
            // whole gate.
            if (cell.Item1 < 0 || cell.Item2 < 0 || cell.Item1 >= grid.Width || cell.Item2 >= grid.Height)
            {
                return false;
            }

            if (grid.GetCell(cell.Item1, cell.Item2) != CellState.Open)
            {
                return false;
            }
        }

        int towerId = _towerStore.AllocateTowerIdAssumesLockHeld();
        var gate = new TowerState(towerId, desired.OwnerPlayerId, desired.Position)
        {
            BuildTemplateId = desired.TemplateId,
            BuildPieceKind = piece.Kind,
            Rotation = desired.Rotation,
            GridX = desired.GridX,
            GridZ = desired.GridZ,
            ArenaIndex = desired.ArenaIndex,
            Vitals = BrileTec.Simulation.Combat.VitalsComponent.Create(Math.Max(1f, piece.MaxHealth)),
        };
        // The broadphase radius is never smaller than the gate's own radius.
        gate.BroadphaseRadius = MathF.Max(
            gate.Radius,
            PhysicsMovementSystem.ResolveStructureBroadphaseRadius(piece, desired.Rotation, grid.CellSize));
        // The gate is inactive with zero range, damage and cooldown; its team comes from the
        // owner's player record, or falls back to the owner id when no player exists.
        var config = gate.Config;
        config.IsActive = false;
        config.AttackRange = 0f;
        config.AttackDamage = 0f;
        config.AttackCooldownTicks = 0;
        config.TeamId = _context.GetPlayerIfExists(desired.OwnerPlayerId)?.TeamId ?? desired.OwnerPlayerId;
        gate.Config = config;
        // With a cooldown of 0, Math.Max gives a base cycle of 3 ticks before tempo scaling.
        gate.AttackPhase = AttackStateComponent.CreateFromCycleTicks(
            CombatCore.Animation.CombatTempoTuning.ScaleAttackCycleTicks(Math.Max(3, config.AttackCooldownTicks)),
            0.22f,
            0.12f);

        // Cells are both blocked on the grid and recorded on the gate, so removal can clear
        // exactly these cells.
        for (int i = 0; i < desired.Cells.Count; i++)
        {
            var cell = desired.Cells[i];
            grid.SetCell(cell.Item1, cell.Item2, CellState.DynamicBlock);
            gate.BlockedCells.Add((cell.Item1, cell.Item2));
        }

        // Inserted directly into the entity dictionary; the caller holds the tower lock.
        _towerStore.Entities[towerId] = gate;

        SimLogger.Event($"Generated castle gate {desired.TemplateId} for Player {desired.OwnerPlayerId} at ({desired.Position.X:F1}, {desired.Position.Z:F1}) cells={desired.Cells.Count}");
        return true;
    }

    /// <summary>
    /// Removes a generated castle gate structure.
    /// Clears navigation cells before removing the entity.
    /// </summary>
    private void RemoveGeneratedGateUnderLock(TowerState gate)
    {
        // When the arena has no grid, cell clearing is skipped but the entity is still removed. A
        // gate with no recorded cells clears only its anchor cell.
        NavigationGrid grid = _context.GetGridForArena(gate.ArenaIndex);
        if (grid != null)
        {
            if (gate.BlockedCells.Count > 0)
            {
                foreach ((int gx, int gz) in gate.BlockedCells)
                {
                    grid.ClearDynamicBlock(gx, gz);
                }
            }
            else
            {
                grid.ClearDynamicBlock(gate.GridX, gate.GridZ);
            }
        }

        _towerStore.Entities.Remove(gate.TowerId);
        SimLogger.Event($"Removed generated castle gate {gate.BuildTemplateId} for Player {gate.OwnerPlayerId} (tower {gate.TowerId})");
    }

    private static void LogBuildEnvironmentSnapshot(
        BuildEnvironmentSnapshot snapshot,
        MultiArenaLayout multiArena,
        ArenaLayout arenaLayout)
    {
        // An empty snapshot logs a single line and nothing per arena.
        if (snapshot.IsEmpty)
        {
            SimLogger.WorldInfo("Build environment refresh: empty");
            return;
        }

        // Arena indices come from walls, occlusions and blockers only; a snapshot holding just
        // structures falls through to the single summary line below.
        int[] arenaIndices = snapshot.StaticWalls
            .Select(wall => wall.ArenaIndex)
            .Concat(snapshot.EnclosedAreaOcclusions.Select(occlusion => occlusion.ArenaIndex))
            .Concat(snapshot.SunShadowBlockers.Select(blocker => blocker.ArenaIndex))
            .Distinct()
            .OrderBy(arenaIndex => arenaIndex)
            .ToArray();
        if (arenaIndices.Length == 0)
        {
            SimLogger.WorldInfo($"Build environment refresh: structures={snapshot.Structures.Count}, staticWalls=0, sunCoverageAreas=0");
            return;
        }

        foreach (int arenaIndex in arenaIndices)
        {
            // Structures are not split per arena, so every per-arena line reports the total
            // structure count.
            int staticWallCount = snapshot.StaticWalls.Count(wall => wall.ArenaIndex == arenaIndex);
            int coveredWallCount = snapshot.StaticWalls.Count(wall => wall.ArenaIndex == arenaIndex && wall.LosMode == BuildEnvironmentLosMode.Ceiling);
            int partialWallCount = snapshot.StaticWalls.Count(wall => wall.ArenaIndex == arenaIndex && wall.Kind == BuildStructureEnvironmentKind.PartialEnclosure);
            int coverageAreaCount = snapshot.EnclosedAreaOcclusions.Count(occlusion => occlusion.ArenaIndex == arenaIndex);
            int shadowBlockerCount = snapshot.SunShadowBlockers.Count(blocker => blocker.ArenaIndex == arenaIndex);
            (int layoutWallCount, int structuralWallCount, int outerWallCount) = CountWallRolesForArena(arenaIndex, multiArena, arenaLayout);
            string coverageAreas = DescribeBuildEnvironmentCoverageForArena(snapshot, arenaIndex, multiArena);
            SimLogger.WorldInfo($"Build environment refresh: arena={arenaIndex} structures={snapshot.Structures.Count}, layoutWalls={layoutWallCount}, structuralRoles={structuralWallCount}, outerRoles={outerWallCount}, staticWalls={staticWallCount}, coveredWalls={coveredWallCount}, sunCoverageAreas={coverageAreaCount}, sunShadowBlockers={shadowBlockerCount}");
            SimLogger.WorldInfo($"Build environment sun coverage: arena={arenaIndex} closedTallStaticWalls={coveredWallCount}, partialStaticWalls={partialWallCount}, zones={coverageAreas}");
        }
    }

    private static string DescribeBuildEnvironmentCoverageForArena(
        BuildEnvironmentSnapshot snapshot,
        int arenaIndex,
        MultiArenaLayout multiArena)
    {
        // At most the first 8 occlusions of the arena are described, to keep log lines bounded.
        BuildEnclosedAreaOcclusionSnapshot[] occlusions = snapshot.EnclosedAreaOcclusions
            .Where(occlusion => occlusion.ArenaIndex == arenaIndex)
            .Take(8)
            .ToArray();
        if (occlusions.Length == 0)
        {
            return "none";
        }

        (float centerX, float centerZ) = ResolveBuildEnvironmentArenaCenter(arenaIndex, multiArena);
        // center= tells whether the arena center falls inside the occlusion rectangle; spans
        // counts the shadow blockers that share its AreaId.
        return string.Join(";", occlusions.Select(occlusion =>
        {
            bool centerCovered = SunCoverageContainsPoint(occlusion.Center, occlusion.Size, centerX, centerZ);
            int spanCount = snapshot.SunShadowBlockers.Count(blocker => blocker.ArenaIndex == arenaIndex && blocker.AreaId == occlusion.AreaId);
            return $"id={occlusion.AreaId} c=({occlusion.Center.X:F1},{occlusion.Center.Y:F1}) s=({occlusion.Size.X:F1},{occlusion.Size.Y:F1}) str={occlusion.Strength:F2} center={centerCovered} spans={spanCount}";
        }));
    }

    /// <summary>
    /// Falls back to the origin in single-arena mode or for an index outside the center table.
    /// </summary>
    private static (float X, float Z) ResolveBuildEnvironmentArenaCenter(int arenaIndex, MultiArenaLayout multiArena)
    {
        if (multiArena != null && arenaIndex >= 0 && arenaIndex < multiArena.ArenaCenters.Length)
        {
            Vector3 center = multiArena.ArenaCenters[arenaIndex];
            return (center.X, center.Z);
        }

        return (0f, 0f);
    }

    /// <summary>
    /// Inclusive axis-aligned rectangle test where Vector2.Y holds world Z. Sizes are taken as
    /// absolute values. Example: center (10,4) and size (4,2) cover X 8..12 and Z 3..5.
    /// </summary>
    private static bool SunCoverageContainsPoint(
        System.Numerics.Vector2 center,
        System.Numerics.Vector2 size,
        float worldX,
        float worldZ)
    {
        float halfX = MathF.Abs(size.X) * 0.5f;
        float halfZ = MathF.Abs(size.Y) * 0.5f;
        return worldX >= center.X - halfX
            && worldX <= center.X + halfX
            && worldZ >= center.Y - halfZ
            && worldZ <= center.Y + halfZ;
    }

    private static (int LayoutWallCount, int StructuralWallCount, int OuterWallCount) CountWallRolesForArena(int arenaIndex, MultiArenaLayout multiArena, ArenaLayout arenaLayout)
    {
        // In multi-arena mode the index selects from Arenas; in single-arena mode only index 0
        // maps to the single layout.
        ArenaLayout? layout = multiArena != null
            ? arenaIndex >= 0 && arenaIndex < multiArena.Arenas.Length ? multiArena.Arenas[arenaIndex] : null
            : arenaIndex == 0 ? arenaLayout : null;
        if (layout == null)
        {
            return (0, 0, 0);
        }

        // Without wall roles only the raw wall count is reported.
        if (!layout.HasWallRoles)
        {
            return (layout.Walls.Count, 0, 0);
        }

        int structural = 0;
        int outer = 0;
        // Roles other than Structural and OuterBoundary are not counted in either total.
        for (int annotation = 0; annotation < layout.WallRoles.Count; annotation++)
        {
            if (layout.WallRoles[annotation] == ArenaWallRole.Structural)
            {
                structural++;
            }
            else if (layout.WallRoles[annotation] == ArenaWallRole.OuterBoundary)
            {
                outer++;
            }
        }

        return (layout.Walls.Count, structural, outer);
    }

    /// <summary>
    /// Lock-taking wrapper for callers that do not already hold the tower lock.
    /// </summary>
    internal void MarkBuildEnvironmentDirty(string reason)
    {
        lock (_towersLock)
        {
            MarkDirtyAssumesTowersLockHeld(reason);
        }
    }

    /// <summary>Drops all cached per-arena analysis and merge state so the build environment is
    /// rebuilt for a newly generated arena layout.</summary>
    internal void ResetForArenaRegen()
    {
        lock (_towersLock)
        {
            // Setting the refresh tick to -1 together with the dirty flag makes the next refresh
            // analyze even if it runs in the same tick as a previous one.
            _buildEnvironmentDirty = true;
            _buildEnvironmentDirtyReason = "arenaRegen";
            _arenaAnalysis.Clear();
            _buildEnvironmentLastRefreshTick = -1;
            _buildEnvironmentStabilizer.Reset(); // drop shadow/LOS grace on regen

            // Clears the analyzed snapshot and merge inputs so nothing from the old layout is
            // composed after regeneration.
            _buildEnvironmentAnalyzedSnapshot = BuildEnvironmentSnapshot.Empty;
            _builtWallMergeTowers = Array.Empty<TowerState>();
            _builtWallMergeArenaCount = 1;
            _builtWallMergeInputFingerprint = 0;
            // Both the revision bump and the cleared memo force the next compose to remerge
            // instead of returning stale segments.
            _builtWallMergeInputRevision++;
            _lastComposedBuiltWallMergeInputRevision = int.MinValue;
            _lastPublishedForSegments = null;
            _lastComposedBuildEnvironmentSnapshot = null;
        }
    }

    /// <summary>
    /// Returns null for an index out of range, a missing arena, or any nonzero index in
    /// single-arena mode; the two lookups below follow the same rule.
    /// </summary>
    private IReadOnlyList<WallSegment> GetStaticWallsForArena(int arenaIndex)
    {
        if (_context.MultiArena != null)
        {
            if (arenaIndex < 0 || arenaIndex >= _context.MultiArena.Arenas.Length)
            {
                return null;
            }

            return _context.MultiArena.Arenas[arenaIndex]?.Walls;
        }

        return arenaIndex == 0 ? _context.ArenaLayout?.Walls : null;
    }

    private IReadOnlyList<DoorDefinition> GetStaticDoorsForArena(int arenaIndex)
    {
        if (_context.MultiArena != null)
        {
            if (arenaIndex < 0 || arenaIndex >= _context.MultiArena.Arenas.Length)
            {
                return null;
            }

            return _context.MultiArena.Arenas[arenaIndex]?.Doors;
        }

        return arenaIndex == 0 ? _context.ArenaLayout?.Doors : null;
    }

    private IReadOnlyList<ArenaWallRole> GetStaticWallRolesForArena(int arenaIndex)
    {
        if (_context.MultiArena != null)
        {
            if (arenaIndex < 0 || arenaIndex >= _context.MultiArena.Arenas.Length)
            {
                return null;
            }
            var arena = _context.MultiArena.Arenas[arenaIndex];
            // Roles are returned only when the layout declares them, so the analyzer gets null
            // rather than an empty role list.
            return arena != null && arena.HasWallRoles ? arena.WallRoles : null;
        }

        return arenaIndex == 0 && (_context.ArenaLayout?.HasWallRoles ?? false) ? _context.ArenaLayout.WallRoles : null;
    }

    /// <summary>
    /// The int is reinterpreted as uint before hashing, so negative values hash by their
    /// two's-complement bits.
    /// </summary>
    internal static void AddHashWord(ref ulong current, int value)
    {
        current = Fnv1a.AddWord(current, (uint)value);
    }

    /// <summary>
    /// Lists that are the same reference count as equal without a scan; otherwise counts must match
    /// and then each element pair is compared with IEquatable Equals in order.
    /// </summary>
    internal static bool SequenceEqual<T>(IReadOnlyList<T> x, IReadOnlyList<T> y) where T : IEquatable<T>
    {
        if (ReferenceEquals(x, y))
        {
            return true;
        }

        if (x.Count != y.Count)
        {
            return false;
        }

        for (int i = 0; i < x.Count; i++)
        {
            if (!x[i].Equals(y[i]))
            {
                return false;
            }
        }

        return true;
    }
}
