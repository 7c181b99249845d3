/*
 * Writes combat-relevant agent state into a BinaryWriter in one fixed field order, so that equal
 * states produce identical bytes. WriteAgent writes the entity id first, then the injury block
 * through WriteInjuries, then cutting settings, trait state, enemy skill refunds and the pending
 * cast. Each collection is preceded by its count, and sets and maps are sorted before writing so
 * the bytes do not depend on enumeration order. Readers of the output must follow the exact order,
 * since no field names or type tags are written.
 */
using System.Linq;
using System.IO;
using BrileTec.Shared.Simulation;
using BrileTec.Simulation.AI;
namespace BrileTec.Simulation.Combat;
static class CombatTraitHash
{
    internal static void WriteInjuries(BinaryWriter writer, LimbInjuryState injuries, int attackSequence)
    {
        writer.Write(attackSequence);
        writer.Write(injuries.CuttingBonus);
        writer.Write(injuries.CuttingBonusUntilTick);
        writer.Write(injuries.CutSequence);
        // The count is written even when it is zero, so an empty set still adds bytes and is
        // distinguished from the fields that follow.
        writer.Write(injuries.CutTargets.Count);
        if (injuries.CutTargets.Count > 0)
            foreach (long target in injuries.CutTargets.Order()) writer.Write(target);
        writer.Write(injuries.AppliedEquipmentMask);
    }
    internal static void WriteAgent(BinaryWriter writer, AIAgentState agent)
    {
        writer.Write(agent.EntityId);
        // The attack sequence comes from the agent's attack phase and is written at the start of
        // the injury block.
        WriteInjuries(writer, agent.Injuries, agent.AttackPhase.AttackSequence);
        writer.Write(agent.Cutting.Eligible);
        writer.Write(agent.Cutting.BaseChance);
        writer.Write(agent.Cutting.RequiresBothArms);
        var t = agent.TraitState;
        writer.Write(t.ManaRegeneration);
        writer.Write(t.DodgeReadyTick);
        writer.Write(t.DodgeVelocity.X); writer.Write(t.DodgeVelocity.Y);
        writer.Write(t.DefensiveReactionPending);
        writer.Write(t.GuardReduction);
        writer.Write(t.LastTrackingTick);
        t.StrengthRolls.WriteState(writer);
        writer.Write(t.RecentDamageTicks.Count);
        // The queue is written in its own enumeration order without sorting, so the order in which
        // damage ticks were recorded affects the output.
        foreach (int tick in t.RecentDamageTicks) writer.Write(tick);
        // Binary spell state is parity-relevant for encounter/replay hashing.
        // Map order is nondeterministic by contract; sort explicitly at this edge.
        writer.Write(agent.EnemySkills?.Refunds.Count ?? 0);
        // When EnemySkills is null, only the zero count above is written and this block is
        // skipped.
        if (agent.EnemySkills?.Refunds.Count > 0)
            foreach (var refund in agent.EnemySkills.Refunds.OrderBy(p => p.Key))
            {
                writer.Write(refund.Key);
                writer.Write(refund.Value.Spent);
                writer.Write(refund.Value.ExpiryTick);
                writer.Write(refund.Value.Targets.Count);
                foreach (long target in refund.Value.Targets.Order()) writer.Write(target);
            }
        var cast = agent.EnemySkills?.Pending;
        // No presence flag is written, so with no pending cast the output simply ends after the
        // refund block.
        if (cast is null) return;
        writer.Write(cast.CastId);
        // Skill and weapon requirement enums are narrowed to a single byte each.
        writer.Write((byte)cast.SkillId);
        writer.Write((byte)cast.WeaponRequirement);
        writer.Write(cast.ManaSpent);
        writer.Write(cast.SteeringDegrees);
        writer.Write(cast.LastTravelTick);
        writer.Write(cast.OriginalWindupTicks);
        writer.Write(cast.OriginalStrikeTicks);
        writer.Write(cast.OriginalRecoveryTicks);
    }
}
