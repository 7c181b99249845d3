/*
 * Holds one AI agent's state-machine data and converts it to and from a fixed-layout byte buffer.
 * TransitionTo records a state change along with the tick it happened on. Serialize and
 * Deserialize walk the fields in the same order, each advancing a shared offset. GetSerializedSize
 * returns the 70 bytes that layout occupies.
 */
using System;
using System.Numerics;
using BrileTec.Shared.AI;
using CombatCore.Determinism;

namespace BrileTec.Simulation.AI
{
    /// <summary>
    /// AI runtime state component.
    /// All state is deterministic and order-independent.
    /// </summary>
    public struct AIStateComponent : IDeterministicSerializable
    {
        /// <summary>
        /// Both state fields are written as single bytes, so the (byte) cast keeps only the low 8
        /// bits of an AIState value.
        /// </summary>
        public AIState CurrentState;
        public AIState PreviousState;
        public int TargetEntityId;
        public Vector3 LastKnownTargetPosition;
        public int AttackCooldownRemaining;
        public int StateTimer;
        
        // Patrol/guard specific
        public Vector3 GuardPosition;
        public Vector3 PatrolTarget;
        public int PatrolTimer;
        
        // Facing direction for deterministic movement
        public Vector3 FacingDirection;
        public int LastStateChangeTick;
        
        /// <summary>
        /// FacingDirection starts as UnitZ, the only non-zero field here; both states start as
        /// Idle.
        /// </summary>
        public static AIStateComponent Default => new()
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
            FacingDirection = Vector3.UnitZ,
            LastStateChangeTick = 0
        };
        
        public void TransitionTo(AIState newState, int currentTick)
        {
            // Re-entering the current state does nothing: StateTimer keeps counting, and
            // PreviousState and LastStateChangeTick stay as they were. For example, Chase at tick
            // 50 followed by Chase at tick 60 leaves LastStateChangeTick at 50.
            if (CurrentState != newState)
            {
                PreviousState = CurrentState;
                CurrentState = newState;
                StateTimer = 0;
                LastStateChangeTick = currentTick;
            }
        }
        
        /// <summary>
        /// Field order must match Deserialize exactly. Each write advances offset, so the buffer
        /// needs GetSerializedSize bytes free from the starting offset.
        /// </summary>
        public void Serialize(Span<byte> buffer, ref int offset)
        {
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
        /// Reads the fields in Serialize's order. The state bytes are cast back to AIState without
        /// a range check.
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
        /// Sizes follow write order: two state bytes, 4 per int and 12 per Vector3 (three floats),
        /// giving 70. A new field must be added here and in both methods.
        /// </summary>
        public int GetSerializedSize() => 
            1 + 1 + 4 + 12 + 4 + 4 + 12 + 12 + 4 + 12 + 4;
    }
}
