/*
 * Keeps a cached build-environment snapshot (structures, static walls, enclosed-area occlusions,
 * sun shadow blockers and merged wall segments) and guards all of it with the tower store's lock.
 * GetBuildEnvironmentSnapshot re-analyzes only when forced, marked dirty or older than the refresh
 * interval, and at most once per tick. Before each analysis it reconciles generated castle gates
 * against a plan, then passes completed towers and arena walls, doors and wall roles to the
 * analyzer. On every call the analyzed result goes through the stabilizer and then gets built-wall
 * segments merged in; that merge is memoized by the stabilized snapshot's reference and a
 * merge-input revision counter. The dirty-marking methods and ResetForArenaRegen feed this cycle,
 * and the logging helpers summarize each refresh per arena.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Shared.Building;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Diagnostics;
using BrileTec.Shared.Navigation;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Movement;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.World;
using Stride.Core.Mathematics;
using CombatCore.Animation;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace BrileTec.Simulation.Core.Stores;

/// <summary>
/// Every mutable field is read and written under the tower store's lock object, so gate creation,
/// gate removal and snapshot reads are serialized with other tower changes made under the same
/// lock.
/// </summary>
internal sealed class BuildEnvironmentCache
{
    /// <summary>
    /// Age in ticks after which a refresh is triggered even when nothing marked the cache dirty.
    /// </summary>
    private const int BuildEnvironmentRefreshTicks = 6000;
    private readonly SimulationContext _context;
    private readonly TowerStore _towerStore;
    private readonly object _towersLock;
    /// <summary>
    /// Folded 32-bit form of the fingerprint from the last analysis, checked as an extra
    /// re-analysis trigger.
    /// </summary>
    private int _buildEnvironmentTowerSetHash;
    /// <summary>
    /// Completed towers from the last analysis, reused as the merge input when composing; null
    /// before the first analysis and after an arena reset, in which case an empty array is merged.
    /// </summary>
    private TowerState[]? _builtWallMergeTowers;
    private ulong _builtWallMergeInputFingerprint;
    /// <summary>
    /// Incremented when the merge fingerprint changes and on arena reset; the compose memo is valid
    /// only while this matches the revision it was built from.
    /// </summary>
    private int _builtWallMergeInputRevision;
    private int _builtWallMergeArenaCount = 1;
    private BuildEnvironmentSnapshot? _lastPublishedForSegments;
    /// <summary>
    /// Starts at int.MinValue so the first compose can never match the revision, which starts at 0.
    /// </summary>
    private int _lastComposedBuiltWallMergeInputRevision = int.MinValue;
    private BuildEnvironmentSnapshot? _lastComposedBuildEnvironmentSnapshot;
    private BuildEnvironmentSnapshot _buildEnvironmentSnapshot = BuildEnvironmentSnapshot.Empty;
    private BuildEnvironmentSnapshot _buildEnvironmentAnalyzedSnapshot = BuildEnvironmentSnapshot.Empty;
    private readonly BuildEnvironmentStabilizer _buildEnvironmentStabilizer = new();
    /// <summary>
    /// Starts dirty so the first snapshot request always runs an analysis.
    /// </summary>
    private bool _buildEnvironmentDirty = true;
    private string _buildEnvironmentDirtyReason = "initial";
    /// <summary>
    /// -1 means never refreshed; the age check then treats the snapshot as infinitely old.
    /// </summary>
    private int _buildEnvironmentLastRefreshTick = -1;

    internal BuildEnvironmentCache(SimulationContext context, TowerStore towerStore)
    {
        _context = context;
        _towerStore = towerStore;
        // Same lock object as the tower store, which is why the methods named UnderLock or
        // AssumesTowersLockHeld can touch tower entities without locking again.
        _towersLock = towerStore.Lock;
    }

    /// <summary>
    /// Takes no lock; only valid for callers already inside the tower store lock. Other callers use
    /// MarkBuildEnvironmentDirty.
    /// </summary>
    internal void MarkDirtyAssumesTowersLockHeld(string reason)
    {
        _buildEnvironmentDirty = true;
        _buildEnvironmentDirtyReason = reason;
    }

    /// <summary>
    /// Returns the stabilized, segment-merged snapshot. Analysis is optional and guarded, but
    /// stabilization and composition run on every call.
    /// </summary>
    internal BuildEnvironmentSnapshot GetBuildEnvironmentSnapshot(bool forceRefresh)
    {
        lock (_towersLock)
        {
            // Example: last refresh at tick 1000 and current tick 7000 give age 6000, which
            // triggers a periodic refresh. The Max clamps a current tick below the last refresh
            // tick to age 0.
            var ageTicks = _buildEnvironmentLastRefreshTick < 0
                ? int.MaxValue
                : Math.Max(0, _context.CurrentTick - _buildEnvironmentLastRefreshTick);
            if (forceRefresh || _buildEnvironmentDirty || ageTicks >= BuildEnvironmentRefreshTicks)
            {
                // Limits analysis to once per tick. When a forced or dirty request arrives in a
                // tick that was already analyzed, the dirty flag stays set and is handled on a
                // later tick.
                var environmentAlreadyAnalyzedThisTick = _buildEnvironmentLastRefreshTick == _context.CurrentTick;
                if (!environmentAlreadyAnalyzedThisTick)
                {
                    using var spikeScope = PerformanceSpikeRecorder.Measure("buildEnv.serverAnalyze");
                    // Trigger label is used only in the analysis log line.
                    var refreshTrigger = forceRefresh
                        ? "force"
                        : _buildEnvironmentDirty
                            ? $"dirty:{_buildEnvironmentDirtyReason}"
                            : "periodic";
                    // Gates are reconciled before towers are collected so added or removed gates
                    // are in the analyzed set. A change also marks the cache dirty, which forces
                    // the analysis below.
                    var reconcileChanged = ReconcileGeneratedCastleGatesUnderLock();
                    // Towers still under construction are left out. Sorting by id keeps the
                    // fingerprint independent of dictionary order.
                    var towers = _towerStore.Entities.Values
                        .Where(tower => !tower.IsUnderConstruction(_context.CurrentTick))
                        .OrderBy(static tower => tower.TowerId)
                        .ToArray();
                    // Nine arenas in multi-arena mode, otherwise one; gate reconciliation uses the
                    // same rule.
                    var mergeArenaCount = _context.MultiArena != null ? 9 : 1;
                    var mergeFingerprint = ComputeBuiltWallMergeInputFingerprint(towers, mergeArenaCount);
                    var mergeFingerprintChanged = mergeFingerprint != _builtWallMergeInputFingerprint;
                    var towerSetHash = FoldFingerprint(mergeFingerprint);
                    // On a purely periodic trigger with an unchanged fingerprint and tower hash,
                    // the analysis is skipped and only the refresh tick and dirty flag are updated
                    // below.
                    if (forceRefresh || _buildEnvironmentDirty || mergeFingerprintChanged || towerSetHash != _buildEnvironmentTowerSetHash)
                    {
                        var analyzedSnapshot = BuildEnvironmentAnalyzer.Analyze(
                            towers,
                            _context.GetGridForArena,
                            GetStaticWallsForArena,
                            arenaCount: mergeArenaCount,
                            getStaticWallRoles: GetStaticWallRolesForArena,
                            getStaticDoors: GetStaticDoorsForArena);
                        // Only multi-arena layouts get room enclosures applied on top of the
                        // analyzer output.
                        var mergeTemplateLayout = _context.MultiArena;
                        if (mergeTemplateLayout != null)
                        {
                            analyzedSnapshot = UndercroftLayout.ApplyRoomEnclosures(analyzedSnapshot, mergeTemplateLayout);
                        }

                        // Blocker hash is computed only for the log line.
                        var blockerHash = ComputeBuildEnvironmentBlockerContentHash(analyzedSnapshot);
                        SimLogger.WorldInfo(
                            $"BuildEnv analyze: tick={_context.CurrentTick} trigger={refreshTrigger} reconcileChanged={reconcileChanged} " +
                            $"towerHash={towerSetHash:X8} blockerHash={blockerHash:X8} " +
                            $"towers={towers.Length} " +
                            $"blockers={analyzedSnapshot.SunShadowBlockers.Count} " +
                            $"occlusions={analyzedSnapshot.EnclosedAreaOcclusions.Count} " +
                            $"staticWalls={analyzedSnapshot.StaticWalls.Count}");

                        // Keeps the earlier instance when contents are equal, so the analyzed
                        // snapshot's reference changes only when its content does.
                        if (!BuildEnvironmentSnapshotContentEquals(_buildEnvironmentAnalyzedSnapshot, analyzedSnapshot))
                        {
                            _buildEnvironmentAnalyzedSnapshot = analyzedSnapshot;
                        }
                        // Tower list and arena count are refreshed on every analysis. The revision
                        // is bumped only when the fingerprint changed, so the compose memo keeps
                        // its earlier merge otherwise.
                        _builtWallMergeTowers = towers;
                        _builtWallMergeArenaCount = mergeArenaCount;
                        if (mergeFingerprintChanged)
                        {
                            _builtWallMergeInputFingerprint = mergeFingerprint;
                            _builtWallMergeInputRevision++;
                        }
                        LogBuildEnvironmentSnapshot(_buildEnvironmentAnalyzedSnapshot, _context.MultiArena, _context.ArenaLayout);
                        _buildEnvironmentTowerSetHash = towerSetHash;
                    }

                    // Cleared even when the analysis was skipped because inputs were unchanged.
                    _buildEnvironmentDirty = false;
                    _buildEnvironmentLastRefreshTick = _context.CurrentTick;
                }
            }

            // Stabilization runs with the current tick on every call, so the published snapshot
            // can still change between analyses.
            var stabilized = _buildEnvironmentStabilizer.Stabilize(_buildEnvironmentAnalyzedSnapshot, _context.CurrentTick);
            _buildEnvironmentSnapshot = ComposePublishedWithMergedSegmentsUnderLock(stabilized);
            return _buildEnvironmentSnapshot;
        }
    }

    /// <summary>
    /// FNV-1a 64-bit offset basis and prime, applied once per 32-bit value rather than per byte.
    /// Multiplication wraps in the unchecked block.
    /// </summary>
    private static ulong ComputeBuiltWallMergeInputFingerprint(TowerState[] towers, int arenaCount)
    {
        var hash = 14695981039346656037UL;
        void Add(int value)
        {
            unchecked
            {
                hash ^= (uint)value;
                hash *= 1099511628211UL;
            }
        }

        Add(arenaCount);
        Add(towers.Length);
        for (var i = 0; i < towers.Length; i++)
        {
            var tower = towers[i];
            Add(tower.TowerId);
            Add(tower.BuildTemplateId);
            Add((int)tower.BuildPieceKind);
            Add(tower.IsAlive ? 1 : 0);
            Add(tower.ArenaIndex);
            Add(tower.GridX);
            Add(tower.GridZ);
            Add(tower.Rotation);
            // Hashing the cell count ahead of the cells keeps each tower's cell list delimited
            // from the next tower's fields.
            Add(tower.BlockedCells.Count);
            if (tower.BlockedCells.Count > 0)
            {
                // Sorting by X, then Z, makes the hash independent of the cell collection's order.
                // Example: (3,1),(2,5),(2,0) hashes as (2,0),(2,5),(3,1).
                var sortedBlockedCells = tower.BlockedCells.ToArray();
                Array.Sort(sortedBlockedCells, static (left, right) =>
                {
                    var compareX = left.X.CompareTo(right.X);
                    return compareX != 0 ? compareX : left.Z.CompareTo(right.Z);
                });
                for (var cellIndex = 0; cellIndex < sortedBlockedCells.Length; cellIndex++)
                {
                    Add(sortedBlockedCells[cellIndex].X);
                    Add(sortedBlockedCells[cellIndex].Z);
                }
            }
        }

        return hash;
    }

    /// <summary>
    /// XORs the high half into the low half and keeps the low 32 bits. Example: 0x00000001_00000002
    /// becomes 0x00000001_00000003, and the int is 3.
    /// </summary>
    private static int FoldFingerprint(ulong fingerprint)
    {
        return (int)(fingerprint ^ (fingerprint >> 32));
    }

    /// <summary>
    /// Compares the five lists element by element and in order. Merged wall segments are not part
    /// of this comparison.
    /// </summary>
    internal static bool BuildEnvironmentSnapshotContentEquals(
        BuildEnvironmentSnapshot a,
        BuildEnvironmentSnapshot b)
    {
        return IReadOnlyListElementsEqual(a.Structures, b.Structures)
               && IReadOnlyListElementsEqual(a.StaticWalls, b.StaticWalls)
               && IReadOnlyListElementsEqual(a.EnclosedAreaOcclusions, b.EnclosedAreaOcclusions)
               && IReadOnlyListElementsEqual(a.SunShadowBlockers, b.SunShadowBlockers)
               && IReadOnlyListElementsEqual(a.RemovedEnclosedAreas, b.RemovedEnclosedAreas);
    }

    private static int ComputeBuildEnvironmentBlockerContentHash(BuildEnvironmentSnapshot snapshot)
    {
        // Quantizes to 1/128 of a unit. Example: 1.5 becomes 192.
        static int Quantize(float value) => (int)MathF.Round(value * 128f);

        // Seeded with the blocker count. Per-blocker values are XORed in, so blocker order doesn't
        // matter, and two identical blockers cancel each other out.
        var hash = snapshot.SunShadowBlockers.Count;
        for (var i = 0; i < snapshot.SunShadowBlockers.Count; i++)
        {
            var blocker = snapshot.SunShadowBlockers[i];
            unchecked
            {
                var value = 17;
                value = value * 31 + blocker.AreaId;
                value = value * 31 + blocker.ArenaIndex;
                value = value * 31 + Quantize(blocker.Center.X);
                value = value * 31 + Quantize(blocker.Center.Y);
                value = value * 31 + Quantize(blocker.Size.X);
                value = value * 31 + Quantize(blocker.Size.Y);
                value = value * 31 + Quantize(blocker.Strength);
                hash ^= value;
            }
        }

        return hash;
    }

    // Assumes the caller already holds _towersLock.
    private bool ReconcileGeneratedCastleGatesUnderLock()
    {
        var arenaCount = _context.MultiArena != null ? 9 : 1;
        var desiredGates = CastleGateReconciler.PlanDesiredGates(
            _towerStore.Entities.Values.ToArray(),
            _context.GetGridForArena,
            arenaCount);

        var currentGates = _towerStore.Entities.Values
            .Where(static tower => tower.IsAlive && BuildPieceTemplateIds.IsGeneratedCastleGate(tower.BuildTemplateId))
            .ToArray();
        // Each existing gate and each plan can be matched at most once.
        var matchedTowerIds = new HashSet<int>();
        var matchedPlanIndices = new HashSet<int>();

        for (var planIndex = 0; planIndex < desiredGates.Count; planIndex++)
        {
            var desired = desiredGates[planIndex];
            for (var towerIndex = 0; towerIndex < currentGates.Length; towerIndex++)
            {
                var tower = currentGates[towerIndex];
                if (matchedTowerIds.Contains(tower.TowerId) || !GeneratedGateMatches(tower, desired))
                {
                    continue;
                }

                matchedTowerIds.Add(tower.TowerId);
                matchedPlanIndices.Add(planIndex);
                // First match wins, so the plan order decides which duplicate gate survives.
                break;
            }
        }

        var changed = false;
        for (var towerIndex = 0; towerIndex < currentGates.Length; towerIndex++)
        {
            var tower = currentGates[towerIndex];
            if (matchedTowerIds.Contains(tower.TowerId))
            {
                continue;
            }

            // Removals run before creations, so cells freed by a removed gate can pass the
            // empty-cell check for a new gate.
            RemoveGeneratedGateUnderLock(tower);
            changed = true;
        }

        for (var planIndex = 0; planIndex < desiredGates.Count; planIndex++)
        {
            if (matchedPlanIndices.Contains(planIndex))
            {
                continue;
            }

            // Creation can fail (unknown template, missing grid, out-of-range or occupied cell). A
            // failed plan doesn't set changed and is tried again at the next reconciliation.
            if (CreateGeneratedGateUnderLock(desiredGates[planIndex]))
            {
                changed = true;
            }
        }

        if (changed)
        {
            // Spatial grids are invalidated because gates were added or removed, and the dirty
            // flag makes the caller run a full analysis.
            _context.InvalidateSpatialGrids();
            _buildEnvironmentDirty = true;
            _buildEnvironmentDirtyReason = "gateReconcile";
        }

        return changed;
    }

    /// <summary>
    /// All five properties must agree. Only the tower's rotation is normalized; the planned
    /// rotation is compared as stored.
    /// </summary>
    private static bool GeneratedGateMatches(TowerState tower, CastleGatePlan desired)
    {
        return tower.OwnerPlayerId == desired.OwnerPlayerId
               && tower.ArenaIndex == desired.ArenaIndex
               && tower.BuildTemplateId == desired.TemplateId
               && BuildPlacementEvaluator.NormalizeRotationDegrees(tower.Rotation) == desired.Rotation
               && CastleGateReconciler.CellsMatch(tower.BlockedCells, desired.Cells);
    }

    // Assumes the caller already holds _towersLock.
    private bool CreateGeneratedGateUnderLock(CastleGatePlan desired)
    {
        // All checks happen before an id is allocated or any cell is blocked, so a failed plan
        // leaves no partial state.
        if (!_context.GameData.TryGetBuildPiece(desired.TemplateId, out var placeablePiece))
        {
            return false;
        }

        var navigationGrid = _context.GetGridForArena(desired.ArenaIndex);
        if (navigationGrid == null)
        {
            return false;
        }

        foreach (var cell in desired.Cells)
        {
            var cellX = cell.X;
            var cellZ = cell.Z;
            // Every planned cell must be inside the grid and Empty; one bad cell rejects the whole
            // gate.
            if (cellX < 0
                || cellZ < 0
                || cellX >= navigationGrid.Width
                || cellZ >= navigationGrid.Height
                || navigationGrid.GetCell(cellX, cellZ) != CellState.Empty)
            {
                return false;
            }
        }

        var gateId = _towerStore.AllocateTowerIdAssumesLockHeld();
        var gate = new TowerState(gateId, desired.OwnerPlayerId, desired.Position)
        {
            BuildTemplateId = desired.TemplateId,
            BuildPieceKind = placeablePiece.Kind,
            Rotation = desired.Rotation,
            GridX = desired.GridX,
            GridZ = desired.GridZ,
            ArenaIndex = desired.ArenaIndex,
            Vitals = VitalsComponent.Create(Math.Max(1f, placeablePiece.MaxHealth)),
        };
        // Broadphase radius is never smaller than the gate's own radius.
        gate.BroadphaseRadius = MathF.Max(
            gate.Radius,
            PhysicsMovementSystem.ResolveStructureBroadphaseRadius(placeablePiece, desired.Rotation, navigationGrid.CellSize));

        // Config is edited on a local and written back through the property. The gate is made
        // inert: inactive, with no range, damage or cooldown.
        var config = gate.Config;
        config.IsActive = false;
        config.AttackRange = 0f;
        config.AttackDamage = 0f;
        config.AttackCooldownTicks = 0;
        // Team comes from the owning player when that player exists; otherwise the owner id is
        // used as the team.
        config.TeamId = _context.GetPlayerIfExists(desired.OwnerPlayerId)?.TeamId ?? desired.OwnerPlayerId;
        gate.Config = config;
        // With cooldown 0 the cycle length passed to scaling is Max(3, 0) = 3 ticks.
        gate.AttackPhase = AttackStateComponent.CreateFromCycleTicks(
            CombatTempoTuning.ScaleAttackCycleTicks(Math.Max(3, config.AttackCooldownTicks)),
            hitPoint: 0.22f,
            recoveryStart: 0.12f);

        // Cells are marked Blocked in the grid and recorded on the gate so that removal can clear
        // exactly those cells.
        foreach (var cell in desired.Cells)
        {
            var cellX = cell.X;
            var cellZ = cell.Z;
            navigationGrid.SetCell(cellX, cellZ, CellState.Blocked);
            gate.BlockedCells.Add((cellX, cellZ));
        }

        _towerStore.Entities[gateId] = gate;
        SimLogger.Event(
            $"Generated castle gate {desired.TemplateId} for Player {desired.OwnerPlayerId} " +
            $"at ({desired.Position.X:F1}, {desired.Position.Z:F1}) cells={desired.Cells.Count}");
        return true;
    }

    // Assumes the caller already holds _towersLock.
    private void RemoveGeneratedGateUnderLock(TowerState gate)
    {
        // If the arena grid is missing, the entity is still removed but no cells are cleared.
        var navigationGrid = _context.GetGridForArena(gate.ArenaIndex);
        if (navigationGrid != null)
        {
            if (gate.BlockedCells.Count > 0)
            {
                foreach (var (cellX, cellZ) in gate.BlockedCells)
                {
                    navigationGrid.ClearDynamicBlock(cellX, cellZ);
                }
            }
            else
            {
                // Gates without recorded cells clear only their origin grid cell.
                navigationGrid.ClearDynamicBlock(gate.GridX, gate.GridZ);
            }
        }

        _towerStore.Entities.Remove(gate.TowerId);
        SimLogger.Event($"Removed generated castle gate {gate.BuildTemplateId} for Player {gate.OwnerPlayerId} (tower {gate.TowerId})");
    }

    /// <summary>
    /// Writes one summary line for an empty snapshot, otherwise two lines for each arena that has
    /// walls, occlusions or blockers.
    /// </summary>
    private static void LogBuildEnvironmentSnapshot(
        BuildEnvironmentSnapshot snapshot,
        MultiArenaLayout? multiArena,
        ArenaLayout? arenaLayout)
    {
        if (snapshot.IsEmpty)
        {
            SimLogger.WorldInfo("Build environment refresh: empty");
            return;
        }

        var arenaIndices = snapshot.StaticWalls.Select(static wall => wall.ArenaIndex)
            .Concat(snapshot.EnclosedAreaOcclusions.Select(static occlusion => occlusion.ArenaIndex))
            .Concat(snapshot.SunShadowBlockers.Select(static blocker => blocker.ArenaIndex))
            .Distinct()
            .OrderBy(static arenaIndex => arenaIndex)
            .ToArray();
        // A non-empty snapshot can still have no arena-tagged entries, for example when it holds
        // only structures.
        if (arenaIndices.Length == 0)
        {
            SimLogger.WorldInfo($"Build environment refresh: structures={snapshot.Structures.Count}, staticWalls=0, sunCoverageAreas=0");
            return;
        }

        foreach (var arenaIndex in arenaIndices)
        {
            var staticWallCount = snapshot.StaticWalls.Count(wall => wall.ArenaIndex == arenaIndex);
            var ceilingStaticWallCount = snapshot.StaticWalls.Count(wall => wall.ArenaIndex == arenaIndex
                && wall.LosMode == BuildEnvironmentLosMode.Ceiling);
            var partialStaticWallCount = snapshot.StaticWalls.Count(wall => wall.ArenaIndex == arenaIndex
                && wall.Kind == BuildStructureEnvironmentKind.PartialEnclosure);
            var sunCoverageAreaCount = snapshot.EnclosedAreaOcclusions.Count(occlusion => occlusion.ArenaIndex == arenaIndex);
            var sunShadowBlockerCount = snapshot.SunShadowBlockers.Count(blocker => blocker.ArenaIndex == arenaIndex);
            var (layoutWallCount, structuralWallRoleCount, outerWallRoleCount) = CountWallRolesForArena(arenaIndex, multiArena, arenaLayout);
            var coverageZones = DescribeBuildEnvironmentCoverageForArena(snapshot, arenaIndex, multiArena);
            SimLogger.WorldInfo(
                $"Build environment refresh: arena={arenaIndex} structures={snapshot.Structures.Count}, layoutWalls={layoutWallCount}, structuralRoles={structuralWallRoleCount}, outerRoles={outerWallRoleCount}, staticWalls={staticWallCount}, coveredWalls={ceilingStaticWallCount}, sunCoverageAreas={sunCoverageAreaCount}, sunShadowBlockers={sunShadowBlockerCount}");
            SimLogger.WorldInfo(
                $"Build environment sun coverage: arena={arenaIndex} closedTallStaticWalls={ceilingStaticWallCount}, partialStaticWalls={partialStaticWallCount}, zones={coverageZones}");
        }
    }

    private static string DescribeBuildEnvironmentCoverageForArena(
        BuildEnvironmentSnapshot snapshot,
        int arenaIndex,
        MultiArenaLayout? multiArena)
    {
        // At most eight coverage zones per arena are described, which keeps the log line bounded.
        var occlusions = snapshot.EnclosedAreaOcclusions
            .Where(occlusion => occlusion.ArenaIndex == arenaIndex)
            .Take(8)
            .ToArray();
        if (occlusions.Length == 0)
        {
            return "none";
        }

        // Each zone reports whether it covers the arena center, which is the origin when there is
        // no multi-arena layout or the index is out of range.
        var (centerX, centerZ) = ResolveBuildEnvironmentArenaCenter(arenaIndex, multiArena);
        return string.Join(";", occlusions.Select(occlusion =>
        {
            var centerCovered = SunCoverageContainsPoint(occlusion.Center, occlusion.Size, centerX, centerZ);
            var blockerCount = snapshot.SunShadowBlockers.Count(blocker => blocker.ArenaIndex == arenaIndex
                && blocker.AreaId == occlusion.AreaId);
            return $"id={occlusion.AreaId} c=({occlusion.Center.X:F1},{occlusion.Center.Y:F1}) s=({occlusion.Size.X:F1},{occlusion.Size.Y:F1}) str={occlusion.Strength:F2} center={centerCovered} spans={blockerCount}";
        }));
    }

    private static (float X, float Z) ResolveBuildEnvironmentArenaCenter(int arenaIndex, MultiArenaLayout? multiArena)
    {
        if (multiArena != null && arenaIndex >= 0 && arenaIndex < multiArena.ArenaCenters.Length)
        {
            var center = multiArena.ArenaCenters[arenaIndex];
            return (center.X, center.Z);
        }

        return (0f, 0f);
    }

    /// <summary>
    /// Inclusive box test that ignores the sign of the size; the vector's Y is world Z. Example:
    /// center (10,4) and size (4,-2) cover X 8..12 and Z 3..5.
    /// </summary>
    private static bool SunCoverageContainsPoint(Vector2 center, Vector2 size, float worldX, float worldZ)
    {
        var halfX = MathF.Abs(size.X) * 0.5f;
        var halfZ = MathF.Abs(size.Y) * 0.5f;
        return worldX >= center.X - halfX
               && worldX <= center.X + halfX
               && worldZ >= center.Y - halfZ
               && worldZ <= center.Y + halfZ;
    }

    private static (int TotalWallCount, int StructuralWallRoleCount, int OuterWallRoleCount) CountWallRolesForArena(
        int arenaIndex,
        MultiArenaLayout? multiArena,
        ArenaLayout? arenaLayout)
    {
        // Multi-arena mode uses the arena at that index; single-arena mode maps only index 0 to
        // the single layout.
        var layout = multiArena != null
            ? arenaIndex >= 0 && arenaIndex < multiArena.Arenas.Length ? multiArena.Arenas[arenaIndex] : null
            : arenaIndex == 0 ? arenaLayout : null;
        if (layout == null)
        {
            return (0, 0, 0);
        }

        // Layouts without wall roles report only their total wall count.
        if (!layout.HasWallRoles)
        {
            return (layout.Walls.Count, 0, 0);
        }

        var structuralRoleCount = 0;
        var outerRoleCount = 0;
        // Roles other than Structural and OuterBoundary count toward neither total.
        for (var wallIndex = 0; wallIndex < layout.WallRoles.Count; wallIndex++)
        {
            if (layout.WallRoles[wallIndex] == ArenaWallRole.Structural)
            {
                structuralRoleCount++;
            }
            else if (layout.WallRoles[wallIndex] == ArenaWallRole.OuterBoundary)
            {
                outerRoleCount++;
            }
        }

        return (layout.Walls.Count, structuralRoleCount, outerRoleCount);
    }

    /// <summary>
    /// Takes the lock itself, for callers not already holding it.
    /// </summary>
    internal void MarkBuildEnvironmentDirty(string reason)
    {
        lock (_towersLock)
        {
            _buildEnvironmentDirty = true;
            _buildEnvironmentDirtyReason = reason;
        }
    }

    /// <summary>
    /// Drops every cached analysis and merge result. Bumping the revision and resetting the last
    /// composed revision both force the next compose to merge again. A zero fingerprint makes any
    /// nonzero computed fingerprint count as changed.
    /// </summary>
    internal void ResetForArenaRegen()
    {
        lock (_towersLock)
        {
            _buildEnvironmentDirty = true;
            _buildEnvironmentDirtyReason = "arenaRegen";
            _buildEnvironmentStabilizer.Reset();
            _buildEnvironmentAnalyzedSnapshot = BuildEnvironmentSnapshot.Empty;
            _builtWallMergeTowers = null;
            _builtWallMergeArenaCount = 1;
            _builtWallMergeInputFingerprint = 0UL;
            _builtWallMergeInputRevision++;
            _lastComposedBuiltWallMergeInputRevision = int.MinValue;
            _lastPublishedForSegments = null;
            _lastComposedBuildEnvironmentSnapshot = null;
        }
    }

    /// <summary>
    /// Reuses the last result while the published snapshot is the same instance and the merge
    /// revision hasn't moved. Otherwise it merges the last analyzed towers against the published
    /// structures.
    /// </summary>
    private BuildEnvironmentSnapshot ComposePublishedWithMergedSegmentsUnderLock(BuildEnvironmentSnapshot published)
    {
        if (ReferenceEquals(published, _lastPublishedForSegments)
            && _builtWallMergeInputRevision == _lastComposedBuiltWallMergeInputRevision
            && _lastComposedBuildEnvironmentSnapshot != null)
        {
            return _lastComposedBuildEnvironmentSnapshot;
        }

        // Before the first analysis, or after a reset, an empty tower set is merged.
        var mergeSource = _builtWallMergeTowers ?? Array.Empty<TowerState>();
        var mergedSegments = BuiltWallMerger.Merge(
            mergeSource,
            _context.GetGridForArena,
            _builtWallMergeArenaCount,
            published.Structures);
        _lastPublishedForSegments = published;
        _lastComposedBuiltWallMergeInputRevision = _builtWallMergeInputRevision;

        // With no merged segments the published snapshot is returned as is; otherwise a new
        // snapshot copies its lists and adds the segments.
        _lastComposedBuildEnvironmentSnapshot = mergedSegments.Count == 0
            ? published
            : new BuildEnvironmentSnapshot(
                published.Structures,
                published.StaticWalls,
                published.EnclosedAreaOcclusions,
                published.SunShadowBlockers,
                mergedSegments,
                published.RemovedEnclosedAreas);

        return _lastComposedBuildEnvironmentSnapshot;
    }

    /// <summary>
    /// Supplies arena walls to the analyzer. An index outside the multi-arena range returns null,
    /// and single-arena mode answers only for index 0.
    /// </summary>
    private IReadOnlyList<WallSegment>? GetStaticWallsForArena(int arenaIndex)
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

    /// <summary>
    /// Same arena lookup rules as the wall lookup, returning the arena's doors.
    /// </summary>
    private IReadOnlyList<DoorDefinition>? GetStaticDoorsForArena(int arenaIndex)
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

    /// <summary>
    /// Same arena lookup rules, but returns roles only when the arena reports that it has wall
    /// roles.
    /// </summary>
    private IReadOnlyList<ArenaWallRole>? GetStaticWallRolesForArena(int arenaIndex)
    {
        if (_context.MultiArena != null)
        {
            if (arenaIndex < 0 || arenaIndex >= _context.MultiArena.Arenas.Length)
            {
                return null;
            }

            var arena = _context.MultiArena.Arenas[arenaIndex];
            return arena is { HasWallRoles: true } ? arena.WallRoles : null;
        }

        return arenaIndex == 0 && _context.ArenaLayout?.HasWallRoles == true
            ? _context.ArenaLayout.WallRoles
            : null;
    }

    /// <summary>
    /// Checks reference identity, then counts, then Equals element by element. Element order
    /// matters, so the same items in a different order compare unequal.
    /// </summary>
    private static bool IReadOnlyListElementsEqual<T>(IReadOnlyList<T> x, IReadOnlyList<T> y)
        where T : IEquatable<T>
    {
        if (ReferenceEquals(x, y))
        {
            return true;
        }

        if (x.Count != y.Count)
        {
            return false;
        }

        for (var i = 0; i < x.Count; i++)
        {
            if (!x[i].Equals(y[i]))
            {
                return false;
            }
        }

        return true;
    }
}
