/*
 * Drives a headless simulation through founding a settlement and through forming and ending a
 * party. Each test builds its own HeadlessSimulationCore, adds players, queues input commands
 * stamped for the next tick, and steps the core so those commands run before anything is checked.
 * Every generated snapshot's game messages are appended to one list, so refusals can be checked by
 * their text. The settlement test depends on its order: it binds the settlers, moves the founder
 * into arena 4, funds the founder, is refused without walls, builds a wall ring, founds, invites
 * and accepts a resident, then places and opens a gate.
 */
using BrileTec.Shared.GameData;
using BrileTec.Shared.Settlement;
using BrileTec.Simulation.Headless;
using BrileTec.Simulation.Input;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Systems;
using SettlementMembershipAction = BrileTec.Shared.Commands.SettlementMembershipAction;

namespace BrileTec.Simulation.Tests;

public class SettlementPartyTests
{
    /// <summary>
    /// Item template id the test stocks as timber; 50 of it go into the founder's bag before the
    /// walls are placed.
    /// </summary>
    private const int Timber = 1015;

    [Fact]
    public void ASettlementIsFoundedOnAnEnclosureAndAnInvitedSettlerJoins()
    {
        using var core = new HeadlessSimulationCore(51);
        var messages = new List<string>();
        // Messages pile up over the whole test, so a later Contains check can match a message from
        // any earlier step.
        core.SnapshotGenerated += snapshot => messages.AddRange(snapshot.GameMessages.Select(m => m.Message));
        Assert.True(core.EnsurePlayer(1, "founder"));
        Assert.True(core.EnsurePlayer(2, "settler"));
        core.EnqueueInput(new BindSettlerIdentityCommand(1, 1, "key-founder", 0, "Founder"));
        // Binding links each player id to a settler key; "key-settler" is the key later passed to
        // TryGetHomeSettlement.
        core.EnqueueInput(new BindSettlerIdentityCommand(1, 2, "key-settler", 0, "Settler"));
        // Arena 4 is the settlement claim area of the default content.
        var center = core.Context.MultiArena!.ArenaCenters[4];
        core.EnqueueInput(new HostRepositionPlayerCommand(1, 1, center.X, center.Z));
        // Two steps let the reposition, stamped for the next tick, run before ArenaIndex is
        // checked.
        core.Step(2);
        var founder = core.Context.GetPlayerIfExists(1)!;
        Assert.Equal(4, founder.ArenaIndex);

        // The founder's purse and timber for the walls.
        core.Systems.Wallet.Credit(founder, SettlementSystem.FoundingCostGold + 10, WalletTransactionReason.AdminAdjustment, 0, core.CurrentTick);
        var bag = founder.InventoryState;
        // The bag is edited through a local passed by ref and assigned back to the founder after
        // both additions, so the founder holds the added items.
        new InventorySystem(core.Context.ItemTemplates).AddBagItem(ref bag, 1, Timber, 50, false, core.CurrentTick);
        new InventorySystem(core.Context.ItemTemplates).AddBagItem(ref bag, 1, 1004, 1, false, core.CurrentTick);
        founder.InventoryState = bag;

        // Refused: no walls of the founder's own stand here yet.
        core.EnqueueInput(new SettlementFoundInputCommand(core.CurrentTick + 1, 1, "Vale"));
        // The first founding attempt fails: HasCharters stays false and a message starting with
        // the claim-size text appears.
        core.Step(2);
        Assert.False(core.Context.Settlements.HasCharters);
        Assert.Contains(messages, m => m.StartsWith("A claim needs at least", StringComparison.Ordinal));

        // A closed ring of wooden walls around the founder.
        Assert.True(core.Context.TryResolveArenaGrid(founder.X, founder.Y, out _, out var grid));
        // Wall endpoints are grid cells centred on the founder's own cell.
        var (gx, gz) = grid!.WorldToGrid(founder.X, founder.Y);
        const int r = 3;
        // The top and bottom rows span gx-r to gx+r, while the side columns run from gz-r+1 to
        // gz+r-1 and so skip the corners, leaving no cell placed twice.
        core.EnqueueInput(new PlaceBuildLineCommand(core.CurrentTick + 1, 1, BuildPieceTemplateIds.WoodenWall, gx - r, gz - r, gx + r, gz - r, 0, useFastBuild: true));
        core.EnqueueInput(new PlaceBuildLineCommand(core.CurrentTick + 1, 1, BuildPieceTemplateIds.WoodenWall, gx - r, gz + r, gx + r, gz + r, 0, useFastBuild: true));
        core.EnqueueInput(new PlaceBuildLineCommand(core.CurrentTick + 1, 1, BuildPieceTemplateIds.WoodenWall, gx - r, gz - r + 1, gx - r, gz + r - 1, 1, useFastBuild: true));
        core.EnqueueInput(new PlaceBuildLineCommand(core.CurrentTick + 1, 1, BuildPieceTemplateIds.WoodenWall, gx + r, gz - r + 1, gx + r, gz + r - 1, 1, useFastBuild: true));
        core.Step(300);
        // With r = 3 each row has 7 cells and each side column 5, so 7 + 7 + 5 + 5 = 24 = 4 * 2 *
        // r towers.
        Assert.Equal(4 * 2 * r, core.Context.GetAllTowers().Count);

        int money = founder.Money;
        core.EnqueueInput(new SettlementFoundInputCommand(core.CurrentTick + 1, 1, "Vale"));
        core.Step(2);
        var charter = Assert.Single(core.Context.Settlements.GetChartersOrdered());
        Assert.Equal("Vale", charter.Name);
        Assert.Equal(money - SettlementSystem.FoundingCostGold, founder.Money);
        // Founding stamps the charter's settlement id on every tower already standing, here all 24
        // walls.
        Assert.All(core.Context.GetAllTowers(), tower => Assert.Equal(charter.SettlementId, tower.SettlementId));

        // The founder invites the second settler as a resident, who accepts.
        core.EnqueueInput(new SettlementMembershipInputCommand(core.CurrentTick + 1, 1, SettlementMembershipAction.Invite, charter.SettlementId, 2, SettlementRole.Resident));
        core.Step(2);
        Assert.Single(core.Context.Settlements.SnapshotPendingInvitations(core.CurrentTick));
        // The accept carries only the settlement id; the target and role slots are passed as 0 and
        // None.
        core.EnqueueInput(new SettlementMembershipInputCommand(core.CurrentTick + 1, 2, SettlementMembershipAction.Accept, charter.SettlementId, 0, SettlementRole.None));
        core.Step(2);
        Assert.Empty(core.Context.Settlements.SnapshotPendingInvitations(core.CurrentTick));
        Assert.True(core.Context.Settlements.TryGetHomeSettlement("key-settler", out var home));
        Assert.Equal(charter.SettlementId, home!.SettlementId);
        Assert.Contains("This settlement is now your Home.", messages);

        // The founder sets a settlement gate just outside the ring and opens it.
        var (gateX, gateZ) = grid.GridToWorld(gx, gz + r + 2);
        core.EnqueueInput(new PlaceTowerCommand(core.CurrentTick + 1, 1, BuildPieceTemplateIds.SettlementGate, gateX, gateZ, gx, gz + r + 2, 0, true, useFastBuild: true));
        core.Step(2);
        // The predicate picks the gate out from among the 24 walls.
        var gate = Assert.Single(core.Context.GetAllTowers(), t => t.BuildTemplateId == BuildPieceTemplateIds.SettlementGate);
        Assert.Equal(charter.SettlementId, gate.SettlementId);
        core.EnqueueInput(new SettlementGateSetOpenInputCommand(core.CurrentTick + 1, 1, gate.StructureId, true));
        core.Step(2);
        Assert.True(gate.GateOpen);
    }

    [Fact]
    public void APartyFormsOnAcceptAndEndsWhenAMemberLeaves()
    {
        using var core = new HeadlessSimulationCore(52);
        var messages = new List<string>();
        core.SnapshotGenerated += snapshot => messages.AddRange(snapshot.GameMessages.Select(m => m.Message));
        Assert.True(core.EnsurePlayer(1, "leader"));
        Assert.True(core.EnsurePlayer(2, "friend"));
        core.Step();
        var parties = core.Context.PartyService;

        // Refused: a player who is not in the world cannot be invited.
        core.EnqueueInput(new PartyInviteInputCommand(core.CurrentTick + 1, 1, 77));
        core.EnqueueInput(new PartyInviteInputCommand(core.CurrentTick + 1, 1, 2));
        core.Step(2);
        Assert.Contains("That player is not available.", messages);
        Assert.Single(parties.SnapshotPendingInvites(core.CurrentTick));
        Assert.Null(parties.GetPartyIdForPlayer(2));

        core.EnqueueInput(new PartyAcceptInputCommand(core.CurrentTick + 1, 2, 0));
        core.Step(2);
        Assert.True(parties.TryGetPartyForPlayer(1, out var party));
        // Order() makes the membership check independent of the order in which members are stored.
        Assert.Equal(new[] { 1, 2 }, party!.MemberPlayerIds.Order());
        Assert.Equal(parties.GetPartyIdForPlayer(1), parties.GetPartyIdForPlayer(2));

        core.EnqueueInput(new PartyLeaveInputCommand(core.CurrentTick + 1, 2));
        core.Step(2);
        Assert.Null(parties.GetPartyIdForPlayer(2));
        // A party of one dissolves.
        Assert.Null(parties.GetPartyIdForPlayer(1));
        // A second leave from player 2, now in no party, yields the refusal message instead of
        // changing anything.
        core.EnqueueInput(new PartyLeaveInputCommand(core.CurrentTick + 1, 2));
        core.Step(2);
        Assert.Contains("You are not in a party.", messages);
    }
}
