/*
 * Decides whether a tower may be attacked and reports refused structure attacks as simulation
 * events.
 */
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Building;

namespace BrileTec.Simulation.Combat;

internal static class StructureAttackGate
{
    public static bool IsCombatTarget(TowerState? tower, int currentTick, int attackerArenaIndex)
    {
        if (tower == null) return false;
        // A tower that is dead, unspawned, lacks a positive structure id, or is still being built
        // at currentTick is never a target, even in the attacker's arena.
        if (!tower.IsAlive || !tower.IsSpawned || tower.StructureId <= 0L || tower.IsUnderConstruction(currentTick)) return false;
        return tower.ArenaIndex == attackerArenaIndex;
    }

    public static void EmitRejection(DamageSystem damageSystem, int attackerPlayerId, int towerId, StructureAttackRejectReason reason)
    {
        if (damageSystem == null) throw new System.ArgumentNullException(nameof(damageSystem));
        // The tower id is encoded as a tower entity id before the rejection payload is built.
        damageSystem.EmitSimulationEvent(
            SimulationEventPayload.StructureAttackRejected(
                attackerPlayerId,
                SimulationEntityId.EncodeTower(towerId),
                reason));
    }
}
