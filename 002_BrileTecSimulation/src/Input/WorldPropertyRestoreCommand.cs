/*
 * Rebuilds persisted structures inside the simulation from a command that carries plain records.
 * The command holds the world identity counters, chapter mechanism flags and a list of
 * RestoredStructureRecord values. Its handler first seeds the settlement service's counters. It
 * then turns each valid record into a runtime tower with an owner slot, construction timing,
 * health and attack settings, and marks the tower's footprint cells on the navigation grid. The
 * build environment is flagged dirty once at the end, and only if at least one tower was
 * recreated.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using CombatCore.Animation;
using BrileTec.Shared.Building;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Dependency-neutral durable structure record from which the simulation recreates
/// the authoritative runtime tower.
/// </summary>
public sealed record RestoredStructureRecord(
    long StructureId,
    string OwnerKey,
    int SettlementId,
    int TemplateId,
    byte Kind,
    float PositionX,
    float PositionY,
    float PositionZ,
    int GridX,
    int GridZ,
    int Rotation,
    float Health,
    int ArenaIndex,
    bool GateOpen,
    bool MaterialsWaived = false)
{
    /// <summary>
    /// Zero remaining ticks means the structure is finished. The handler requires 0 &lt;= remaining
    /// &lt;= duration &lt;= 4,320,000 and throws otherwise.
    /// </summary>
    public int ConstructionRemainingTicks { get; init; }
    public int ConstructionDurationTicks { get; init; }
}

/// <summary>
/// Carries one batch of persisted structures together with the world identity state; it reports no
/// source entity.
/// </summary>
public sealed class WorldPropertyRestoreCommand : IOrderedCommand
{
    public const int MaxStructuresPerCommand = 100;

    public int Tick { get; }
    public int SourceEntityId => 0;
    public long NextStructureId { get; }
    public int NextSettlementId { get; }
    public long WorldAgeBaseTicks { get; }
    public int ChapterMechanisms { get; }
    public IReadOnlyList<RestoredStructureRecord> Structures { get; }
    public int CommandId { get; }

    public WorldPropertyRestoreCommand(
        int tick,
        long nextStructureId,
        int nextSettlementId,
        long worldAgeBaseTicks,
        IReadOnlyList<RestoredStructureRecord> structures,
        int commandId = 0,
        int chapterMechanisms = 0)
    {
        Tick = tick;
        NextStructureId = nextStructureId;
        NextSettlementId = nextSettlementId;
        WorldAgeBaseTicks = worldAgeBaseTicks;
        // A null list becomes empty, so the handler can iterate without a null check.
        Structures = structures ?? Array.Empty<RestoredStructureRecord>();
        CommandId = commandId;
        // Only defined mechanism flags are accepted.
        ChapterMechanisms = chapterMechanisms & 0b111;
    }
}

/// <summary>
/// Applies the restore command to the simulation context, one record at a time in list order.
/// </summary>
internal sealed class WorldPropertyRestoreCommandHandler : ISimulationCommandHandler<WorldPropertyRestoreCommand>
{
    public void Apply(WorldPropertyRestoreCommand command, SimulationCommandContext context)
    {
        SimulationContext simContext = context.Context;
        SettlementService settlements = simContext.Settlements;
        // Flags are OR-ed in, so a restore can add mechanisms but never clears ones already set.
        simContext.ChapterMechanisms |= command.ChapterMechanisms;
        // The identity counters come from the command's own values, not from the ids in the
        // records, and are seeded before any tower is recreated.
        settlements.SeedIdentity(command.NextStructureId, command.NextSettlementId, command.WorldAgeBaseTicks);

        int restoreCount = 0;
        foreach (RestoredStructureRecord record in command.Structures)
        {
            // Records missing a template, id or owner are skipped silently, whereas invalid timing
            // aborts the whole command with an exception.
            if (record.TemplateId <= 0 || record.StructureId <= 0L || string.IsNullOrWhiteSpace(record.OwnerKey))
            {
                continue;
            }

            // Generated castle gates are never recreated from persisted records.
            if (BuildPieceTemplateIds.IsGeneratedCastleGate(record.TemplateId))
            {
                continue;
            }
            if (record.ConstructionRemainingTicks < 0 ||
                record.ConstructionDurationTicks < record.ConstructionRemainingTicks ||
                record.ConstructionDurationTicks > 4_320_000)
            {
                throw new InvalidOperationException("Invalid persisted construction timing.");
            }

            // A connected player's slot is used when one resolves; otherwise the owner key is
            // mapped to an offline slot.
            int ownerPlayerSlot = settlements.TryResolveLivePlayer(record.OwnerKey, out int livePlayerSlot)
                ? livePlayerSlot
                : settlements.ResolveOfflineOwnerSlot(record.OwnerKey);
            Vector3 position = new Vector3(record.PositionX, record.PositionY, record.PositionZ);
            TowerState tower = simContext.RestoreTower(
                ownerPlayerSlot,
                position,
                record.GridX,
                record.GridZ,
                record.StructureId,
                record.OwnerKey,
                Math.Max(0, record.SettlementId));
            tower.GateOpen = record.GateOpen;
            tower.MaterialsWaived = record.MaterialsWaived;
            tower.BuildTemplateId = record.TemplateId;
            tower.Rotation = BuildPlacementEvaluator.NormalizeRotationDegrees(record.Rotation);
            tower.ArenaIndex = Math.Max(0, record.ArenaIndex);
            if (record.ConstructionRemainingTicks > 0)
            {
                tower.BuildDurationTicks = record.ConstructionDurationTicks;
                // The start tick is moved back by the elapsed build time, so progress continues
                // where it stopped. With current tick 1000, duration 600 and remaining 200, the
                // start is 600 and completion is 1200. The checked addition throws on int
                // overflow.
                tower.BuildStartedTick = context.CurrentTick -
                    (record.ConstructionDurationTicks - record.ConstructionRemainingTicks);
                tower.BuildCompleteTick = checked(
                    context.CurrentTick + record.ConstructionRemainingTicks);
            }
            BuildPieceDefinition? piece =
                simContext.GameData.TryGetBuildPiece(record.TemplateId, out BuildPieceDefinition foundPiece)
                    ? foundPiece
                    : null;
            // The stored kind byte is resolved together with the piece definition, which may be
            // null here.
            tower.BuildPieceKind = BuildPieceTemplateIds.ResolveRestoredKind(record.Kind, piece);
            if (piece != null)
            {
                tower.Vitals = VitalsComponent.Create(
                    Math.Max(1f, piece.MaxHealth));
                // Health is clamped to the new maximum. A max of 500 with a stored 750 restores
                // 500, and negative values restore 0.
                tower.Vitals = new VitalsComponent(
                    tower.Vitals.MaxHealth,
                    Math.Clamp(record.Health, 0f, tower.Vitals.MaxHealth));
                TowerComponent config = tower.Config;
                config.TeamId = 0;
                if (piece.Kind == BuildPieceKind.DefensiveTower)
                {
                    // A defensive tower still under construction is restored inactive.
                    config.IsActive = record.ConstructionRemainingTicks == 0;
                    config.AttackRange = piece.AttackRange;
                    config.AttackDamage = piece.AttackDamage;
                    config.AttackCooldownTicks = piece.AttackCooldownTicks;
                }
                else
                {
                    config.IsActive = false;
                    config.AttackRange = 0f;
                    config.AttackDamage = 0f;
                    config.AttackCooldownTicks = 0;
                }

                tower.Config = config;
                // Non-defensive pieces have a cooldown of 0, which the Math.Max floor raises to 3
                // before scaling.
                tower.AttackPhase = AttackStateComponent.CreateFromCycleTicks(
                    CombatTempoTuning.ScaleAttackCycleTicks(Math.Max(3, config.AttackCooldownTicks)),
                    0.22f,
                    0.12f);
            }
            else
            {
                // Without a definition, the tower keeps the maximum health it already has, and
                // only current health is clamped.
                tower.Vitals = new VitalsComponent(
                    tower.Vitals.MaxHealth,
                    Math.Clamp(record.Health, 0f, tower.Vitals.MaxHealth));
            }

            RestoreFootprintBlocks(simContext, tower, piece, record, position);
            restoreCount++;
        }

        if (restoreCount > 0)
        {
            // The dirty mark is raised once per command, not once per tower.
            simContext.MarkBuildEnvironmentDirty("worldPropertyRestore");
        }
    }

    private static void RestoreFootprintBlocks(
        SimulationContext simContext,
        TowerState tower,
        BuildPieceDefinition? piece,
        RestoredStructureRecord record,
        Vector3 position)
    {
        NavigationGrid? grid;
        if (simContext.MultiArena != null)
        {
            // In multi-arena worlds the grid comes from the arena that contains the position. If
            // none resolves, no cells are blocked.
            if (!simContext.TryResolveArenaGrid(position.X, position.Z, out int arenaIndex, out grid))
            {
                return;
            }
        }
        else
        {
            grid = simContext.NavigationGrid;
        }
        if (grid == null)
        {
            return;
        }

        tower.BlockedCells.Clear();
        var buildGrid = new SimulationBuildPlacementGrid(grid);
        // An unknown template falls back to a single cell at the record's stored grid coordinates.
        BuildPlacementFootprintCell[] footprint = piece != null
            ? BuildPlacementEvaluator.ResolveFootprintCells(
                buildGrid,
                piece,
                position.X,
                position.Z,
                tower.Rotation)
            : new[] { new BuildPlacementFootprintCell(record.GridX, record.GridZ, position.X, position.Z) };
        // Blocking is all-or-nothing. An empty footprint or any non-Open cell leaves the tower
        // with no blocked cells and the grid untouched, because the list was cleared above.
        bool clear = footprint.Length > 0;
        for (int i = 0; i < footprint.Length; i++)
        {
            if (grid.GetCell(footprint[i].GridX, footprint[i].GridZ) != CellState.Open)
            {
                clear = false;
                break;
            }
        }
        if (!clear)
        {
            return;
        }

        for (int i = 0; i < footprint.Length; i++)
        {
            BuildPlacementFootprintCell cell = footprint[i];
            tower.BlockedCells.Add((cell.GridX, cell.GridZ));
            // An open door is still recorded in BlockedCells, but its grid cells are left as they
            // were.
            if (tower.BuildPieceKind != BuildPieceKind.Door || !tower.GateOpen)
            {
                // Unfinished structures reserve their cells rather than blocking them dynamically,
                // based on the persisted remaining ticks.
                grid.SetCell(cell.GridX, cell.GridZ, record.ConstructionRemainingTicks > 0
                    ? CellState.ConstructionReserved
                    : CellState.DynamicBlock);
            }
        }
    }
}
