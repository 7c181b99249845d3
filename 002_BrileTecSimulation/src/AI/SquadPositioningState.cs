/*
 * Holds each agent's persistent squad positioning data: the planner's latest center, heading,
 * slot, role and formation, plus yield, approach and slot-candidate state.
 */
using System.Numerics;
using BrileTec.Shared.AI;

namespace BrileTec.Simulation.AI;

/// <summary>
/// 개체마다 남는 스쿼드 위치 상태 — 대형 계획 결과(중심·방향·슬롯·역할)와 양보·접근·슬롯 후보 상태.
/// </summary>
public sealed class SquadPositioningState
{
    /// <summary>
    /// Starts facing +Y so the first plan has a direction to blend with.
    /// </summary>
    public Vector2 Heading = Vector2.UnitY;
    public Vector2 MovementAnchor;
    public int MovementAnchorTick = -1;
    public Vector2 Center;
    public SquadFormation Formation;
    public SquadCombatRole Role;
    public int Count;
    public int Slot = -1;
    /// <summary>
    /// -1 marks a never-planned agent and makes the planner replan its group.
    /// </summary>
    public int LastPlanTick = -1;
    public int NarrowUntilTick;
    public int YieldOtherId;
    public int YieldUntilTick;
    public Vector2 YieldDirection;
    public int YieldWaitSinceTick = -1;
    public float YieldSpeedScale = 1f;
    public int ApproachTargetId;
    public int ApproachUntilTick;
    public int ApproachSector = -1;
    public Vector2 ApproachPosition;
    public Vector2 ApproachAnchor;
    public Vector2 SlotCandidate;
    public bool SlotUsesColumn;
    public bool SlotBlocked;
    public int SlotCheckTick = -10;
    public SquadActivity Activity;
}
