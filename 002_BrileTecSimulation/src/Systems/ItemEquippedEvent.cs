using BrileTec.Shared.Events;
using BrileTec.Shared.UI;

namespace BrileTec.Simulation.Systems;

/// <summary>
/// A player equipped an item into a gear slot; ReplacedTemplateId is what the slot held before
/// (0 when it was empty).
/// </summary>
public readonly record struct ItemEquippedEvent(
    int PlayerId,
    int ItemTemplateId,
    int ReplacedTemplateId,
    EquipmentSlot Slot,
    int Tick) : ISimulationEvent;
