using BrileTec.Shared.GameData;
using BrileTec.Simulation.Economy;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Scenario;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Territory;

namespace BrileTec.Simulation.Trade;

/// <summary>
/// Abstraction for checking whether an inventory slot is locked by an
/// in-flight trade (or any other escrow system).  Placed in the domain
/// layer so PlayerState, ShopService, and EquipmentService can query
/// lock state without depending on the concrete TradeService.
/// </summary>
public interface ITradeLockProvider
{
    /// <summary>
    /// True when the given slot of this player is locked.
    /// </summary>
    bool IsSlotLocked(int playerId, int slotIndex);
}
