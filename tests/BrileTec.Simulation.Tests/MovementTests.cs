using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.World;
using CombatCore.Damage;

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

    /// <summary>Puts the player near an arena's edge and holds the walk input toward it.</summary>
    private static void PushAt(HeadlessSimulationCore core, float x, float z, float dx, float dz)
    {
        core.EnqueueInput(new MoveCommand(core.CurrentTick + 1, 1, 0f, 0f));
        core.EnqueueInput(new HostRepositionPlayerCommand(core.CurrentTick + 1, 1, x, z));
        core.EnqueueInput(new MoveCommand(core.CurrentTick + 2, 1, dx, dz));
        core.Step(60);
    }

    [Fact]
    public void TeleportFromTheWaystoneWorksAndAwayFromItIsRefused()
    {
        var (core, messages) = StartWorld();
        using var _core = core;
        var player = core.Context.GetPlayerIfExists(1)!;
        var world = core.Context.MultiArena!;

        // Walking out of arena 0: off the road its east edge is refused, along the road the
        // player crosses the seam into arena 4.
        var centre = world.ArenaCenters[0];
        Assert.Equal(0, player.ArenaIndex);
        PushAt(core, centre.X + 94f, centre.Z + 30f, 1f, 0f);
        core.EnqueueInput(new EdgeWalkCrossInputCommand(core.CurrentTick + 1, 1));
        core.Step(2);
        Assert.Equal(0, player.ArenaIndex);
        Assert.Contains("Travel denied: cross where the road passes through the gate.", messages);
        PushAt(core, centre.X + 94f, centre.Z, 1f, 0f);
        Assert.Equal(4, player.ArenaIndex);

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

    [Fact]
    public void TheFirstWatchBarsItsRoadUntilItsCaptainIsSlain()
    {
        var (core, messages) = StartWorld();
        using var _core = core;
        var player = core.Context.GetPlayerIfExists(1)!;

        // The world start posts the First Watch in arena 4: its Watch Captain and three Gate Sentries.
        var watch = core.Context.GetAllAgents().Where(a => a.ArenaIndex == 4).ToList();
        Assert.Equal(new[] { 40, 40, 40, 41 }, watch.Select(a => a.CreatureTemplateId).Order());

        // On the road from arena 4 to Waystone Court (arena 6) the sealed gate holds the player back.
        var centre = core.Context.MultiArena!.ArenaCenters[4];
        core.EnqueueInput(new HostSeatPlayerCommand(core.CurrentTick + 1, 1, "walker", 4, 0));
        PushAt(core, centre.X, centre.Z - 94f, 0f, -1f);
        core.EnqueueInput(new EdgeWalkCrossInputCommand(core.CurrentTick + 1, 1));
        core.Step(2);
        Assert.Equal(4, player.ArenaIndex);
        Assert.Contains("Travel denied: a sealed gate bars the way. Slay its captain to open the crossing.", messages);

        // Slaying the captain opens the gate, and the same push crosses.
        var captain = watch.Single(a => a.CreatureTemplateId == 41);
        core.EnqueueInput(new HostDamageCommand(core.CurrentTick + 1, captain.EntityId, 1, 100_000f, DamageType.True));
        core.Step(2);
        Assert.Contains("The First Watch has fallen - the roads to Waystone Court and Forest Lake stand open!", messages);
        PushAt(core, centre.X, centre.Z - 94f, 0f, -1f);
        Assert.Equal(6, player.ArenaIndex);
    }

    [Fact]
    public void TheExpeditionQuestOpensTheRoadToTheRedoubtWhoseSortieBegins()
    {
        var (core, _) = StartWorld();
        using var _core = core;
        var player = core.Context.GetPlayerIfExists(1)!;
        var village = core.Context.MultiArena!.ArenaCenters[5];

        // Without quest 62 the road south from Frosthold Village stops at Frostwatch Redoubt.
        core.EnqueueInput(new HostSeatPlayerCommand(core.CurrentTick + 1, 1, "walker", 5, 0));
        PushAt(core, village.X, village.Z - 94f, 0f, -1f);
        Assert.Equal(5, player.ArenaIndex);

        // The Camp Guide offers quest 62, the Quartermaster supplies it, the guide signs it off.
        core.EnqueueInput(new HostSeatPlayerCommand(core.CurrentTick + 1, 1, "walker", 0, 0));
        core.Step(2);
        EconomyTests.Interact(core, 1, 1);
        core.EnqueueInput(new QuestAcceptInputCommand(core.CurrentTick + 1, 1, 1, 62));
        core.Step(2);
        EconomyTests.Interact(core, 1, 2);
        EconomyTests.Interact(core, 1, 1);
        core.EnqueueInput(new QuestClaimInputCommand(core.CurrentTick + 1, 1, 1, 62));
        core.Step(2);
        Assert.Contains(62, player.Quests.Completed);

        // Now the same walk crosses, and the sortie's first wave and two Watch helpers arrive.
        core.EnqueueInput(new HostSeatPlayerCommand(core.CurrentTick + 1, 1, "walker", 5, 0));
        PushAt(core, village.X, village.Z - 94f, 0f, -1f);
        Assert.Equal(2, player.ArenaIndex);
        core.Step(420);
        Assert.Equal(0, core.Systems.ChapterOne.ExpeditionPhase);
        var redoubt = core.Context.GetAllAgents().Where(a => a.ArenaIndex == 2 && a.IsAlive).Select(a => a.CreatureTemplateId).Order();
        Assert.Equal(new[] { 62, 63, 63, 69, 69 }, redoubt);
    }

    [Fact]
    public void AJumpLeavesTheGroundAtOnceAndNeverSinksBelowIt()
    {
        var (core, _) = StartWorld();
        using var _core = core;
        var player = core.Context.GetPlayerIfExists(1)!;
        core.EnqueueInput(new MoveCommand(core.CurrentTick + 1, 1, 0f, 0f, jumpPressed: true));
        var heights = new List<float>();
        do { core.Step(); heights.Add(player.JumpHeight); } while (player.IsAirborne && heights.Count < 100);
        Assert.True(heights[0] > 0f, $"first tick height {heights[0]}");
        Assert.True(heights.Min() >= 0f, $"lowest height {heights.Min()}");
    }
}
