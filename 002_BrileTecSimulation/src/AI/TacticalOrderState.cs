/*
 * Holds one owner's tactical order with its starting anchor and mutable progress: status, reason,
 * evasion timing and destination, and the chosen target with the tick it was chosen. Only the
 * order and owner id are fixed at construction.
 */
using System.Numerics;
using BrileTec.Shared.AI;

namespace BrileTec.Simulation.AI;

/// <summary>volatile 战术命令的实现私有进度。</summary>
public sealed class TacticalOrderState
{
    public TacticalOrder Order { get; }
    public int OwnerId { get; }
    public Vector2 Anchor { get; set; }
    public TacticalOrderStatus Status { get; set; }
    public string Reason { get; set; } = "";
    public int EvadeUntilTick { get; set; }
    public int EvadeReadyTick { get; set; }
    public Vector2 EvadeDestination { get; set; }
    public int TargetId { get; set; }
    public int TargetChosenTick { get; set; }

    public TacticalOrderState(TacticalOrder order, int ownerId, Vector2 anchor)
    {
        Order = order;
        OwnerId = ownerId;
        Anchor = anchor;
    }
}
