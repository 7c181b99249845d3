using System.Threading;

namespace BrileTec.Simulation.AI
{
    /// <summary>
    /// Accumulated AI combat-behavior metrics exposed to the profiling panel.
    /// Counters are written on the simulation thread and read through
    /// <see cref="Capture"/>.
    /// </summary>
    public sealed class AiCombatStats
    {
        public long MeleeWindupsStarted;
        public long RangedWindupsStarted;
        public long RangedWindupsBlockedByWall;
        public long ArrowsFired;
        public long StandoffHoldTicks;
        public long RetreatActivations;
        public double EngageDistanceSum;
        public long EngageCount;
        public long RangedRepositions; // strafe to reacquire LOS
        public long VolleyShots; // volley arrows fired
        public long RapidShots; // rapid-burst arrows fired

        /// <summary>
        /// Ranged and melee windups share one engage-distance sum and count, so the average engage
        /// distance covers both kinds of attack.
        /// </summary>
        public void RecordWindup(bool ranged, float engageDistance)
        {
            if (ranged) RangedWindupsStarted++;
            else MeleeWindupsStarted++;
            // The mean engage distance is the sum over the count, e.g. windups at 3 and 5 units
            // give 8 / 2 = 4. The count is zero until the first windup.
            EngageDistanceSum += engageDistance;
            EngageCount++;
        }

        public AiCombatStatsSnapshot Capture()
        {
            // Each field is read on its own, so a snapshot taken mid-tick can mix values from
            // before and after one update, for example a sum that already includes a windup its
            // count does not yet show.
            return new AiCombatStatsSnapshot(
                Volatile.Read(ref MeleeWindupsStarted),
                Volatile.Read(ref RangedWindupsStarted),
                Volatile.Read(ref RangedWindupsBlockedByWall),
                Volatile.Read(ref ArrowsFired),
                Volatile.Read(ref StandoffHoldTicks),
                Volatile.Read(ref RetreatActivations),
                Volatile.Read(ref EngageDistanceSum),
                Volatile.Read(ref EngageCount),
                Volatile.Read(ref RangedRepositions),
                Volatile.Read(ref VolleyShots),
                Volatile.Read(ref RapidShots));
        }
    }
}
