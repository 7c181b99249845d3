using System;
using BrileTec.Simulation.Building;
using BrileTec.Shared.Networking;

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

    public static void EmitRejection(DamageSystem damageSystem, int attackerPlayerId, int towerId, StructureAttackRejectReason reason)
    {
        if (damageSystem == null) throw new ArgumentNullException(nameof(damageSystem));
        damageSystem.EmitSimulationEvent(SimulationEventPayload.StructureAttackRejected(attackerPlayerId, SimulationEntityId.EncodeTower(towerId), reason));
    }
}
