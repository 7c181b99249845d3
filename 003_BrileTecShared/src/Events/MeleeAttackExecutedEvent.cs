/*
 * A readonly struct implementing ISimulationEvent that records one melee slash, with several
 * target ids, the slash size and a tick, all set once in its constructor.
 */
using BrileTec.Shared.Events;
using System.Collections.Generic;
using System.Numerics;

namespace BrileTec.Shared.Events
{
    public readonly struct MeleeAttackExecutedEvent : ISimulationEvent
    {
        public int AttackerEntityId { get; }
        public IReadOnlyList<int> TargetEntityIds { get; }
        public Vector3 AttackerPosition { get; }
        public Vector3 Direction { get; }
        public float SlashLength { get; }
        public float SlashWidth { get; }
        public int Tick { get; }

        /// <summary>
        /// The target list reference is kept as passed, neither copied nor null-checked, so later
        /// changes the owner makes to that list show through TargetEntityIds.
        /// </summary>
        public MeleeAttackExecutedEvent(
            int attackerEntityId,
            IReadOnlyList<int> targetEntityIds,
            Vector3 attackerPosition,
            Vector3 direction,
            float slashLength,
            float slashWidth,
            int tick)
        {
            AttackerEntityId = attackerEntityId;
            TargetEntityIds = targetEntityIds;
            AttackerPosition = attackerPosition;
            Direction = direction;
            SlashLength = slashLength;
            SlashWidth = slashWidth;
            Tick = tick;
        }
    }
}
