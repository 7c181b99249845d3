/*
 * Immutable snapshots of a player's squad state: per-unit views and command receipts are gathered,
 * with group views, into one player view stamped with owner, tick and revision.
 */
using System.Collections.Generic;
using BrileTec.Shared.GameData;

namespace BrileTec.Shared.AI;

public readonly record struct SquadUnitView(
    int Id,
    int GroupId,
    int BattleId,
    CreatureClass Family,
    SquadCombatRole Role,
    float X,
    float Z,
    float Radius,
    float Health,
    float MaxHealth,
    SquadStance Stance,
    SquadPositionMode Position,
    SquadStance TemporaryStance,
    int StanceExpiryTick,
    int RegroupExpiryTick,
    int Revision,
    int ProtectTargetId,
    TacticalOrderKind? Order,
    TacticalOrderStatus Status,
    float HomeX = 0,
    float HomeZ = 0)
{
    /// <summary>
    /// These init-only properties sit outside the positional list, so deconstruction skips them,
    /// but value equality still compares them.
    /// </summary>
    public SquadActivity Activity { get; init; }
    public SquadFormation Formation { get; init; }
}

public readonly record struct SquadCommandReceipt(
    int Revision,
    SquadCommandResult Result,
    int Count);

public sealed record PlayerSquadView(
    int OwnerId,
    int Tick,
    int Revision,
    IReadOnlyList<SquadGroupView> Groups,
    IReadOnlyList<SquadUnitView> Units,
    IReadOnlyList<SquadCommandReceipt> Receipts)
{
    /// <summary>
    /// One shared instance with zero owner, tick and revision and empty lists; Army stays null.
    /// </summary>
    public static PlayerSquadView Empty { get; } = new(0, 0, 0, [], [], []);

    public ArmyCommandView? Army { get; init; }
}
