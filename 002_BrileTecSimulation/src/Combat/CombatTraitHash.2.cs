/*
 * Writes an agent's combat state into a BinaryWriter in a fixed field order: limb injuries,
 * cutting settings, trait timers and rolls, enemy skill refunds and any pending cast. Sets and the
 * refund dictionary are written as a count followed by sorted entries, so equal contents give
 * equal bytes whatever their enumeration order.
 */
using System.IO;
using System.Linq;
using CombatCore;
using CombatCore.Status;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.Combat;

internal static class CombatTraitHash
{
    /// <summary>Appends the gameplay-relevant injury traits.</summary>
    internal static void WriteInjuries(
        System.IO.BinaryWriter writer, LimbInjuryState injuries, int attackSequence)
    {
        // The attack sequence leads the injury block, so the caller decides which sequence is
        // recorded with the injuries.
        writer.Write(attackSequence);
        writer.Write(injuries.CuttingBonus);
        writer.Write(injuries.CuttingBonusUntilTick);
        writer.Write(injuries.CutSequence);
        // The count comes before the sorted keys; an empty set writes only the 0.
        writer.Write(injuries.CutTargets.Count);
        if (injuries.CutTargets.Count > 0)
            foreach (long key in injuries.CutTargets.Order())
                writer.Write(key);
        writer.Write(injuries.AppliedEquipmentMask);
    }

    internal static void WriteAgent(System.IO.BinaryWriter writer, BrileTec.Simulation.AI.AIAgentState agent)
    {
        writer.Write(agent.EntityId);
        WriteInjuries(writer, agent.Injuries, agent.AttackPhase.AttackSequence);
        writer.Write(agent.Cutting.Eligible);
        writer.Write(agent.Cutting.BaseChance);
        writer.Write(agent.Cutting.RequiresBothArms);
        var traits = agent.TraitState;
        writer.Write(traits.ManaRegeneration);
        writer.Write(traits.DodgeReadyTick);
        writer.Write(traits.DodgeVelocity.X);
        writer.Write(traits.DodgeVelocity.Y);
        writer.Write(traits.DefensiveReactionPending);
        writer.Write(traits.GuardReduction);
        writer.Write(traits.LastTrackingTick);
        traits.StrengthRolls.WriteState(writer);
        writer.Write(traits.RecentDamageTicks.Count);
        // Recent damage ticks are written in stored order, unsorted.
        foreach (var tick in traits.RecentDamageTicks) writer.Write(tick);
        // A missing skill state writes a refund count of 0, the same as an empty one.
        writer.Write(agent.EnemySkills?.Refunds.Count ?? 0);
        if ((agent.EnemySkills?.Refunds.Count ?? 0) > 0)
            foreach (var refund in agent.EnemySkills!.Refunds.OrderBy(static p => p.Key))
            {
                writer.Write(refund.Key);
                writer.Write(refund.Value.Spent);
                writer.Write(refund.Value.ExpiryTick);
                writer.Write(refund.Value.Targets.Count);
                foreach (long target in refund.Value.Targets.Order()) writer.Write(target);
            }
        var pending = agent.EnemySkills?.Pending;
        // The pending-cast fields are appended only when a cast exists; the weapon requirement is
        // narrowed to a byte.
        if (pending is not null)
        {
            writer.Write(pending.CastId);
            writer.Write((byte)pending.WeaponRequirement);
            writer.Write(pending.ManaSpent);
            writer.Write(pending.SteeringDegrees);
            writer.Write(pending.LastTravelTick);
            writer.Write(pending.OriginalWindupTicks);
            writer.Write(pending.OriginalStrikeTicks);
            writer.Write(pending.OriginalRecoveryTicks);
        }
    }

}
