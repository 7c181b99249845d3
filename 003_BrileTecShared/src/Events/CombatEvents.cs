/*
 * Immutable combat notifications: each readonly struct implements ISimulationEvent and carries the
 * Tick it belongs to. The constructor sets every value once, except EntityDiedEvent's
 * PlayerCreditIds, which only an object initializer can set.
 */
using System.Collections.Generic;
using System.Numerics;

namespace BrileTec.Shared.Events;

/// <summary>攻击被拒绝的通知。</summary>
public readonly struct AttackDeniedEvent : ISimulationEvent
{
    public int AttackerEntityId { get; }
    public int TargetEntityId { get; }
    public string Reason { get; }
    /// <summary>
    /// The tick is stored as given and never checked against the other fields.
    /// </summary>
    public int Tick { get; }
    public AttackDeniedEvent(int attackerEntityId, int targetEntityId, string reason, int tick)
    { AttackerEntityId = attackerEntityId; TargetEntityId = targetEntityId; Reason = reason; Tick = tick; }
}

/// <summary>清脉绝阵释放广播。</summary>
public readonly struct PulseBurstExecutedEvent : ISimulationEvent
{
    public int CasterEntityId { get; }
    public Vector3 Position { get; }
    public float Radius { get; }
    /// <summary>
    /// The list reference is kept as passed, so later changes the caller makes to that list show
    /// through this event.
    /// </summary>
    public IReadOnlyList<int> TargetEntityIds { get; }
    public int Tick { get; }
    public PulseBurstExecutedEvent(int casterEntityId, Vector3 position, float radius,
        IReadOnlyList<int> targetEntityIds, int tick)
    { CasterEntityId = casterEntityId; Position = position; Radius = radius; TargetEntityIds = targetEntityIds; Tick = tick; }
}

/// <summary>伤害事件。</summary>
public readonly struct DamageDealtEvent : ISimulationEvent
{
    public int TargetEntityId { get; }
    public int SourceEntityId { get; }
    /// <summary>
    /// Amount is stored without clamping or rounding, so any float the caller passes appears here
    /// unchanged.
    /// </summary>
    public float Amount { get; }
    public bool WasCritical { get; }
    public int Tick { get; }
    public DamageDealtEvent(int targetEntityId, int sourceEntityId, float amount, bool wasCritical, int tick)
    { TargetEntityId = targetEntityId; SourceEntityId = sourceEntityId; Amount = amount; WasCritical = wasCritical; Tick = tick; }
}

/// <summary>实体死亡。</summary>
public readonly struct EntityDiedEvent : ISimulationEvent
{
    public int EntityId { get; }
    public int Tick { get; }
    public int KillerEntityId { get; }
    public IReadOnlyList<int> AssistEntityIds { get; }
    /// <summary>击杀功劳玩家快照。</summary>
    public IReadOnlyList<int> PlayerCreditIds { get; init; }
    public float Overkill { get; }
    /// <summary>
    /// AssistEntityIds defaults to null and Overkill to 0. PlayerCreditIds stays null unless set
    /// with an initializer, as in new EntityDiedEvent(5, 100, 7) { PlayerCreditIds = ids }.
    /// </summary>
    public EntityDiedEvent(int entityId, int tick, int killerEntityId, IReadOnlyList<int> assistEntityIds = null,
        float overkill = 0f)
    { EntityId = entityId; Tick = tick; KillerEntityId = killerEntityId; AssistEntityIds = assistEntityIds; Overkill = overkill; }
}

/// <summary>等级提升。</summary>
public readonly struct LevelUpEvent : ISimulationEvent
{
    public int PlayerId { get; }
    public int NewLevel { get; }
    public int Tick { get; }
    /// <summary>
    /// NewLevel is taken as given, with no comparison to any earlier level.
    /// </summary>
    public LevelUpEvent(int playerId, int newLevel, int tick)
    { PlayerId = playerId; NewLevel = newLevel; Tick = tick; }
}
