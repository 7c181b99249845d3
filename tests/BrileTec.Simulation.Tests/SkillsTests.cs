using BrileTec.Shared.Items;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Progression;

namespace BrileTec.Simulation.Tests;

public class SkillsTests
{
    private const int ShadowStep = 2018;
    private const int Cleave = 2011;

    [Fact]
    public void AnAssignedSkillCastsAndItsCooldownRefusesASecondCast()
    {
        using var core = new HeadlessSimulationCore(5);
        var messages = new List<string>();
        core.SnapshotGenerated += snapshot => messages.AddRange(snapshot.GameMessages.Select(m => m.Message));
        Assert.True(core.EnsurePlayer(1, "caster"));
        core.Step();
        var player = core.Context.GetPlayerIfExists(1)!;
        core.EnqueueInput(new SelectClassInputCommand(core.CurrentTick + 1, 1, "Warrior", characterName: "Aldric"));
        core.Step(2);
        Assert.True(player.SkillLoadout.SkillStates.ContainsKey(ShadowStep));
        Assert.Equal(ProgressionSystem.StarterLoomTemplateId, player.EquipmentState.GetSlot(EquipmentSlot.Device).TemplateId);

        core.EnqueueInput(new AssignSkillSlotInputCommand(core.CurrentTick + 1, 1, 0, ShadowStep));
        core.Step(2);
        Assert.Equal(ShadowStep, player.SkillLoadout.Slots[0]);
        // An enemy-only skill never takes a hotbar slot.
        core.EnqueueInput(new AssignSkillSlotInputCommand(core.CurrentTick + 1, 1, 2, Cleave));
        core.Step(2);
        Assert.NotEqual(Cleave, player.SkillLoadout.Slots[2]);
        Assert.Contains("Passive skills use passive slots.", messages);

        // Shadow Step dashes along the aimed direction.
        float startX = player.X;
        core.EnqueueInput(new CastSkillInputCommand(core.CurrentTick + 1, 1, 0, player.X + 5f, player.Y));
        // 80 ticks also let the rejection message of the same kind above cool down.
        core.Step(80);
        Assert.True(player.X > startX + 0.5f, $"x {startX} -> {player.X}");
        int cooldownUntil = player.SkillLoadout.SkillStates[ShadowStep].CooldownUntilTick;
        Assert.True(cooldownUntil > core.CurrentTick, $"cooldown {cooldownUntil} at tick {core.CurrentTick}");

        core.EnqueueInput(new CastSkillInputCommand(core.CurrentTick + 1, 1, 0, player.X, player.Y));
        core.Step(2);
        Assert.Equal(cooldownUntil, player.SkillLoadout.SkillStates[ShadowStep].CooldownUntilTick);
        Assert.Contains("That skill is still on cooldown.", messages);
    }
}
