/*
 * Defines a fixed table of four progression gates. Each gate pairs a set of control cells and a
 * region id with a leader, zero or more members built from the private id constants below, and the
 * messages for its locked and opened states. The table is one public static array, so an entry can
 * be found by its position or by its Id value, 1 through 4. The last entry differs from the
 * others: it has no control cells, no controlled edge and no members, an AnchorX of 30, and a
 * leader that uses the boss archetype.
 */
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Systems;

public static class ProgressionGateCatalog
{
    /// <summary>
    /// Each id is the first argument of a leader or member entry. Some, such as ShieldGuardian and
    /// BastionArcher, are reused across gates.
    /// </summary>
    private const int GateSentry = 40;
    private const int WatchCaptain = 41;
    private const int ShieldGuardian = 42;
    private const int BastionArcher = 43;
    private const int BastionCaptain = 44;
    private const int EliteWarden = 45;
    private const int CrownWarden = 46;

    /// <summary>
    /// Archetype bytes appear only on leaders. Member entries are built with three arguments and
    /// carry no archetype.
    /// </summary>
    private const byte EliteArchetype = 4;
    private const byte BossArchetype = 6;

    /// <summary>
    /// Entries are listed in Id order, so Gates[i].Id equals i + 1. Keep the two in step if entries
    /// are added or reordered.
    /// </summary>
    public static readonly ProgressionGateDefinition[] Gates =
    [
        new(
            Id: 1,
            Name: "First Watch",
            ControlCells: [(4, 6), (5, 6), (4, 1)],
            ConnectedRegionId: 4,
            ControlledEdge: ArenaEdge.NegZ,
            AnchorX: 0f,
            AnchorZ: 0f,
            Leader: new(WatchCaptain, 0f, -1f, EliteArchetype),
            Members: [
                new(GateSentry, -2.2f, 1.2f),
                new(GateSentry, 2.2f, 1.2f),
                new(GateSentry, 0f, 2.6f)
            ],
            LockedMessage: "The First Watch bars the roads to Waystone Court and Forest Lake - slay the Watch Captain to open the gates.",
            UnlockedMessage: "The First Watch has fallen - the roads to Waystone Court and Forest Lake stand open!"),
        new(
            Id: 2,
            Name: "Central Bastion",
            ControlCells: [(6, 7), (1, 7)],
            ConnectedRegionId: 6,
            ControlledEdge: ArenaEdge.PosX,
            AnchorX: 0f,
            AnchorZ: 0f,
            Leader: new(BastionCaptain, 0f, 0f, EliteArchetype),
            Members: [
                new(ShieldGuardian, 0f, 2.2f),
                new(BastionArcher, -2.6f, -1.4f),
                new(BastionArcher, 2.6f, -1.4f)
            ],
            LockedMessage: "The Central Bastion holds both roads into Ashen Hamlet - bring down the Bastion Captain to break it.",
            UnlockedMessage: "The Central Bastion is broken - both roads to Ashen Hamlet are open!"),
        new(
            Id: 3,
            Name: "Final Keep Gate",
            ControlCells: [(7, 3)],
            ConnectedRegionId: 7,
            ControlledEdge: ArenaEdge.NegZ,
            AnchorX: 0f,
            AnchorZ: 0f,
            Leader: new(EliteWarden, 0f, 0f, EliteArchetype),
            Members: [
                new(ShieldGuardian, -2.2f, 0f),
                new(BastionArcher, 1.4f, -2.6f),
                new(BastionArcher, 1.4f, 2.6f)
            ],
            LockedMessage: "The Final Keep Gate is sealed - the Elite Warden suffers no passage to the Lava Throne.",
            UnlockedMessage: "The Elite Warden has fallen - the Final Keep Gate stands open!"),
        new(
            Id: 4,
            Name: "Crown Warden",
            ControlCells: [],
            ConnectedRegionId: 3,
            ControlledEdge: null,
            AnchorX: 30f,
            AnchorZ: 0f,
            Leader: new(CrownWarden, 0f, 0f, BossArchetype),
            Members: [],
            LockedMessage: "The Crown Warden watches from the Lava Throne.",
            UnlockedMessage: "The Crown Warden has fallen! The Lava Throne stands silent... for now.")
    ];
}
