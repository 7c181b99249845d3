/*
 * Runs a short world with two players, a placed emitter, a spawned creature and a moving player,
 * then turns the latest snapshot into bytes and back. The handler keeps only the newest snapshot,
 * so the comparisons use the state after the last step. The check covers chosen fields of players,
 * agents and towers, and also that a cut-short payload is rejected.
 */
using BrileTec.Shared.GameData;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Tests;

public class SnapshotsTests
{
    [Fact]
    public void ARunningWorldRoundTripsPlayersAgentsAndTowers()
    {
        using var core = new HeadlessSimulationCore(17);
        WorldStateSnapshot? last = null;
        core.SnapshotGenerated += snapshot => last = snapshot;
        Assert.True(core.EnsurePlayer(1, "first"));
        Assert.True(core.EnsurePlayer(2, "second"));
        core.Step();
        var player = core.Context.GetPlayerIfExists(1)!;
        var bag = player.InventoryState;
        var inventory = new InventorySystem(core.Context.ItemTemplates);
        // Items 1004 and 1014 are added before the placement, and the edited bag is assigned back
        // to the player.
        inventory.AddBagItem(ref bag, 1, 1004, 2, false, core.CurrentTick);
        inventory.AddBagItem(ref bag, 1, 1014, 1, false, core.CurrentTick);
        player.InventoryState = bag;
        core.EnqueueInput(new PlaceTowerCommand(core.CurrentTick + 1, 1, BuildPieceTemplateIds.GuardianEmitter, player.X + 4f, player.Y, 0, 0, 0, false));
        core.EnqueueInput(new SpawnCreatureCommand(core.CurrentTick + 1, player.ArenaIndex, 1, 299, player.X, player.Y + 12f));
        core.EnqueueInput(new MoveCommand(core.CurrentTick + 1, 2, 0f, -1f));
        // The three commands all run on the next tick; twenty steps let them take effect before
        // the snapshot is checked to hold agents and towers.
        core.Step(20);

        Assert.NotNull(last);
        Assert.Equal(2, last!.Players.Count);
        Assert.NotEmpty(last.Agents);
        Assert.NotEmpty(last.Towers);

        byte[] bytes = WorldStateSnapshotSerializer.ToBytes(last);
        var copy = WorldStateSnapshotSerializer.FromBytes(bytes);
        // A payload cut short is refused.
        Assert.Throws<InvalidDataException>(() => WorldStateSnapshotSerializer.FromBytes(bytes.AsSpan(0, 5)));

        Assert.Equal(last.Tick, copy.Tick);
        // Tuple sequences compare element by element, so the copy must keep both the values and
        // the order of players, agents and towers.
        Assert.Equal(last.Players.Select(p => (p.PlayerId, p.Username, p.X, p.Y, p.Health)),
            copy.Players.Select(p => (p.PlayerId, p.Username, p.X, p.Y, p.Health)));
        Assert.Equal(last.Agents.Select(a => (a.EntityId, a.X, a.Z, a.Health, a.CurrentState)),
            copy.Agents.Select(a => (a.EntityId, a.X, a.Z, a.Health, a.CurrentState)));
        Assert.Equal(last.Towers.Select(t => (t.TowerId, t.Position, t.Health)),
            copy.Towers.Select(t => (t.TowerId, t.Position, t.Health)));
    }
}
