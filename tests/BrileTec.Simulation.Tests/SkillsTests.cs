/*
 * Exercises class skills in a seeded headless core. The tests cover casting from hotbar slots, a
 * cooldown refusal, a charge spent from the starting loom device, moving skills (dash, charge,
 * blink) and reassigning a hotbar slot. Each test picks a class, which fills the hotbar, then
 * queues casts by slot index with a target point. It then steps the core and checks positions,
 * health, skill states and the collected game messages.
 */
using BrileTec.Shared.Items;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.Tests;

public class SkillsTests
{
    /// <summary>
    /// Skill template ids, compared with hotbar slot contents and used as keys into the per-skill
    /// states.
    /// </summary>
    private const int QuickSlash = 2016;
    private const int ThrowingKnife = 2017;
    private const int ShadowStep = 2018;
    private const int Cleave = 2011;
    private const int Charge = 2013;

    [Fact]
    public void AClassSkillCastsFromTheHotbarAndItsCooldownRefusesASecondCast()
    {
        using var core = new HeadlessSimulationCore(5);
        var messages = new List<string>();
        core.SnapshotGenerated += snapshot => messages.AddRange(snapshot.GameMessages.Select(m => m.Message));
        Assert.True(core.EnsurePlayer(1, "caster"));
        core.Step();
        var player = core.Context.GetPlayerIfExists(1)!;
        core.EnqueueInput(new SelectClassInputCommand(core.CurrentTick + 1, 1, "Assassin", characterName: "Vesk"));
        core.Step(2);
        // The Assassin's own skills reach its hotbar in their starting order.
        Assert.Equal(new[] { QuickSlash, ThrowingKnife, ShadowStep }, player.SkillLoadout.Slots[..3]);
        // Choosing the class also puts the starter loom in the Device slot, and the loom holds the
        // charges that a woven cast spends.
        Assert.Equal(ProgressionSystem.StarterLoomTemplateId, player.EquipmentState.GetSlot(EquipmentSlot.Device).TemplateId);

        // Quick Slash cuts the creature in front of the Assassin.
        var creature = CombatTests.Spawn(core, player, 1.2f, 0f);
        // Slot 0 holds Quick Slash, aimed at the creature spawned 1.2 units ahead along X.
        core.EnqueueInput(new CastSkillInputCommand(core.CurrentTick + 1, 1, 0, creature.X, creature.Z));
        core.Step(10);
        Assert.True(creature.Vitals.Health < creature.Vitals.MaxHealth, $"health {creature.Vitals.Health}");
        // Ten ticks after the cast, the cooldown's end tick must still lie in the future.
        int cooldownUntil = player.SkillLoadout.SkillStates[QuickSlash].CooldownUntilTick;
        Assert.True(cooldownUntil > core.CurrentTick, $"cooldown {cooldownUntil} at tick {core.CurrentTick}");
        // The woven cast took one of the loom's charges.
        Assert.Equal(DeviceChargePolicy.MaximumCharge - 1, player.DeviceCharge);

        core.EnqueueInput(new CastSkillInputCommand(core.CurrentTick + 1, 1, 0, creature.X, creature.Z));
        core.Step(2);
        // The refused second cast leaves the end tick unchanged, so a refusal does not restart the
        // cooldown.
        Assert.Equal(cooldownUntil, player.SkillLoadout.SkillStates[QuickSlash].CooldownUntilTick);
        Assert.Contains("That skill is still on cooldown.", messages);

        // Shadow Step dashes along the aimed direction, away from the creature.
        float startX = player.X;
        // Slot 2 holds Shadow Step, aimed 5 units toward negative X, the side away from the
        // creature.
        core.EnqueueInput(new CastSkillInputCommand(core.CurrentTick + 1, 1, 2, player.X - 5f, player.Y));
        // After 80 ticks the player must have moved more than half a unit toward negative X.
        core.Step(80);
        Assert.True(player.X < startX - 0.5f, $"x {startX} -> {player.X}");

        // Another unlocked skill can take a hotbar slot.
        core.EnqueueInput(new AssignSkillSlotInputCommand(core.CurrentTick + 1, 1, 4, Cleave));
        core.Step(2);
        Assert.Equal(Cleave, player.SkillLoadout.Slots[4]);
    }

    [Fact]
    public void AWarriorsChargeRushesAtTheCreatureAheadAndStrikesIt()
    {
        using var core = new HeadlessSimulationCore(7);
        Assert.True(core.EnsurePlayer(1, "warrior"));
        core.Step();
        var player = core.Context.GetPlayerIfExists(1)!;
        core.EnqueueInput(new SelectClassInputCommand(core.CurrentTick + 1, 1, "Warrior"));
        core.Step(2);
        // For the Warrior, Charge sits in slot 2 once the class is chosen.
        Assert.Equal(Charge, player.SkillLoadout.Slots[2]);

        var creature = CombatTests.Spawn(core, player, 5f, 0f);
        float startX = player.X;
        core.EnqueueInput(new CastSkillInputCommand(core.CurrentTick + 1, 1, 2, creature.X, creature.Z));
        core.Step(10);
        // The player moved more than 2 of the 5 units toward the creature and its health dropped,
        // so Charge both moves and strikes.
        Assert.True(player.X > startX + 2f, $"x {startX} -> {player.X}");
        Assert.True(creature.Vitals.Health < creature.Vitals.MaxHealth, $"health {creature.Vitals.Health}");
    }

    [Fact]
    public void ABlinkStaysInsideTheArenaAndTooShortALandingIsRefused()
    {
        using var core = new HeadlessSimulationCore(9);
        var messages = new List<string>();
        core.SnapshotGenerated += snapshot => messages.AddRange(snapshot.GameMessages.Select(m => m.Message));
        Assert.True(core.EnsurePlayer(1, "mage"));
        core.Step();
        var player = core.Context.GetPlayerIfExists(1)!;
        core.EnqueueInput(new SelectClassInputCommand(core.CurrentTick + 1, 1, "Mage"));
        // The reposition shares the next tick with the class command. edgeX lies 97.5 units from
        // the arena centre along X, and the first blink aims 8 units further out.
        var edgeX = core.Context.MultiArena!.ArenaCenters[player.ArenaIndex].X + 97.5f;
        core.EnqueueInput(new HostRepositionPlayerCommand(core.CurrentTick + 1, 1, edgeX, player.Y));
        core.Step(2);

        // Blinking out past the arena's edge lands half a unit on, under the minimum: refused.
        core.EnqueueInput(new CastSkillInputCommand(core.CurrentTick + 1, 1, 2, edgeX + 8f, player.Y));
        core.Step(10);
        // The refused blink leaves the player at edgeX, within 0.01.
        Assert.Equal(edgeX, player.X, 0.01f);
        Assert.Contains("There is no room to blink there.", messages);

        // A blink 6 units back toward the centre lands on the aimed point itself, within 0.01.
        core.EnqueueInput(new CastSkillInputCommand(core.CurrentTick + 1, 1, 2, edgeX - 6f, player.Y));
        core.Step(10);
        Assert.Equal(edgeX - 6f, player.X, 0.01f);
    }
}
