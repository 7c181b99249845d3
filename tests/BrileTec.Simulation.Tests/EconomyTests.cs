/*
 * Plays one long scenario with two players in a headless world. Loot is gathered from a cleared
 * wave, then the shop, crafting, equipment, market and trade steps follow in order, each using the
 * items and money the one before left. Interact moves a player beside an NPC on one tick and opens
 * the interaction on the next, so later commands naming that NPC find it active. Count and SlotOf
 * read the bag directly, and refusals are checked through messages gathered from every snapshot.
 */
using BrileTec.Shared.UI;
using BrileTec.Shared.Wave;
using BrileTec.Simulation.Economy;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using CombatCore.Damage;

namespace BrileTec.Simulation.Tests;

public class EconomyTests
{
    /// <summary>
    /// Sums quantities over all non-empty slots, so a stack split across slots counts in full; an
    /// absent item gives 0.
    /// </summary>
    private static int Count(PlayerState player, int templateId) =>
        player.InventoryState.Slots.Where(s => !s.IsEmpty && s.TemplateId == templateId).Sum(s => s.Quantity);

    /// <summary>
    /// Returns the first matching slot, or -1 when no slot holds the item.
    /// </summary>
    private static int SlotOf(PlayerState player, int templateId) =>
        Array.FindIndex(player.InventoryState.Slots, s => !s.IsEmpty && s.TemplateId == templateId);

    internal static void Interact(HeadlessSimulationCore core, int playerId, int npcId)
    {
        var npc = core.Context.GetNpcIfExists(npcId)!;
        // The player is put half a unit off the NPC on each axis, and the interact command is
        // stamped one tick later, so the move has already applied.
        core.EnqueueInput(new HostRepositionPlayerCommand(core.CurrentTick + 1, playerId, npc.X - 0.5f, npc.Z + 0.5f));
        core.EnqueueInput(new NpcInteractInputCommand(core.CurrentTick + 2, playerId, npcId));
        core.Step(2);
    }

    [Fact]
    public void ShopCraftMarketTradeAndEquip()
    {
        using var core = new HeadlessSimulationCore(31);
        var messages = new List<string>();
        core.SnapshotGenerated += snapshot => messages.AddRange(snapshot.GameMessages.Select(m => m.Message));
        Assert.True(core.EnsurePlayer(1, "buyer"));
        Assert.True(core.EnsurePlayer(2, "seller"));
        core.EnqueueInput(new SelectClassInputCommand(1, 1, "Warrior"));
        core.EnqueueInput(new SelectClassInputCommand(1, 2, "Warrior"));
        core.EnqueueInput(new BindSettlerIdentityCommand(1, 1, "settler-buyer"));
        core.EnqueueInput(new BindSettlerIdentityCommand(1, 2, "settler-seller"));
        // Two steps apply the class and identity commands stamped for tick 1 before the players
        // are fetched.
        core.Step(2);
        var p1 = core.Context.GetPlayerIfExists(1)!;
        var p2 = core.Context.GetPlayerIfExists(2)!;

        // A cleared wave leaves Kazrin hides on the ground; the buyer gathers them.
        core.EnqueueInput(new StartWaveCommand(core.CurrentTick + 1, 1));
        // Polls every 25 ticks, up to 40 times, until arena 0's wave is active.
        for (int i = 0; i < 40 && core.Systems.Wave.GetSnapshotForArena(0).State != WaveState.Active; i++)
            core.Step(25);
        foreach (var enemy in core.Context.GetAllAgents().Where(a => a.IsAlive).ToList())
            core.EnqueueInput(new HostDamageCommand(core.CurrentTick + 1, enemy.EntityId, 1, 100_000f, DamageType.True));
        core.Step(80);
        foreach (var pickup in core.Context.GetAllWorldPickups().Where(p => p.ItemTemplateId == 1003).ToList())
        {
            // The player is placed on each pickup one tick before claiming it.
            core.EnqueueInput(new HostRepositionPlayerCommand(core.CurrentTick + 1, 1, pickup.Position.X, pickup.Position.Z));
            core.EnqueueInput(new WorldPickupClaimInputCommand(core.CurrentTick + 2, 1, pickup.PickupId));
            core.Step(2);
        }
        int hides = Count(p1, 1003);
        // At least two hides are needed, because the recipe below consumes two.
        Assert.True(hides >= 2, $"hides {hides}");

        // Shop: two potions at base value 10 times the buy multiplier 1.55, paid from the wallet.
        Interact(core, 1, 2);
        Assert.Equal(2, p1.ActiveNpcId);
        int money = p1.Money, potions = Count(p1, 1001);
        core.EnqueueInput(new ShopBuyInputCommand(core.CurrentTick + 1, 1, 2, 1001, 2));
        // 424242 is not sold by this NPC; the order is refused with a message and charges nothing,
        // as the money check shows.
        core.EnqueueInput(new ShopBuyInputCommand(core.CurrentTick + 1, 1, 2, 424242, 1));
        core.Step(2);
        Assert.Equal(potions + 2, Count(p1, 1001));
        // The expected cost is twice the rounded product, computed the same way as the comment
        // above states it.
        Assert.Equal(money - 2 * (int)MathF.Round(10 * 1.55f), p1.Money);
        Assert.Contains("Item not sold here.", messages);

        // Crafting: recipe 1 turns two hides into one cured leather.
        Interact(core, 1, 3);
        core.EnqueueInput(new CraftRecipeInputCommand(core.CurrentTick + 1, 1, 3, 1, 1));
        core.Step(2);
        // The craft removes two hides and adds one cured leather.
        Assert.Equal(hides - 2, Count(p1, 1003));
        Assert.Equal(1, Count(p1, 1008));

        // Equip: the buckler comes off into the bag and goes back on; a potion is no weapon.
        core.EnqueueInput(new UnequipItemInputCommand(core.CurrentTick + 1, 1, EquipmentSlot.Offhand, -1));
        core.Step(2);
        // Unequipping leaves the offhand slot at template 0 and puts the buckler in the bag.
        Assert.Equal(0, p1.EquipmentState.GetSlot(EquipmentSlot.Offhand).TemplateId);
        Assert.Equal(1, Count(p1, 1042));
        // The two equips are stamped a tick apart: the potion as weapon is refused with a message,
        // then the buckler returns to the offhand.
        core.EnqueueInput(new EquipItemInputCommand(core.CurrentTick + 1, 1, SlotOf(p1, 1001), EquipmentSlot.Weapon));
        core.EnqueueInput(new EquipItemInputCommand(core.CurrentTick + 2, 1, SlotOf(p1, 1042), EquipmentSlot.Offhand));
        core.Step(3);
        Assert.Equal(1042, p1.EquipmentState.GetSlot(EquipmentSlot.Offhand).TemplateId);
        Assert.Equal(0, Count(p1, 1042));
        Assert.Contains("Item cannot be equipped there.", messages);

        // Market: the buyer lists the leather; the seller's quote at the wrong price is refused,
        // the right one buys it.
        core.EnqueueInput(new MarketCreateListingInputCommand(core.CurrentTick + 1, 1, SlotOf(p1, 1008), 20));
        core.Step(2);
        var listing = core.Systems.Market.Store.GetListingsOrdered().Single();
        Assert.Equal(0, Count(p1, 1008));
        int sellerMoney = p1.Money, buyerMoney = p2.Money;
        // Player 2 offers 19 against the price of 20, so the listing stays active.
        core.EnqueueInput(new MarketBuyListingInputCommand(core.CurrentTick + 1, 2, listing.ListingId, 19));
        core.Step(2);
        Assert.Equal(MarketListingState.Active, listing.State);
        core.EnqueueInput(new MarketBuyListingInputCommand(core.CurrentTick + 1, 2, listing.ListingId, 20));
        core.Step(2);
        // The payment of 20 moves from player 2 to player 1 along with the leather.
        Assert.Equal(MarketListingState.Sold, listing.State);
        Assert.Equal(1, Count(p2, 1008));
        Assert.Equal(buyerMoney - 20, p2.Money);
        Assert.Equal(sellerMoney + 20, p1.Money);

        // Trade: hides for five gold, both confirm, the goods change hands.
        core.EnqueueInput(new HostRepositionPlayerCommand(core.CurrentTick + 1, 2, p1.X + 1f, p1.Y));
        core.EnqueueInput(new TradeProposeInputCommand(core.CurrentTick + 2, 1, 2));
        core.Step(3);
        // The open session's id is needed by every later trade command.
        Assert.True(core.Context.Trades.TryGetSessionForPlayer(1, out var session));
        int sid = session!.SessionId;
        int p1Hides = Count(p1, 1003), p1Money = p1.Money, p2Money = p2.Money;
        core.EnqueueInput(new TradeRespondInputCommand(core.CurrentTick + 1, 2, sid, true));
        // Player 1 offers 0 gold and the hide slot, and player 2 offers 5 gold and no items.
        core.EnqueueInput(new TradeUpdateOfferInputCommand(core.CurrentTick + 2, 1, sid, 0, new[] { SlotOf(p1, 1003) }));
        core.EnqueueInput(new TradeUpdateOfferInputCommand(core.CurrentTick + 2, 2, sid, 5, Array.Empty<int>()));
        // Acceptance, offers and confirmations go on consecutive ticks, so each one sees the state
        // the one before set.
        core.EnqueueInput(new TradeConfirmInputCommand(core.CurrentTick + 3, 1, sid, true));
        core.EnqueueInput(new TradeConfirmInputCommand(core.CurrentTick + 3, 2, sid, true));
        core.Step(4);
        // A completed trade closes the session, and the whole hide stack moves to player 2.
        Assert.False(core.Context.Trades.TryGetSessionForPlayer(1, out _));
        Assert.Equal(0, Count(p1, 1003));
        Assert.Equal(p1Hides, Count(p2, 1003));
        Assert.Equal(p1Money + 5, p1.Money);
        Assert.Equal(p2Money - 5, p2.Money);
    }
}
