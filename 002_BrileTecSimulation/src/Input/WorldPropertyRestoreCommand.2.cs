/*
 * Carries persisted world structures and id counters into the simulation, and rebuilds them. The
 * handler merges the chapter mechanism bits and seeds the settlement id counters. For each valid
 * record it then resolves the owner slot, restores the tower with its saved state, sets health and
 * attack settings from the build piece definition, and re-blocks the tower's footprint in the
 * navigation grid. The build environment is marked dirty only if at least one structure was
 * restored.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Input;

public sealed class WorldPropertyRestoreCommand : IOrderedCommand
{
    public const int MaxStructuresPerCommand = 100;
    public int Tick { get; }
    public long NextStructureId { get; }
    public int NextSettlementId { get; }
    public long WorldAgeBaseTicks { get; }
    public int ChapterMechanisms { get; }
    public IReadOnlyList<RestoredStructureRecord> Structures { get; }
    public int CommandId { get; }
    /// <summary>
    /// This command is not tied to an entity and reports 0 as its source.
    /// </summary>
    public int SourceEntityId => 0;
    public WorldPropertyRestoreCommand(
        int tick, long nextStructureId, int nextSettlementId, long worldAgeBaseTicks,
        IReadOnlyList<RestoredStructureRecord> structures, int commandId = 0, int chapterMechanisms = 0)
    { Tick = tick; NextStructureId = nextStructureId; NextSettlementId = nextSettlementId;
        // A null list becomes an empty array, so the handler can loop without a null check.
        WorldAgeBaseTicks = worldAgeBaseTicks; Structures = structures ?? Array.Empty<RestoredStructureRecord>();
        // Only the low three bits are kept, giving 0 to 7; for example, 13 becomes 5.
        CommandId = commandId; ChapterMechanisms = chapterMechanisms & 7; }
}

internal sealed class WorldPropertyRestoreCommandHandler : ISimulationCommandHandler<WorldPropertyRestoreCommand>
{
    public void Apply(WorldPropertyRestoreCommand command, SimulationCommandContext context)
    {
        var simContext = context.Context;
        var settlements = simContext.Settlements;
        // OR adds the command's bits without clearing any bits already set.
        simContext.ChapterMechanisms |= command.ChapterMechanisms;
        settlements.SeedIdentity(command.NextStructureId, command.NextSettlementId, command.WorldAgeBaseTicks);
        int restored = 0;
        foreach (var record in command.Structures)
        {
            // Generated castle gates are not restored from persisted records.
            if (record.TemplateId <= 0 || record.StructureId <= 0
                || string.IsNullOrWhiteSpace(record.OwnerKey)
                || Shared.GameData.BuildPieceTemplateIds.IsGeneratedCastleGate(record.TemplateId)) continue;
            // A live player with this owner key takes precedence; otherwise an offline owner slot
            // is resolved from the key.
            var ownerSlot = settlements.TryResolveLivePlayer(record.OwnerKey, out var livePlayer)
                ? livePlayer
                : settlements.ResolveOfflineOwnerSlot(record.OwnerKey);
            var position = new Vector3(record.PositionX, record.PositionY, record.PositionZ);
            // A negative settlement id is passed as 0.
            var tower = simContext.RestoreTower(
                ownerSlot,
                position,
                record.GridX,
                record.GridZ,
                record.StructureId,
                record.OwnerKey,
                Math.Max(0, record.SettlementId));
            tower.GateOpen = record.GateOpen;
            tower.MaterialsWaived = record.MaterialsWaived;
            tower.BuildTemplateId = record.TemplateId;
            tower.Rotation = Shared.Building.BuildPlacementEvaluator.NormalizeRotationDegrees(record.Rotation);
            tower.ArenaIndex = Math.Max(0, record.ArenaIndex);
            // The piece is null when the template id is not in the game data, and the code below
            // handles both cases.
            var piece = simContext.GameData.TryGetBuildPiece(record.TemplateId, out var resolvedPiece) ? resolvedPiece : null;
            tower.BuildPieceKind = Shared.GameData.BuildPieceTemplateIds.ResolveRestoredKind(record.Kind, piece);
            if (piece is not null)
            {
                // Max health comes from the piece, with a floor of 1. Saved health is then clamped
                // into range: with a maximum of 200, a saved 250 becomes 200 and a saved -5
                // becomes 0.
                tower.Vitals = BrileTec.Simulation.Combat.VitalsComponent.Create(Math.Max(1f, piece.MaxHealth));
                tower.Vitals = new BrileTec.Simulation.Combat.VitalsComponent(
                    tower.Vitals.MaxHealth,
                    Math.Clamp(record.Health, 0f, tower.Vitals.MaxHealth));
                var config = tower.Config;
                config.TeamId = 0;
                // Only turrets are active and get attack stats; every other piece has its attack
                // fields zeroed.
                if (piece.Kind == Shared.GameData.BuildPieceKind.Turret)
                {
                    config.IsActive = true;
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
                // The attack cycle uses the cooldown with a floor of 3 ticks before tempo scaling,
                // so non-turrets with a cooldown of 0 still build from 3.
                tower.AttackPhase = Combat.AttackStateComponent.CreateFromCycleTicks(
                    CombatCore.Animation.CombatTempoTuning.ScaleAttackCycleTicks(Math.Max(3, config.AttackCooldownTicks)),
                    0.22f,
                    0.12f);
            }
            else
            {
                // Without a piece definition the tower keeps its existing max health, and only the
                // saved current health is clamped into it.
                tower.Vitals = new BrileTec.Simulation.Combat.VitalsComponent(
                    tower.Vitals.MaxHealth,
                    Math.Clamp(record.Health, 0f, tower.Vitals.MaxHealth));
            }

            RestoreFootprintBlocks(simContext, tower, piece, record, position);
            restored++;
        }

        if (restored > 0)
        {
            simContext.MarkBuildEnvironmentDirty("worldPropertyRestore");
        }
    }

    /// <summary>
    /// Picks the navigation grid for the tower's position: the arena grid in multi-arena mode,
    /// otherwise the single grid. It then computes the footprint cells, either from the piece and
    /// its rotation or as the record's single grid cell. The tower's BlockedCells is rebuilt and
    /// those cells are blocked only when every footprint cell is currently walkable.
    /// </summary>
    private static void RestoreFootprintBlocks(
        SimulationContext simContext,
        TowerState tower,
        BuildPieceDefinition? piece,
        RestoredStructureRecord record,
        Vector3 position)
    {
        NavigationGrid? grid;
        if (simContext.MultiArena is not null)
        {
            // A position outside every arena returns before BlockedCells is cleared, so the
            // tower's existing entries stay as they were.
            if (!simContext.TryResolveArenaGrid(position.X, position.Z, out _, out grid)) return;
        }
        else
        {
            grid = simContext.NavigationGrid;
        }

        if (grid is null) return;
        tower.BlockedCells.Clear();
        var simGrid = new SimulationBuildPlacementGrid(grid);
        var footprintCells = piece is not null
            ? Shared.Building.BuildPlacementEvaluator.ResolveFootprintCells(
                simGrid,
                piece,
                position.X,
                position.Z,
                tower.Rotation)
            : new[]
            {
                new Shared.Building.BuildPlacementFootprintCell(
                    record.GridX,
                    record.GridZ,
                    position.X,
                    position.Z),
            };

        // The footprint is only marked when every one of its cells is walkable.
        bool footprintResolved = footprintCells.Length > 0;
        foreach (var cell in footprintCells)
        {
            if (grid.GetCell(cell.GridX, cell.GridZ) != Shared.Navigation.CellState.Walkable)
            {
                footprintResolved = false;
                break;
            }
        }

        // An empty footprint or any non-walkable cell leaves the grid untouched and BlockedCells
        // empty.
        if (footprintResolved)
        {
            foreach (var cell in footprintCells)
            {
                tower.BlockedCells.Add((cell.GridX, cell.GridZ));
                // An open gate wall still records its cells in BlockedCells but leaves them
                // walkable in the grid; a closed gate or any other kind blocks them.
                if (tower.BuildPieceKind != Shared.GameData.BuildPieceKind.GateWall || !tower.GateOpen)
                {
                    grid.SetCell(cell.GridX, cell.GridZ, Shared.Navigation.CellState.Blocked);
                }
            }
        }
    }
}
