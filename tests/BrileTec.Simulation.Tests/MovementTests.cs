using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Tests;

public class MovementTests
{
    private static (HeadlessSimulationCore Core, List<string> Messages) StartWorld()
    {
        var core = new HeadlessSimulationCore(7);
        var messages = new List<string>();
        core.SnapshotGenerated += snapshot => messages.AddRange(snapshot.GameMessages.Select(m => m.Message));
        Assert.True(core.EnsurePlayer(1, "walker"));
        core.Step();
        return (core, messages);
    }

    [Fact]
    public void MoveCommandMovesThePlayerAndAWallStopsIt()
    {
        var (core, _) = StartWorld();
        using var _core = core;
        var player = core.Context.GetPlayerIfExists(1)!;
        float startX = player.X, startZ = player.Y;

        core.EnqueueInput(new MoveCommand(core.CurrentTick + 1, 1, 1f, 0f));
        core.Step(25);
        Assert.True(player.X > startX + 1f, $"x {startX} -> {player.X}");
        Assert.Equal(startZ, player.Y, 1);

        // Keep walking east: the arena's boundary wall stops the player, who never ends inside it.
        var arena = core.Context.MultiArena!.Arenas[player.ArenaIndex];
        for (int i = 0; i < 40; i++)
        {
            core.EnqueueInput(new MoveCommand(core.CurrentTick + 1, 1, 1f, 0f));
            core.Step(25);
        }
        float stoppedX = player.X;
        core.EnqueueInput(new MoveCommand(core.CurrentTick + 1, 1, 1f, 0f));
        core.Step(25);
        Assert.Equal(stoppedX, player.X, 2);
        float eastEdge = core.Context.MultiArena.ArenaCenters[player.ArenaIndex].X + core.Context.MultiArena.ArenaSizes[player.ArenaIndex] * 0.5f;
        Assert.True(player.X < eastEdge, $"player at {player.X}, arena edge {eastEdge}");
        Assert.False(WallCollisionHelper.IntersectsAnyWall(arena, player.X, player.Y, player.X, player.Y, 0.1f));
    }

    [Fact]
    public void TeleportFromTheWaystoneWorksAndAwayFromItIsRefused()
    {
        var (core, messages) = StartWorld();
        using var _core = core;
        var player = core.Context.GetPlayerIfExists(1)!;
        var world = core.Context.MultiArena!;
        int home = player.ArenaIndex;
        int mask = core.Systems.Teleport.GetReachableMask(player);
        int target = Enumerable.Range(0, MultiArenaLayout.ArenaCount).First(a => a != home && (mask & (1 << a)) != 0);

        // Away from any terminal the teleport is refused and the player stays.
        player.X = world.ArenaCenters[home].X + 20f;
        player.Y = world.ArenaCenters[home].Z + 20f;
        core.EnqueueInput(new TeleportCommand(core.CurrentTick + 1, 1, target));
        core.Step(2);
        Assert.Equal(home, player.ArenaIndex);
        Assert.Contains(messages, m => m.Contains("stand on a teleport pad"));

        // On the home waystone it goes through.
        var waystone = TravelTerminalCatalog.WaystoneOf(home)!.Position(world.ArenaCenters[home]);
        player.X = waystone.X;
        player.Y = waystone.Z;
        core.EnqueueInput(new TeleportCommand(core.CurrentTick + 1, 1, target));
        core.Step(2);
        Assert.Equal(target, player.ArenaIndex);
    }
}
