using BrileTec.Shared.Networking;

namespace BrileTec.Shared.Events;

/// <summary>
/// A player interacted with an NPC; carries the shop or crafting station
/// involved and the kind of interaction.
/// </summary>
public readonly record struct NpcInteractionEvent(
    int PlayerId,
    int NpcId,
    int ShopId,
    int CraftingStationId,
    NpcInteractionKind Kind,
    int Tick) : ISimulationEvent;
