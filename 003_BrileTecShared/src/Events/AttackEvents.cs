/*
 * Defines two immutable attack event records, each a readonly struct implementing
 * ISimulationEvent. Their get-only properties are set once by the constructor and never change
 * afterward. Neither constructor checks or adjusts its arguments, so every value is stored exactly
 * as the caller passes it.
 */
using CombatCore;
using System.Numerics;

namespace BrileTec.Shared.Events
{
    /// <summary>
    /// Because this is a struct, default(AttackExecutedEvent) leaves both entity ids and Tick at
    /// zero and both vectors at Vector3.Zero.
    /// </summary>
    public readonly struct AttackExecutedEvent : ISimulationEvent
    {
        public int AttackerEntityId { get; }
        public int TargetEntityId { get; }
        public Vector3 AttackerPosition { get; }
        public Vector3 Direction { get; }
        public int Tick { get; }

        /// <summary>
        /// Direction is stored as given, not normalized, and nothing ties it to AttackerPosition or
        /// to the target.
        /// </summary>
        public AttackExecutedEvent(int attackerEntityId, int targetEntityId, Vector3 attackerPosition, Vector3 direction, int tick)
        {
            AttackerEntityId = attackerEntityId;
            TargetEntityId = targetEntityId;
            AttackerPosition = attackerPosition;
            Direction = direction;
            Tick = tick;
        }
    }

    public readonly struct AttackWindupEvent : ISimulationEvent
    {
        public int AttackerEntityId { get; }
        public int TargetEntityId { get; }
        public Vector3 AttackerPosition { get; }
        public Vector3 TargetPosition { get; }
        public int WindupTicks { get; }
        public float TelegraphLength { get; }
        public float TelegraphWidth { get; }
        public float TelegraphInnerOffset { get; }
        public int Tick { get; }

        /// <summary>
        /// WindupTicks and the three telegraph sizes are kept without range checks, so zero or
        /// negative values pass through unchanged.
        /// </summary>
        public AttackWindupEvent(
            int attackerEntityId,
            int targetEntityId,
            Vector3 attackerPosition,
            Vector3 targetPosition,
            int windupTicks,
            float telegraphLength,
            float telegraphWidth,
            float telegraphInnerOffset,
            int tick)
        {
            AttackerEntityId = attackerEntityId;
            TargetEntityId = targetEntityId;
            AttackerPosition = attackerPosition;
            TargetPosition = targetPosition;
            WindupTicks = windupTicks;
            TelegraphLength = telegraphLength;
            TelegraphWidth = telegraphWidth;
            TelegraphInnerOffset = telegraphInnerOffset;
            Tick = tick;
        }
    }
}
