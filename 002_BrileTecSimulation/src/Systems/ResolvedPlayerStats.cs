/*
 * Immutable value bundling a player's resolved combat stats, movement tuning, resource maxima and
 * three attack-phase tick counts.
 */
using System.Runtime.CompilerServices;
using BrileTec.Simulation.Combat;

namespace BrileTec.Simulation.Systems
{
    public readonly record struct ResolvedPlayerStats(
        CombatStatsComponent CombatStats,
        float MoveSpeed,
        float Acceleration,
        float Friction,
        float MaxHealth,
        float MaxMana,
        float MaxEnergy,
        int WindupTicks,
        int StrikeTicks,
        int RecoveryTicks);
}
