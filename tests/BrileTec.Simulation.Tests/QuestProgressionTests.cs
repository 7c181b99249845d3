/*
 * Runs a seeded headless simulation through class selection, NPC quests, levelling from wave kills
 * and a scripted decision point. It checks the player's state and the game messages collected from
 * every snapshot. Commands are queued for a tick and take effect only when Step advances the core
 * past it, so each assertion comes after a Step. The second test checks that a character's
 * starting items are granted once, even after the bag is cleared and initialization runs again.
 */
using BrileTec.Shared.GameData.Scenario;
using BrileTec.Shared.Wave;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Shared.Networking;
using CombatCore.Damage;

namespace BrileTec.Simulation.Tests;

public class QuestProgressionTests
{
    [Fact]
    public void ClassQuestLevelNpcAndDecisionPoint()
    {
        using var core = new HeadlessSimulationCore(41);
        var messages = new List<string>();
        // Messages are gathered from every generated snapshot, so each later Contains check sees
        // any message produced since the test began.
        core.SnapshotGenerated += snapshot => messages.AddRange(snapshot.GameMessages.Select(m => m.Message));
        Assert.True(core.EnsurePlayer(1, "hero"));
        var p = core.Context.GetPlayerIfExists(1)!;

        // Class selection: an unknown class is refused, the Warrior brings its starting purse.
        core.EnqueueInput(new SelectClassInputCommand(1, 1, "NoSuchClass"));
        // The first command is stamped for tick 1, and two steps let it be processed before the
        // refusal is checked.
        core.Step(2);
        Assert.Equal(string.Empty, p.Progression.ClassId);
        Assert.Contains("Unknown class 'NoSuchClass'.", messages);
        // Later commands target CurrentTick + 1 so they land on the next tick rather than one that
        // has already run.
        core.EnqueueInput(new SelectClassInputCommand(core.CurrentTick + 1, 1, "Warrior"));
        core.Step(2);
        Assert.Equal("Warrior", p.Progression.ClassId);
        Assert.Equal(150, p.Money);

        // NPC interaction and quest 1: quest 2 needs quest 1 first; quest 1 asks for a talk with
        // the quartermaster and a potion in the bag (the Warrior starts with two).
        EconomyTests.Interact(core, 1, 1);
        Assert.Equal(1, p.ActiveNpcId);
        // Quest 2 is asked for while quest 1 is at most accepted and never completed, so its
        // prerequisite check fails whichever request is handled first.
        core.EnqueueInput(new QuestAcceptInputCommand(core.CurrentTick + 1, 1, 1, 2));
        core.EnqueueInput(new QuestAcceptInputCommand(core.CurrentTick + 1, 1, 1, 1));
        core.Step(2);
        Assert.Contains("Quest prerequisites are not met.", messages);
        Assert.False(p.Quests.Active.ContainsKey(2));
        Assert.Equal(QuestLifecycleState.Active, p.Quests.Active[1].State);

        // Talking to NPC 2 while the starting potions are in the bag meets both objectives, so
        // quest 1 turns Claimable with no further step.
        EconomyTests.Interact(core, 1, 2);
        Assert.Equal(QuestLifecycleState.Claimable, p.Quests.Active[1].State);
        // The claim names NPC 1, so the player returns to that NPC before claiming.
        EconomyTests.Interact(core, 1, 1);
        // The purse is read just before the claim, so the reward of 8 is measured against the
        // money held at claim time.
        int money = p.Money;
        core.EnqueueInput(new QuestClaimInputCommand(core.CurrentTick + 1, 1, 1, 1));
        core.Step(2);
        Assert.Contains(1, p.Quests.Completed);
        Assert.False(p.Quests.Active.ContainsKey(1));
        Assert.Equal(20, p.Progression.Experience);
        Assert.Equal(money + 8, p.Money);

        // Kill experience from waves carries the hero to level 2 with its skill points.
        core.EnqueueInput(new StartWaveCommand(core.CurrentTick + 1, 1));
        // Runs up to four waves and stops as soon as level 2 is reached. Each round waits for the
        // wave to become active, then kills every tracked enemy that is still alive.
        for (int round = 0; round < 4 && p.Progression.Level < 2; round++)
        {
            // Waits at most 80 × 25 = 2000 ticks for arena 0's wave to turn Active.
            for (int i = 0; i < 80 && core.Systems.Wave.GetSnapshotForArena(0).State != WaveState.Active; i++)
                core.Step(25);
            foreach (var enemy in core.Context.GetAllAgents().Where(a => a.IsAlive && core.Systems.Wave.IsTrackedWaveEnemy(a.EntityId)).ToList())
                core.EnqueueInput(new HostDamageCommand(core.CurrentTick + 1, enemy.EntityId, 1, 100_000f, DamageType.True));
            // Five ticks let the queued damage commands apply before the loop checks the level
            // again.
            core.Step(5);
        }
        Assert.Equal(2, p.Progression.Level);
        Assert.Equal(10, p.Progression.SkillPoints);

        // A decision point opened by talking to the guide: a stale answer is refused, the real
        // one pays out and closes the prompt.
        var point = new DecisionPointDefinition
        {
            Id = 901,
            Name = "Camp greeting",
            Trigger = new ScenarioTrigger { Kind = ScenarioTriggerKind.NpcInteract, NpcId = 1 },
            Dialog = new ScenarioDialog
            {
                Speaker = "Camp Guide",
                SpeakerNpcId = 1,
                Text = "Need coin for the road?",
                Options =
                {
                    new ScenarioDialogOption { Id = 1, Label = "Yes", Kind = ScenarioDialogOptionKind.Accept, Effects = { new ScenarioEffect { Type = ScenarioEffectType.GiveGold, Amount = 50 } } },
                    new ScenarioDialogOption { Id = 2, Label = "No", Kind = ScenarioDialogOptionKind.Decline },
                },
            },
        };
        // The shared catalog is replaced with this one point, so the next NPC 1 interaction opens
        // it. The finally block empties the catalog again because it is shared beyond this test.
        DecisionPointCatalog.Shared.Replace(new[] { point }, "test-901");
        try
        {
            EconomyTests.Interact(core, 1, 1);
            Assert.True(p.Dialog.IsOpen);
            Assert.Equal(901, p.Dialog.ActiveDecisionPointId);
            int instance = p.Dialog.DialogInstanceId;
            money = p.Money;
            // instance + 7 never matches the open dialog, so the choice is refused as stale and
            // the prompt stays open.
            core.EnqueueInput(new DialogChoiceInputCommand(core.CurrentTick + 1, 1, 901, 1, instance + 7));
            core.Step(2);
            Assert.True(p.Dialog.IsOpen);
            Assert.Contains("Dialog instance is stale.", messages);
            core.EnqueueInput(new DialogChoiceInputCommand(core.CurrentTick + 1, 1, 901, 1, instance));
            core.Step(2);
            Assert.False(p.Dialog.IsOpen);
            // The Accept option's GiveGold effect adds exactly 50 to the money read before the
            // choices.
            Assert.Equal(money + 50, p.Money);
        }
        finally
        {
            DecisionPointCatalog.Shared.Replace(Array.Empty<DecisionPointDefinition>(), string.Empty);
        }
    }

    [Fact]
    public void StartingItemsAreGrantedOnceEvenAfterTheBagIsEmptied()
    {
        using var core = new HeadlessSimulationCore(43);
        Assert.True(core.EnsurePlayer(1, "hero"));
        var p = core.Context.GetPlayerIfExists(1)!;
        core.EnqueueInput(new SelectClassInputCommand(1, 1, "Warrior"));
        core.Step(2);
        // At least one occupied slot shows that the Warrior's starting items arrived.
        Assert.Contains(p.InventoryState.Slots, item => !item.IsEmpty);

        // Everything sold or dropped: initializing the character again brings nothing back.
        Array.Clear(p.InventoryState.Slots);
        // InitializePlayer is called directly on the emptied bag and grants nothing, so the grant
        // is remembered apart from what the bag holds.
        core.Systems.Progression.InitializePlayer(p, core.CurrentTick);
        Assert.All(p.InventoryState.Slots, item => Assert.True(item.IsEmpty));
    }
}
