/*
 * Runs per-tick creature trait behaviour: a sidestep dodge, a strike-shortening adjustment for
 * non-bow attacks, and attack tracking that turns an attack toward its locked target. Dodge and
 * Track read and write the agent's CreatureTraitState, which keeps dodge timing, cooldown and the
 * last tracking tick between calls. Dodge either continues an active dodge or starts one when a
 * nearby target is preparing an attack aimed at the agent. A new dodge succeeds only if one of the
 * two sideways destinations stays inside the playable area and is not blocked by walls or world
 * objects.
 */
using System.Numerics;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Simulation;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.AI.Behaviors;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.World;
using CombatCore.Attacks;

namespace BrileTec.Simulation.Combat;

static class CreatureTraitRuntime
{
    /// <summary>
    /// Returns true when it has set the agent's velocity for this tick, either by continuing a
    /// dodge or by starting a new one.
    /// </summary>
    internal static bool Dodge(AIAgentState agent, AIBehaviorContext context, int tick)
    {
        var t = agent.TraitState;
        // Blocked movement cancels any dodge in progress by clearing its end tick.
        if (agent.StatusEffects.IsMovementBlocked()) { t.DodgeUntilTick = 0; return false; }
        // During an active dodge, the stored velocity is applied again on every tick until
        // DodgeUntilTick.
        if (tick < t.DodgeUntilTick) { agent.VelocityX = t.DodgeVelocity.X; agent.VelocityZ = t.DodgeVelocity.Y; return true; }
        // A new dodge needs Defence tier II or higher, an expired cooldown, a Steady attack phase,
        // and no pending skill or special ability.
        if (agent.Traits.Defence < TraitTier.II || tick < t.DodgeReadyTick ||
            agent.AttackPhase.CurrentPhase != AttackPhase.Steady || agent.EnemySkills?.Pending is not null || agent.PendingAbility != SpecialAbilityId.None) return false;
        int targetId = agent.State.TargetEntityId;
        // 16 is a squared distance, so the target must be within 4 units.
        if (!context.Simulation.TryGetLiveEntityPosition(targetId, out var target, agent.ArenaIndex) ||
            Vector3.DistanceSquared(agent.Position, target) > 16) return false;
        PlayerState? player = context.Simulation.GetPlayerIfExists(targetId);
        var phase = player?.AttackPhase ?? context.Simulation.GetAgentIfExists(targetId)?.AttackPhase;
        // Only a target whose attack is still in the Preparing phase triggers a dodge.
        if (phase is not { CurrentPhase: AttackPhase.Preparing }) return false;
        var toAgent = new Vector2(agent.X - target.X, agent.Z - target.Z);
        // Skips a near-zero offset, where positions coincide and normalizing would not give a
        // direction.
        if (toAgent.LengthSquared() < .001f) return false;
        toAgent = Vector2.Normalize(toAgent);
        // If the target is neither a player nor an agent, the agent's own facing is used.
        var targetFacing = player?.AttackPhase.AttackDirection ??
            context.Simulation.GetAgentIfExists(targetId)?.AttackPhase.AttackDirection ?? agent.State.FacingDirection;
        // A negative dot product means the target's attack points away from the agent, so no dodge
        // is needed.
        if (Vector2.Dot(toAgent, new Vector2(targetFacing.X, targetFacing.Z)) < 0) return false;
        ArenaLayout? arena = context.ResolveArenaLayout(agent.X, agent.Z, agent.ArenaIndex);
        if (arena is not null && !VisibilityOcclusionPolicy.IsCenterVisible(
                arena, context.Simulation.MultiArena, agent.X, agent.Z, target.X, target.Z)) return false;
        // Parity of EntityId XOR tick picks which side is tried first; for example, id 5 at tick
        // 10 gives 15, which is odd, so dir is -1.
        int dir = ((agent.EntityId ^ tick) & 1) == 0 ? 1 : -1;
        for (int side = 0; side < 2; side++)
        {
            // Perpendicular of the direction from target to agent, flipped for the second side.
            var normal = new Vector2(-toAgent.Y, toAgent.X) * (side == 0 ? dir : -dir);
            Vector2 old = new Vector2(agent.X, agent.Z), destination = old + normal * .75f;
            // Reject dodges that would leave the intended lateral arena, never
            // collapse onto the shared center through generic boundary wrapping.
            if (context.Simulation.MultiArena is { } activeMasterRealm)
            {
                var clampedDestination = activeMasterRealm.ClampToPlayableArea(
                    destination.X, destination.Y, agent.ArenaIndex);
                // If clamping moves the destination by more than .001 in total axis distance, the
                // destination lies outside the agent's playable area, so the other side is tried.
                if (MathF.Abs(destination.X - clampedDestination.x) +
                    MathF.Abs(destination.Y - clampedDestination.z) > .001f)
                    continue;
            }
            // The wall test runs only when an arena layout was resolved; without one, walls are
            // not checked.
            if (arena is null || !WallCollisionHelper.TryIntersectAnyWall(
                    arena, agent.X, agent.Z, destination.X, destination.Y, agent.Radius, out _, out _, out _))
            {
                var activeArena = context.Simulation.ArenaLayout;
                // World object blocking is tested between ground-sampled heights at the start and
                // destination points.
                if (activeArena is null || !WorldObjectCollision.IsMovementBlocked(
                        activeArena, agent.ArenaIndex,
                        new Vector3(agent.X, WorldObjectGround.Sample(context.Simulation.MultiArena,
                            agent.ArenaIndex, agent.X, agent.Z), agent.Z),
                        new Vector3(destination.X, WorldObjectGround.Sample(context.Simulation.MultiArena,
                            agent.ArenaIndex, destination.X, destination.Y), destination.Y),
                        agent.Radius, agent.Height))
                {
                    // The dodge lasts 0.2 seconds at speed 3.75, which is about 0.75 units and
                    // matches the probe distance; the 4 second cooldown is counted from the start
                    // of the dodge.
                    t.DodgeUntilTick = tick + SimulationTiming.SecondsToTicks(.2f);
                    t.DodgeReadyTick = tick + SimulationTiming.SecondsToTicks(4f);
                    t.DodgeVelocity = normal * 3.75f;
                    agent.VelocityX = t.DodgeVelocity.X; agent.VelocityZ = t.DodgeVelocity.Y;
                    return true;
                }
            }
        }
        return false;
    }
    /// <summary>
    /// Bow attacks keep their strike timing; every other weapon has its strike shortened.
    /// </summary>
    internal static void PrepareOrdinaryAttack(AIAgentState agent, ref AttackStateComponent phase)
    { if (agent.EquippedWeaponType != WeaponType.Bow) SharpenStrike(ref phase); }
    internal static void SharpenStrike(ref AttackStateComponent phase)
    {
        // For example, a total duration of 40 with StrikeTicks 8 gives shift 4 and moved 4, so the
        // strike becomes 4 and recovery grows by 4; strike plus recovery stays the same, and a
        // strike already at or below shift is left unchanged.
        int shift = Math.Max(1, phase.TotalAttackDuration / 10);
        int moved = Math.Max(0, phase.StrikeTicks - shift); phase.StrikeTicks -= moved; phase.RecoveryTicks += moved;
    }
    internal static void Track(AIAgentState agent, AIBehaviorContext context, int tick)
    {
        var phase = agent.AttackPhase;
        // The LastTrackingTick check limits tracking to one turn per tick, even if Track is called
        // more than once.
        if (agent.TraitState.LastTrackingTick == tick ||
            agent.EnemySkills?.Pending is not null || agent.PendingAbility != SpecialAbilityId.None ||
            phase.CurrentPhase is not (AttackPhase.Preparing or AttackPhase.Strike)) return;
        agent.TraitState.LastTrackingTick = tick;
        var tracking = CreatureTraitRules.Tracking(CreatureTraitRules.EffectiveAgility(
            agent.Traits, agent.ArchetypeId));
        // Elapsed time counts from the start of the windup, so WindupTicks is added while in
        // Strike.
        int elapsed = tick - phase.PhaseStartTick + (phase.CurrentPhase == AttackPhase.Strike ? phase.WindupTicks : 0);
        // Tracking stops once elapsed time reaches the Window fraction of windup plus strike; for
        // example, windup 20, strike 10 and window .5 stop it after 15 ticks.
        if (elapsed >= (phase.WindupTicks + phase.StrikeTicks) * tracking.Window ||
            !context.Simulation.TryGetLiveEntityPosition(
                phase.LockedTargetId, out var target, agent.ArenaIndex)) return;
        var facing = CreatureTraitRules.TurnTowards(new Vector2(phase.AttackDirection.X, phase.AttackDirection.Z),
            new Vector2(target.X - agent.X, target.Z - agent.Z), tracking, .02f);
        phase.AttackDirection = new Vector3(facing.X, 0, facing.Y);
        agent.AttackPhase = phase;
        // The agent's facing is set to the turned attack direction, so both stay aligned.
        var state = agent.State; state.FacingDirection = phase.AttackDirection; agent.State = state;
    }
}
/// <summary>
/// Mutable per-agent trait state that persists across ticks; Dodge and Track update it, and
/// CombatTraitHash writes several of its fields.
/// </summary>
public sealed class CreatureTraitState
{
    public float Mana { get; set; } = 100; public float MaximumMana { get; set; } = 100;
    public float ManaRegeneration { get; set; } = 2; public int DodgeUntilTick { get; set; }
    public int DodgeReadyTick { get; set; } public Vector2 DodgeVelocity { get; set; }
    public bool DefensiveReactionPending { get; set; }
    public int GuardUntilTick { get; set; } public int GuardReadyTick { get; set; }
    /// <summary>
    /// LastTrackingTick starts at -1, so tracking is not skipped on tick 0.
    /// </summary>
    public float GuardReduction { get; set; } = .15f; public int LastTrackingTick { get; set; } = -1;
    internal AttackTargetRollHistory StrengthRolls { get; } = new();
    public Queue<int> RecentDamageTicks { get; } = new();
    public void Initialize(CreatureManaProfile profile)
    { MaximumMana = MathF.Max(0, profile.Maximum); Mana = MaximumMana; ManaRegeneration = MathF.Max(0, profile.RegenerationPerSecond); }
}
