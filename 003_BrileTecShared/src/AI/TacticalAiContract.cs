/*
 * Defines tactical squad roles, order kinds, order statuses and army strategies, plus the
 * TacticalOrder record. That record carries one order with its battle, revision, destination,
 * target and strategy, and checks its own validity.
 */
using System;
using System.Numerics;

namespace BrileTec.Shared.AI
{
    public enum SquadCombatRole : byte
    {
        Melee = 0,
        Ranged = 1,
        Support = 2
    }

    public enum TacticalOrderKind : byte
    {
        Move = 0,
        AttackMove = 1,
        Focus = 2,
        Hold = 3,
        Protect = 4,
        Retreat = 5,
        Stop = 6
    }

    public enum TacticalOrderStatus : byte
    {
        Moving = 0,
        Holding = 1,
        Protecting = 2,
        Engaging = 3,
        Evading = 4,
        Blocked = 5
    }

    public enum ArmyStrategy : byte
    {
        Balanced = 0,
        Defensive = 1,
        Aggressive = 2
    }

    public readonly record struct TacticalOrder(
        int BattleId,
        int Revision,
        TacticalOrderKind Kind,
        float DestinationX,
        float DestinationZ,
        int TargetId,
        ArmyStrategy Strategy = ArmyStrategy.Balanced)
    {
        public Vector2 Destination => new(DestinationX, DestinationZ);

        /// <summary>
        /// Validity needs a non-negative battle, a revision of at least 1, defined enum values,
        /// finite coordinates within ±1,000,000 (Destination.Y is DestinationZ) and a non-negative
        /// target. Focus and Protect also need a target above 0, so Focus with TargetId 0 fails
        /// while Move with 0 passes.
        /// </summary>
        public bool IsValid =>
            BattleId >= 0 &&
            Revision > 0 &&
            Enum.IsDefined(Kind) &&
            Enum.IsDefined(Strategy) &&
            float.IsFinite(Destination.X) &&
            float.IsFinite(Destination.Y) &&
            Math.Abs(Destination.X) <= 1_000_000f &&
            Math.Abs(Destination.Y) <= 1_000_000f &&
            TargetId >= 0 &&
            (Kind is not (TacticalOrderKind.Focus or TacticalOrderKind.Protect) || TargetId > 0);
    }
}
