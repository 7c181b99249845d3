using System;
using BrileTec.Simulation.Building;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Settlement;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation.Combat;

internal static class StructureAttackGate
{
    /// <summary>
    /// Null, dead, unspawned or still-building towers, and towers with id zero or less, are never
    /// targets. Otherwise only towers in the attacker's arena qualify.
    /// </summary>
    public static bool IsCombatTarget(TowerState? tower, int currentTick, int attackerArenaIndex)
    {
        if (tower == null) return false;
        if (!tower.IsAlive || !tower.IsSpawned) return false;
        if (tower.StructureId <= 0 || tower.IsUnderConstruction(currentTick)) return false;
        return tower.ArenaIndex == attackerArenaIndex;
    }

    /// <summary>
    /// True when the attacker may not damage the tower, with the reason. A settlement structure
    /// is refused to every settler holding a role in that settlement: OwnStructure for its Owner
    /// or CoOwner, SettlementMember for the other roles. A structure outside any settlement is
    /// never refused here (its owner may knock down what they placed).
    /// </summary>
    public static bool TryResolveRejection(
        SimulationContext context,
        PlayerState attacker,
        TowerState tower,
        out StructureAttackRejectReason reason)
    {
        reason = StructureAttackRejectReason.None;
        if (tower.SettlementId <= 0
            || !context.Settlements.TryResolveSettlerKey(attacker.PlayerId, out string? settlerKey)
            || !context.Settlements.TryGetCharter(tower.SettlementId, out var charter))
            return false;
        SettlementRole role = charter.ResolveRole(settlerKey);
        if (role == SettlementRole.None) return false;
        reason = role is SettlementRole.Owner or SettlementRole.CoOwner
            ? StructureAttackRejectReason.OwnStructure
            : StructureAttackRejectReason.SettlementMember;
        return true;
    }

    public static void EmitRejection(DamageSystem damageSystem, int attackerPlayerId, int towerId, StructureAttackRejectReason reason)
    {
        if (damageSystem == null) throw new ArgumentNullException(nameof(damageSystem));
        damageSystem.EmitSimulationEvent(SimulationEventPayload.StructureAttackRejected(attackerPlayerId, SimulationEntityId.EncodeTower(towerId), reason));
    }
}
