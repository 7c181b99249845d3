/*
 * Holds one agent's AI state as a value-type record and writes it to or reads it from a byte span
 * in a fixed field order. TransitionTo is the state-change path: it keeps the outgoing state,
 * resets StateTimer and stamps the tick. Serialize and Deserialize must walk the fields in the
 * same order and widths, and GetSerializedSize must equal the bytes they move.
 */
using System.Numerics;
using BrileTec.Shared.AI;
using CombatCore.Determinism;

namespace BrileTec.Simulation.AI;

/// <summary>
/// Deterministic serializable AI state for network sync and persistence.
/// All float/vector fields are serialized for replay-grade determinism.
/// </summary>
public struct AIStateComponent : IDeterministicSerializable
{
    public AIState CurrentState;
    public AIState PreviousState;
    public int TargetEntityId;
    public Vector3 LastKnownTargetPosition;
    public int AttackCooldownRemaining;
    public int StateTimer;
    public Vector3 GuardPosition;
    public Vector3 PatrolTarget;
    public int PatrolTimer;
    public Vector3 FacingDirection;
    public int LastStateChangeTick;

    /// <summary>
    /// Default faces +Z instead of leaving FacingDirection at zero, so a fresh component starts
    /// with a unit facing vector; every other field starts at zero or Idle.
    /// </summary>
    public static AIStateComponent Default => new AIStateComponent
    {
        CurrentState = AIState.Idle,
        PreviousState = AIState.Idle,
        TargetEntityId = 0,
        LastKnownTargetPosition = Vector3.Zero,
        AttackCooldownRemaining = 0,
        StateTimer = 0,
        GuardPosition = Vector3.Zero,
        PatrolTarget = Vector3.Zero,
        PatrolTimer = 0,
        FacingDirection = new Vector3(0f, 0f, 1f),
        LastStateChangeTick = 0,
    };

    public void TransitionTo(AIState newState, int currentTick)
    {
        // Asking for the current state does nothing: PreviousState, StateTimer and
        // LastStateChangeTick keep their values, so a repeated request does not restart the
        // state's timer.
        if (CurrentState != newState)
        {
            PreviousState = CurrentState;
            CurrentState = newState;
            StateTimer = 0;
            LastStateChangeTick = currentTick;
        }
    }

    public void Serialize(Span<byte> buffer, ref int offset)
    {
        // States are written as single bytes, so only the low 8 bits of the enum value survive;
        // Deserialize casts that byte back.
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)CurrentState);
        DeterministicSerializer.WriteByte(buffer, ref offset, (byte)PreviousState);
        DeterministicSerializer.WriteInt32(buffer, ref offset, TargetEntityId);
        DeterministicSerializer.WriteVector3(buffer, ref offset, LastKnownTargetPosition);
        DeterministicSerializer.WriteInt32(buffer, ref offset, AttackCooldownRemaining);
        DeterministicSerializer.WriteInt32(buffer, ref offset, StateTimer);
        DeterministicSerializer.WriteVector3(buffer, ref offset, GuardPosition);
        DeterministicSerializer.WriteVector3(buffer, ref offset, PatrolTarget);
        DeterministicSerializer.WriteInt32(buffer, ref offset, PatrolTimer);
        DeterministicSerializer.WriteVector3(buffer, ref offset, FacingDirection);
        DeterministicSerializer.WriteInt32(buffer, ref offset, LastStateChangeTick);
    }

    /// <summary>
    /// Because offset is passed by ref and moves past each field, a caller can read several records
    /// back to back from one buffer.
    /// </summary>
    public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset)
    {
        CurrentState = (AIState)DeterministicSerializer.ReadByte(buffer, ref offset);
        PreviousState = (AIState)DeterministicSerializer.ReadByte(buffer, ref offset);
        TargetEntityId = DeterministicSerializer.ReadInt32(buffer, ref offset);
        LastKnownTargetPosition = DeterministicSerializer.ReadVector3(buffer, ref offset);
        AttackCooldownRemaining = DeterministicSerializer.ReadInt32(buffer, ref offset);
        StateTimer = DeterministicSerializer.ReadInt32(buffer, ref offset);
        GuardPosition = DeterministicSerializer.ReadVector3(buffer, ref offset);
        PatrolTarget = DeterministicSerializer.ReadVector3(buffer, ref offset);
        PatrolTimer = DeterministicSerializer.ReadInt32(buffer, ref offset);
        FacingDirection = DeterministicSerializer.ReadVector3(buffer, ref offset);
        LastStateChangeTick = DeterministicSerializer.ReadInt32(buffer, ref offset);
    }

    /// <summary>
    /// Byte widths in Serialize order: two state bytes, 4 per Int32 and 12 per Vector3, for a total
    /// of 70. Any added or reordered field must change this sum, Serialize and Deserialize
    /// together.
    /// </summary>
    public int GetSerializedSize() => 1 + 1 + 4 + 12 + 4 + 4 + 12 + 12 + 4 + 12 + 4;
}
