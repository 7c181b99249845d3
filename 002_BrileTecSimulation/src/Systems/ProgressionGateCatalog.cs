using BrileTec.Simulation.World;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// One creature belonging to a progression gate: which creature it is, where it stands relative to the
/// gate's anchor, and which archetype it spawns with.
/// </summary>
public readonly record struct ProgressionGateMember(
    int CreatureId,
    float OffsetX,
    float OffsetZ,
    byte ArchetypeId);

/// <summary>
/// An authored progression gate: a set of blocked road crossings held by a captain and its guards,
/// tied to the guard arena that triggers it.
/// </summary>
/// <param name="GateId">Stable nonzero id of the gate.</param>
/// <param name="Name">Display name of the gate.</param>
/// <param name="BlockedCrossings">Arena crossings (source arena, destination arena) the gate blocks.</param>
/// <param name="GuardArenaIndex">Arena the gate belongs to.</param>
/// <param name="GuardPadEdge">Edge of the guard arena hosting the gate members (null when the gate
/// uses <see cref="LocalAnchorX"/>/<see cref="LocalAnchorZ"/> arena-center offsets instead).</param>
/// <param name="LocalAnchorX">Arena-center-relative X for the gate's anchor (used when no edge is set).</param>
/// <param name="LocalAnchorZ">Arena-center-relative Z for the gate's anchor (used when no edge is set).</param>
/// <param name="Captain">The captain member.</param>
/// <param name="Guards">Guard members standing with the captain.</param>
/// <param name="SealedWarning">Chat line shown when the gate seals.</param>
/// <param name="OpenedMessage">Chat line shown when the gate opens.</param>
public sealed record ProgressionGateDefinition(
    byte GateId,
    string Name,
    (int SourceArenaIndex, int DestArenaIndex)[] BlockedCrossings,
    int GuardArenaIndex,
    ArenaEdge? GuardPadEdge,
    float LocalAnchorX,
    float LocalAnchorZ,
    ProgressionGateMember Captain,
    ProgressionGateMember[] Guards,
    string SealedWarning,
    string OpenedMessage)
{
    /// <summary>How far the gate's anchor sits inward from its guard arena's edge pad.</summary>
    public const float AnchorInset = 4f;

    /// <summary>Global anchor position, derived from either the guard arena's edge pad (with
    /// <see cref="AnchorInset"/> inset) or the explicit local offset from the arena center.</summary>
    public Vector3 ResolveAnchor(MultiArenaLayout multi)
    {
        // GuardArenaIndex must be a valid index into both ArenaCenters and ArenaSizes, since both
        // paths read the center and the edge path also reads the size.
        Vector3 center = multi.ArenaCenters[GuardArenaIndex];
        // When an edge is set, LocalAnchorX and LocalAnchorZ are ignored, which is why the
        // edge-based gates pass 0f for them.
        if (GuardPadEdge is ArenaEdge edge)
        {
            // The arena size is passed as the half extent of the pad computation.
            float half = multi.ArenaSizes[GuardArenaIndex];
            Vector3 pad = MultiArenaLayout.ComputePadPosition(center, half, edge);
            // These give a unit step from the pad back toward the arena interior along the edge's
            // axis; the other axis stays 0. For example, a PosX pad at X = 50 yields an anchor at
            // X = 46.
            float inwardX = edge == ArenaEdge.NegX ? 1f : edge == ArenaEdge.PosX ? -1f : 0f;
            float inwardZ = edge == ArenaEdge.NegZ ? 1f : edge == ArenaEdge.PosZ ? -1f : 0f;
            // Y is always 0 here, so the anchor lies on the ground plane whatever the arena
            // center's Y is.
            return new Vector3(pad.X + (inwardX * AnchorInset), 0f, pad.Z + (inwardZ * AnchorInset));
        }

        // This is used only for gates without an edge; the Crown Warden's 30f puts its anchor 30
        // units along +X from the arena center.
        return new Vector3(center.X + LocalAnchorX, 0f, center.Z + LocalAnchorZ);
    }
}

/// <summary>
/// Pure-data catalog of every authored progression gate. See <see cref="ProgressionGateDefinition"/> for
/// the shape.
/// </summary>
public static class ProgressionGateCatalog
{
    /// <summary>
    /// An entry may have empty BlockedCrossings and Guards, as the Crown Warden shows; it still has
    /// a captain and an anchor.
    /// </summary>
    public static readonly ProgressionGateDefinition[] Gates =
    [
        new(
            1,
            "First Watch",
            [
                (4, 6),
                (5, 6),
                (4, 1),
                (2, 9),
            ],
            4,
            ArenaEdge.NegZ,
            0f,
            0f,
            new ProgressionGateMember(WatchCaptain, 0f, -1f, EliteArchetype),
            [
                new ProgressionGateMember(GateSentry, -2.2f, 1.2f, 0),
                new ProgressionGateMember(GateSentry, 2.2f, 1.2f, 0),
                new ProgressionGateMember(GateSentry, 0f, 2.6f, 0),
            ],
            "The First Watch bars the roads to Waystone Court and Forest Lake - slay the Watch Captain to open the gates.",
            "The First Watch has fallen - the roads to Waystone Court and Forest Lake stand open!"),
        new(
            2,
            "Central Bastion",
            [
                (6, 7),
                (1, 7),
                (6, 9),
                (2, 9),
            ],
            6,
            ArenaEdge.PosX,
            0f,
            0f,
            new ProgressionGateMember(BastionCaptain, 0f, 0f, EliteArchetype),
            [
                new ProgressionGateMember(ShieldGuardian, 0f, 2.2f, 0),
                new ProgressionGateMember(BastionArcher, -2.6f, -1.4f, 0),
                new ProgressionGateMember(BastionArcher, 2.6f, -1.4f, 0),
            ],
            "The Central Bastion holds both roads into Ashen Hamlet - bring down the Bastion Captain to break it.",
            "The Central Bastion is broken - both roads to Ashen Hamlet are open!"),
        new(
            3,
            "Final Keep Gate",
            [
                (7, 3),
                (9, 3),
            ],
            7,
            ArenaEdge.NegZ,
            0f,
            0f,
            new ProgressionGateMember(EliteWarden, 0f, 0f, EliteArchetype),
            [
                new ProgressionGateMember(ShieldGuardian, -2.2f, 0f, 0),
                new ProgressionGateMember(BastionArcher, 1.4f, -2.6f, 0),
                new ProgressionGateMember(BastionArcher, 1.4f, 2.6f, 0),
            ],
            "The Final Keep Gate is sealed - the Elite Warden suffers no passage to the Lava Throne.",
            "The Elite Warden has fallen - the Final Keep Gate stands open!"),
        new(
            4,
            "Crown Warden",
            [],
            3,
            null,
            30f,
            0f,
            new ProgressionGateMember(CrownWarden, 0f, 0f, BossArchetype),
            [],
            "The Crown Warden watches from the Lava Throne.",
            "The Crown Warden has fallen! The Lava Throne stands silent... for now."),
    ];

    /// <summary>
    /// These must stay const. Gates reads them in its own initializer, and static readonly fields
    /// declared below it would still be zero at that point.
    /// </summary>
    private const int GateSentry = 40;
    private const int WatchCaptain = 41;
    private const int ShieldGuardian = 42;
    private const int BastionArcher = 43;
    private const int BastionCaptain = 44;
    private const int EliteWarden = 45;
    private const int CrownWarden = 46;

    private const byte EliteArchetype = 4;
    private const byte BossArchetype = 6;
}
