/*
 * StartWorld builds a headless core, adds player 1, steps once and returns the player's state.
 * Each test then spawns creatures through commands scheduled for the next tick. It steps the
 * simulation until a behaviour shows or a step limit runs out. The tests cover a hostile creature
 * chasing and hitting the player, a stunned creature starting no swing, creatures spawned together
 * forming a squad, and free roamers arriving after the grace period.
 */
using BrileTec.Shared.AI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Systems;
using CombatCore.Status;

namespace BrileTec.Simulation.Tests;

public class AITests
{
    private const int HostileTeam = 299;

    private static (HeadlessSimulationCore Core, PlayerState Player) StartWorld()
    {
        var core = new HeadlessSimulationCore(3);
        Assert.True(core.EnsurePlayer(1, "bait"));
        // One step lets the added player appear in the context, which GetPlayerIfExists then
        // reads.
        core.Step();
        return (core, core.Context.GetPlayerIfExists(1)!);
    }

    /// <summary>
    /// The agent's X and Z are compared with the player's X and Y, so the player's Y is the same
    /// ground axis as the agent's Z.
    /// </summary>
    private static float Distance(AIAgentState agent, PlayerState player)
        => MathF.Sqrt((agent.X - player.X) * (agent.X - player.X) + (agent.Z - player.Y) * (agent.Z - player.Y));

    [Fact]
    public void AHostileCreatureNearAPlayerChasesAndAttacks()
    {
        var (core, player) = StartWorld();
        using var _core = core;
        // The spawn is scheduled for the next tick and one step applies it, placing the creature 7
        // units from the player along that ground axis.
        core.EnqueueInput(new SpawnCreatureCommand(core.CurrentTick + 1, player.ArenaIndex, 1, HostileTeam, player.X, player.Y + 7f));
        core.Step();
        // The world's own gate posts stand elsewhere; the spawned creature is the only creature 1.
        var creature = Assert.Single(core.Context.GetAllAgents(), a => a.CreatureTemplateId == 1);
        float start = Distance(creature, player);

        // Steps until the creature is within its attack range plus 1, or until 300 steps pass. By
        // then it must have closed at least 3 units.
        for (int i = 0; i < 300 && Distance(creature, player) > creature.Agent.AttackRange + 1f; i++) core.Step();
        Assert.True(Distance(creature, player) < start - 3f, $"distance {start} -> {Distance(creature, player)}");

        float health = player.Vitals.Health;
        // Then up to 300 more steps are run until the player's health drops.
        for (int i = 0; i < 300 && player.Vitals.Health >= health; i++) core.Step();
        Assert.True(player.Vitals.Health < health, "the creature never hit the player");
    }

    [Fact]
    public void AStunnedCreatureBesideAPlayerStartsNoSwing()
    {
        var (core, player) = StartWorld();
        using var _core = core;
        core.EnqueueInput(new SpawnCreatureCommand(core.CurrentTick + 1, player.ArenaIndex, 1, HostileTeam, player.X + 1f, player.Y));
        core.Step();
        var creature = Assert.Single(core.Context.GetAllAgents(), a => a.CreatureTemplateId == 1);
        var agent = creature.Agent;
        // Agent is read, changed and written back, so the new behaviour type takes effect on the
        // creature itself.
        agent.BehaviorType = AIBehaviorType.Creature;
        creature.Agent = agent;
        core.EnqueueInput(new HostStatusCommand(core.CurrentTick + 1, creature.EntityId, player.PlayerId, StatusEffectType.Stun, 500, 1f));
        // A swing begun before the stun runs out; after that none may start.
        for (int i = 0; i < 200 && creature.AttackPhase.CurrentPhase != AttackPhase.Steady; i++) core.Step();
        // For 100 steps after any earlier swing settles, the phase must stay Steady on every tick.
        for (int i = 0; i < 100; i++)
        {
            core.Step();
            Assert.Equal(AttackPhase.Steady, creature.AttackPhase.CurrentPhase);
        }
    }

    [Fact]
    public void HostileCreaturesSpawnedTogetherFormASquad()
    {
        var (core, player) = StartWorld();
        using var _core = core;
        for (int i = 0; i < 4; i++)
            core.EnqueueInput(new SpawnCreatureCommand(core.CurrentTick + 1, player.ArenaIndex, 1, HostileTeam, player.X + 20f + i * 1.5f, player.Y + 20f));
        core.Step(5);

        var squads = core.Systems.Ai.Squads;
        Assert.True(squads.SquadCount >= 1);
        // Only a lower bound is checked: the squad holding the first matching creature must have
        // at least two members.
        var squad = squads.GetSquadOf(core.Context.GetAllAgents().First(a => a.CreatureTemplateId == 1).EntityId);
        Assert.NotNull(squad);
        Assert.True(squad!.Members.Count >= 2, $"squad of {squad.Members.Count}");
    }

    [Fact]
    public void TheCatalogsFreeRoamersArriveAfterTheGraceWindow()
    {
        var (core, _) = StartWorld();
        using var _core = core;
        // The first roamers arrive 90 s (4500 ticks) after the first player, in the roaming arenas.
        core.Step(4600);
        var roamers = core.Context.GetAllAgents().Where(a => a.TeamId == FreeRoamerCatalog.RoamerTeamId).ToList();
        Assert.NotEmpty(roamers);
        // Each roamer's display name and template id must match one persona, and its arena must be
        // one of the allowed arenas.
        Assert.All(roamers, a => Assert.Contains(FreeRoamerCatalog.Personas, p => p.Name == a.DisplayName && p.CreatureId == a.CreatureTemplateId));
        Assert.All(roamers, a => Assert.Contains(a.ArenaIndex, FreeRoamerCatalog.AllowedArenas));
    }
}
