using System.Numerics;

namespace BrileTec.Simulation.AI
{
    /// <summary>
    /// The agent's best knowledge of its arena opponent.
    /// </summary>
    public sealed class CombatPerception
    {
        /// <summary>
        /// The agent's view of its opponent.
        /// </summary>
        public CombatAwareness Awareness;

        /// <summary>
        /// Entity id of the opponent the knowledge refers to.
        /// </summary>
        public int TargetId;

        /// <summary>
        /// Last sampled arena position of the opponent.
        /// </summary>
        public Vector3 LastKnownPosition;

        /// <summary>
        /// Server tick at which the opponent was last witnessed; <c>-1</c> when never.
        /// </summary>
        public int ObservedTick = -1;

        /// <summary>
        /// Server tick at which an alert was last raised; <c>-1</c> when never.
        /// </summary>
        public int LastAlertTick = -1;

        /// <summary>
        /// Records a fresh witness of <paramref name="targetId"/>, promoting the view to
        /// engagement when the opponent was already tracked from a prior tick.
        /// </summary>
        public void Record(int targetId, Vector3 position, int tick, bool seen)
        {
            // Engaged needs a sighting of the same target observed on a strictly earlier tick. A
            // first sighting, a target switch, an unseen report or a same-tick repeat gives
            // Alerted. LastAlertTick is not updated here.
            Awareness = seen && TargetId == targetId && ObservedTick >= 0 && tick > ObservedTick
                ? CombatAwareness.Engaged
                : CombatAwareness.Alerted;
            TargetId = targetId;
            LastKnownPosition = position;
            ObservedTick = tick;
        }
    }
}
