/*
 * Checks melee reach, the life of a burn status and a bow shot in a headless world, each test
 * starting from StartWorld with one player. Spawn records the agent ids already present, enqueues
 * a creature at an offset from the player, steps once and returns the one new agent. StepUntil
 * advances tick by tick until a condition holds or its budget runs out. Attacks and statuses go in
 * as input commands for the next tick, and their effect is read off the target's vitals and status
 * effects.
 */
using BrileTec.Shared.Items;
using BrileTec.Shared.UI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Systems;
using CombatCore.Attacks;
using CombatCore.Status;

namespace BrileTec.Simulation.Tests;

public class CombatTests
{
    private const int HostileTeam = 299;
    private const int BowTemplateId = 1090;

    /// <summary>
    /// The core is returned undisposed, and each caller takes ownership with a using declaration.
    /// One Step runs before player 1 is fetched.
    /// </summary>
    private static (HeadlessSimulationCore Core, PlayerState Player) StartWorld(IItemTemplateProvider? items = null)
    {
        var core = new HeadlessSimulationCore(11, itemTemplates: items);
        Assert.True(core.EnsurePlayer(1, "fighter"));
        core.Step();
        return (core, core.Context.GetPlayerIfExists(1)!);
    }

    /// <summary>
    /// Comparing entity ids before and after the spawn picks out the new agent even when others
    /// exist; Single throws if the step added none or several. The dz offset is added to player.Y,
    /// which holds the player's Z.
    /// </summary>
    internal static AIAgentState Spawn(HeadlessSimulationCore core, PlayerState player, float dx, float dz, int creature = 1)
    {
        var before = core.Context.GetAllAgents().Select(a => a.EntityId).ToHashSet();
        core.EnqueueInput(new SpawnCreatureCommand(core.CurrentTick + 1, player.ArenaIndex, creature, HostileTeam, player.X + dx, player.Y + dz));
        core.Step();
        return core.Context.GetAllAgents().Single(a => !before.Contains(a.EntityId));
    }

    private static void StepUntil(HeadlessSimulationCore core, Func<bool> done, int maxTicks = 200)
    {
        // The condition is checked before each step, so nothing is stepped once it holds; the
        // assert fails a run that used up the whole budget.
        for (int i = 0; i < maxTicks && !done(); i++) core.Step();
        Assert.True(done(), "condition not reached");
    }

    [Fact]
    public void MeleeDamagesACreatureInReachAndNotOneOutOfReach()
    {
        var (core, player) = StartWorld();
        using var _core = core;

        // The creature sits 9 units north, and the swing aims straight at it; 12 ticks later its
        // health must still be at maximum.
        var far = Spawn(core, player, 0f, 9f);
        core.EnqueueInput(new MeleeAttackCommand(core.CurrentTick + 1, 1, 0f, 1f));
        core.Step(12);
        Assert.Equal(far.Vitals.MaxHealth, far.Vitals.Health);

        var near = Spawn(core, player, 1.5f, 0f);
        float before = near.Vitals.Health;
        // The second swing is sent only once the player's attack phase reports that it can attack
        // again.
        StepUntil(core, () => player.AttackPhase.CanAttack);
        // The direction is the offset from the player to the creature, so the swing points at it.
        core.EnqueueInput(new MeleeAttackCommand(core.CurrentTick + 1, 1, near.X - player.X, near.Z - player.Y));
        core.Step(60);
        Assert.True(near.Vitals.Health < before, $"health {before} -> {near.Vitals.Health}");
    }

    [Fact]
    public void BurnTicksDamageAndExpires()
    {
        var (core, player) = StartWorld();
        using var _core = core;
        // At 30 units away the player plays no part, so any loss of health has to come from the
        // burn.
        var target = Spawn(core, player, 0f, 30f, creature: 3);
        float before = target.Vitals.Health;

        core.EnqueueInput(new HostStatusCommand(core.CurrentTick + 1, target.EntityId, player.PlayerId, StatusEffectType.Burn, 100, 4f));
        core.Step(2);
        // The test relies on the burn dealing damage within 62 ticks and being gone within 122.
        Assert.True(target.StatusEffects.HasEffect(StatusEffectType.Burn));
        core.Step(60);
        Assert.True(target.Vitals.Health < before, $"health {before} -> {target.Vitals.Health}");
        core.Step(60);
        Assert.False(target.StatusEffects.HasEffect(StatusEffectType.Burn));
        // After expiry, health must not fall over the next 30 ticks, though it may rise.
        float settled = target.Vitals.Health;
        core.Step(30);
        Assert.True(target.Vitals.Health >= settled);
    }

    [Fact]
    public void ABowReleaseSpawnsAProjectileThatHitsTheCreature()
    {
        // The built-in items hold no bow, so the world gets one more template.
        var items = new ItemTemplateDatabase();
        // ReadDefaults supplies the built-in rows, and one bow row is appended. Replace loads the
        // whole set into a fresh database, which the world is then built with.
        var rows = ItemTemplateDatabase.ReadDefaults();
        rows.Add(new ItemTemplateDatabase.ItemTemplateJson
        {
            TemplateId = BowTemplateId, Name = "Test Bow", Category = "Equipment", MaxDurability = 100,
            EquipSlots = EquipmentSlotMask.Weapon, WeaponType = WeaponType.Bow,
            Visual = new() { ShapeKind = WeaponShapeKind.Bow },
        });
        items.Replace(rows);
        var (core, player) = StartWorld(items);
        using var _core = core;

        var bag = player.InventoryState;
        // A second InventorySystem over the same templates adds the bow, and the assert expects 1
        // back for the single bow.
        Assert.Equal(1, new InventorySystem(items).AddBagItem(ref bag, player.PlayerId, BowTemplateId, 1, false, core.CurrentTick));
        player.InventoryState = bag;
        // The bow's slot index is found after the write-back and passed to the equip command.
        int bagSlot = Array.FindIndex(bag.Slots, slot => slot.TemplateId == BowTemplateId);
        core.EnqueueInput(new EquipItemInputCommand(core.CurrentTick + 1, 1, bagSlot, EquipmentSlot.Weapon));
        core.Step(2);
        Assert.Equal(BowTemplateId, player.EquipmentState.GetSlot(EquipmentSlot.Weapon).TemplateId);

        var target = Spawn(core, player, 8f, 0f, creature: 3);
        float before = target.Vitals.Health;
        // With the bow equipped, the same attack command must leave the attack phase reporting a
        // ranged shot 10 ticks later.
        core.EnqueueInput(new MeleeAttackCommand(core.CurrentTick + 1, 1, 1f, 0f));
        core.Step(10);
        Assert.True(player.AttackPhase.RangedShot);
        core.EnqueueInput(new RangedReleaseCommand(core.CurrentTick + 1, 1, target.X - player.X, target.Z - player.Y));
        // The test first waits for a projectile to appear and then for all projectiles to be gone,
        // so health is read only after the shot has ended.
        StepUntil(core, () => core.Systems.Projectile.ActiveProjectiles.Count > 0, 30);
        StepUntil(core, () => core.Systems.Projectile.ActiveProjectiles.Count == 0, 60);
        Assert.True(target.Vitals.Health < before, $"health {before} -> {target.Vitals.Health}");
    }
}
