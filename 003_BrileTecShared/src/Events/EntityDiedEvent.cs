/*
 * Struct recording an entity's death at a tick, with the killer, any assisting entities and an
 * overkill amount.
 */
using System.Collections.Generic;

namespace BrileTec.Shared.Events;

public readonly struct EntityDiedEvent : ISimulationEvent
{
    public int EntityId { get; }
    public int Tick { get; }
    public int KillerEntityId { get; }
    public IReadOnlyList<int>? AssistEntityIds { get; }
    /// <summary>
    /// This is the only property with an init accessor, so player credit can be attached through an
    /// object initializer or a with expression after construction.
    /// </summary>
    public IReadOnlyList<int>? PlayerCreditIds { get; init; }
    public float Overkill { get; }

    /// <summary>
    /// If assists and overkill are left out, AssistEntityIds is null and Overkill is 0.
    /// </summary>
    public EntityDiedEvent(
        int entityId,
        int tick,
        int killerEntityId,
        IReadOnlyList<int>? assistEntityIds = null,
        float overkill = 0f)
    {
        PlayerCreditIds = null;
        EntityId = entityId;
        Tick = tick;
        KillerEntityId = killerEntityId;
        AssistEntityIds = assistEntityIds;
        Overkill = overkill;
    }
}
