/*
 * Drives a headless simulation through build commands and checks placement, refusal of an occupied
 * cell and tower fire, then checks gate planning on a wall ring it builds by hand. The first test
 * fills the player's bag through an InventorySystem and enqueues PlaceTowerCommand inputs stamped
 * for the next tick. It steps the core so they apply, then reads the results from the context and
 * from messages gathered off each snapshot. The second test sends no commands and calls
 * CastleGateReconciler.PlanDesiredGates directly on wall states.
 */
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Tests;

public class BuildingTests
{
    private const int IronScrap = 1004;
    private const int ArcCrystal = 1014;
    private const int Timber = 1015;
    private const int HostileTeam = 299;

    [Fact]
    public void ATowerAndAWallGoOnFreeCellsAnOccupiedCellIsRefusedAndTheTowerFires()
    {
        using var core = new HeadlessSimulationCore(13);
        var messages = new List<string>();
        // Messages are gathered from every snapshot, so the refusal text can be checked later
        // whichever tick emitted it.
        core.SnapshotGenerated += snapshot => messages.AddRange(snapshot.GameMessages.Select(m => m.Message));
        Assert.True(core.EnsurePlayer(1, "builder"));
        core.Step();
        var player = core.Context.GetPlayerIfExists(1)!;

        // Materials for two towers and one wall.
        var bag = player.InventoryState;
        var inventory = new InventorySystem(core.Context.ItemTemplates);
        // The bag is edited through a ref local and assigned back to the player once all three
        // items are in.
        inventory.AddBagItem(ref bag, 1, IronScrap, 4, false, core.CurrentTick);
        inventory.AddBagItem(ref bag, 1, ArcCrystal, 2, false, core.CurrentTick);
        inventory.AddBagItem(ref bag, 1, Timber, 2, false, core.CurrentTick);
        player.InventoryState = bag;

        // The tower goes 4 units east of the player on the same row; player.Y is passed as the
        // command's z coordinate.
        float towerX = player.X + 4f, towerZ = player.Y;
        // The command is stamped for the next tick, and stepping twice has it applied before the
        // towers are read.
        core.EnqueueInput(new PlaceTowerCommand(core.CurrentTick + 1, 1, BuildPieceTemplateIds.GuardianEmitter, towerX, towerZ, 0, 0, 0, false, useFastBuild: true));
        core.Step(2);
        // Single checks that exactly one tower exists and keeps it for the firing check further
        // down.
        var tower = Assert.Single(core.Context.GetAllTowers());

        // The same cell again is refused and costs nothing.
        core.EnqueueInput(new PlaceTowerCommand(core.CurrentTick + 1, 1, BuildPieceTemplateIds.GuardianEmitter, towerX, towerZ, 0, 0, 0, false, useFastBuild: true));
        core.Step(2);
        Assert.Single(core.Context.GetAllTowers());
        // Either word passes, so the check does not depend on which refusal text the placement
        // code emits.
        Assert.Contains(messages, m => m.Contains("occupied", StringComparison.OrdinalIgnoreCase) || m.Contains("blocked", StringComparison.OrdinalIgnoreCase));

        // The wall goes 4 units off the player on the other axis, clear of the tower cell, and
        // without fast build.
        core.EnqueueInput(new PlaceTowerCommand(core.CurrentTick + 1, 1, BuildPieceTemplateIds.WoodenWall, player.X, player.Y - 4f, 0, 0, 0, false));
        core.Step(2);
        // A count of 2 means the wall was added beside the single tower and the refused duplicate
        // added nothing.
        Assert.Equal(2, core.Context.GetAllTowers().Count);

        // Once built, the tower shoots a creature that comes in range.
        for (int i = 0; i < 400 && tower.IsUnderConstruction(core.CurrentTick); i++) core.Step();
        Assert.False(tower.IsUnderConstruction(core.CurrentTick));
        // The creature spawns 6 units east of the tower on the hostile team.
        core.EnqueueInput(new SpawnCreatureCommand(core.CurrentTick + 1, player.ArenaIndex, 3, HostileTeam, towerX + 6f, towerZ));
        core.Step();
        var creature = Assert.Single(core.Context.GetAllAgents(), a => a.CreatureTemplateId == 3);
        float health = creature.Vitals.Health;
        for (int i = 0; i < 300 && creature.Vitals.Health >= health; i++) core.Step();
        Assert.True(creature.Vitals.Health < health, "the tower never hit the creature");
    }

    [Fact]
    public void AWallRingWithAGapBesideACornerOnItsSideGetsAGate()
    {
        using var core = new HeadlessSimulationCore(13);
        var grid = core.Context.GetGridForArena(0)!;
        // Open checks the 7 x 7 block centred on (x, z); at (10, 10) it tests cells 7 to 13 on
        // both axes.
        bool Open(int x, int z) => Enumerable.Range(-3, 7).All(dx => Enumerable.Range(-3, 7).All(dz => grid.GetCell(x + dx, z + dz) == CellState.Open));
        // Scans column by column and takes the first centre whose whole block is open; First
        // throws if the grid has none.
        var (cx, cz) = Enumerable.Range(0, grid.Width).SelectMany(x => Enumerable.Range(0, grid.Height).Select(z => (x, z))).First(c => Open(c.x, c.z));
        // A 7 x 7 ring of one owner's walls on open ground, open at the cell just above its lower left corner.
        var walls = new List<TowerState>();
        // Only cells at distance 3 on either axis form the ring, 24 in all, and one is skipped,
        // leaving 23 walls with ids 1 to 23.
        for (int x = cx - 3; x <= cx + 3; x++)
            for (int z = cz - 3; z <= cz + 3; z++)
                if ((Math.Abs(x - cx) == 3 || Math.Abs(z - cz) == 3) && (x, z) != (cx - 3, cz - 2))
                    walls.Add(new TowerState(walls.Count + 1, 1, default)
                    {
                        BuildPieceKind = BuildPieceKind.Wall, BuildTemplateId = BuildPieceTemplateIds.WoodenWall, GridX = x, GridZ = z,
                    });

        // The planner receives the walls, the arena grid lookup and the same 1 the walls were
        // built with, and must return exactly one gate.
        var gate = Assert.Single(CastleGateReconciler.PlanDesiredGates(walls, core.Context.GetGridForArena!, 1));
        // That gate must cover only the ring cell left out above.
        Assert.Equal((cx - 3, cz - 2), Assert.Single(gate.Cells));
    }
}
