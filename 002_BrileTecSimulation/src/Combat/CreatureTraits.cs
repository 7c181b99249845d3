/*
 * Holds each creature's mana, guard, dodge and tracking timers, and runs two tick-driven
 * behaviours on them. One is a sidestep dodge that starts when a nearby, visible target in front
 * of the creature begins preparing an attack. The other turns an attack that is under way toward
 * its locked target. Dodge stores its end tick, cooldown tick and velocity, so a single trigger
 * drives a 0.2 second sidestep across later ticks. Track stamps LastTrackingTick so it turns at
 * most once per tick. SharpenStrike moves ticks from the strike phase into recovery without
 * changing the total attack length.
 */
using System;
using System.Numerics;
using CombatCore.Attacks;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Simulation;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.AI.Behaviors;
using BrileTec.Simulation.World;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.Combat;

/// <summary>
/// All tick fields are absolute simulation ticks; LastTrackingTick starts at -1 so that tracking
/// can still run on tick 0.
/// </summary>
public sealed class CreatureTraitState
{
    public float Mana { get; set; } = 100;
    public float MaximumMana { get; set; } = 100;
    public float ManaRegeneration { get; set; } = 2;
    public float GuardReduction { get; set; } = .15f;
    public int LastTrackingTick { get; set; } = -1;
    public int DodgeUntilTick { get; set; }
    public int DodgeReadyTick { get; set; }
    public int GuardUntilTick { get; set; }
    public int GuardReadyTick { get; set; }
    public Vector2 DodgeVelocity { get; set; }
    public bool DefensiveReactionPending { get; set; }
    internal AttackTargetRollHistory StrengthRolls { get; } = new();
    public System.Collections.Generic.Queue<int> RecentDamageTicks { get; } = new();
    /// <summary>
    /// Negative profile values are clamped to zero, and current mana is refilled to the new
    /// maximum.
    /// </summary>
    public void Initialize(CreatureManaProfile profile)
    { MaximumMana = MathF.Max(0,profile.Maximum); Mana = MaximumMana; ManaRegeneration = MathF.Max(0,profile.RegenerationPerSecond); }
}
internal static class CreatureTraitRuntime
{
    internal static bool Dodge(AIAgentState agent,AIBehaviorContext context,int tick)
    {
        var trait = agent.TraitState;
        // A movement block also cancels an active dodge, so the sidestep does not resume once the
        // block ends.
        if(agent.StatusEffects.IsMovementBlocked()) { trait.DodgeUntilTick = 0; return false; }
        // While a dodge is active, the stored velocity is reapplied every tick; this runs before
        // the readiness checks, so those checks cannot cut a dodge short.
        if(tick<trait.DodgeUntilTick)
        { agent.VelocityX=trait.DodgeVelocity.X; agent.VelocityZ=trait.DodgeVelocity.Y; return true; }
        var defenceTier = (TraitTier)agent.Traits.Defence;
        // A new dodge needs a High or better defence tier, an elapsed cooldown, an idle attack
        // phase and no pending skill or ability.
        if(defenceTier < TraitTier.High || tick<trait.DodgeReadyTick||agent.AttackPhase.CurrentPhase!=AttackPhase.Idle||agent.EnemySkills?.Pending!=null||agent.PendingAbility!=PlayerAbilityAction.None) return false;
        int target=agent.State.TargetEntityId;
        // The threshold 16 is a squared distance, so the target must be within 4 units.
        if(!context.Simulation.TryGetLiveEntityPosition(target,out var display,agent.ArenaIndex)||Vector3.DistanceSquared(agent.Position,display)>16)return false;
        PlayerState? player=context.Simulation.GetPlayerIfExists(target);
        // A player's phase is used first, then an agent's; if neither entity exists the phase is
        // null and no dodge happens.
        if((player?.AttackPhase??context.Simulation.GetAgentIfExists(target)?.AttackPhase)?.CurrentPhase!=AttackPhase.Preparing)return false;
        Vector2 toTarget=new(display.X-agent.X,display.Z-agent.Z);
        // This guards against normalizing a near-zero vector when the two entities overlap.
        if(toTarget.LengthSquared()<.001f)return false;
        toTarget=Vector2.Normalize(toTarget);
        // A negative dot product means the target is behind the creature's facing, and no dodge is
        // made.
        var facing=agent.State.FacingDirection;if(Vector2.Dot(toTarget,new(facing.X,facing.Z))<0)return false;
        var targetArena=context.ResolveArenaLayout(agent.X,agent.Z,agent.ArenaIndex);
        if(targetArena!=null&&!VisibilityOcclusionPolicy.IsCenterVisible(targetArena,context.Simulation.MultiArena,agent.X,agent.Z,display.X,display.Z))return false;
        // The side is picked from the parity of id XOR tick; for example, id 5 at tick 10 gives
        // 15, which is odd, so the sign is -1.
        int sign=((agent.EntityId^tick)&1)==0?1:-1;
        for(int attempt=0;attempt<2;attempt++)
        {
            // (-y, x) is toTarget turned a quarter to the left; the second attempt tries the
            // opposite side.
            Vector2 side=new Vector2(-toTarget.Y,toTarget.X)*(attempt==0?sign:-sign);
            Vector2 destination=new(agent.X+side.X*.75f,agent.Z+side.Y*.75f);
            if(context.Simulation.MultiArena is {} multi)
            {
                var clamped=multi.ClampToPlayableArea(destination.X,destination.Y,agent.ArenaIndex);
                // If clamping moved the probe point at all, the destination lies outside the
                // playable area, so the other side is tried.
                if(MathF.Abs(destination.X-clamped.Item1)+MathF.Abs(destination.Y-clamped.Item2)>.001f)continue;
            }
            if(targetArena!=null&&WallCollisionHelper.TryIntersectAnyWall(targetArena,agent.X,agent.Z,destination.X,destination.Y,agent.Radius,out _,out _,out _))continue;
            var arena=context.Simulation.ArenaLayout;
            // The check against world objects uses ground heights sampled at both the start point
            // and the destination.
            if(arena!=null&&WorldObjectCollision.IsMovementBlocked(arena,agent.ArenaIndex,
                new(agent.X,WorldObjectGround.Sample(context.Simulation.MultiArena,agent.ArenaIndex,agent.X,agent.Z),agent.Z),
                new(destination.X,WorldObjectGround.Sample(context.Simulation.MultiArena,agent.ArenaIndex,destination.X,destination.Y),destination.Y),agent.Radius,agent.Height))
                continue;
            // The cooldown counts from the start of the dodge. Speed 3.75 over 0.2 seconds covers
            // 0.75 units, the probed distance, if velocity is measured per second.
            trait.DodgeUntilTick=tick+SimulationTiming.SecondsToTicks(.2f);trait.DodgeReadyTick=tick+SimulationTiming.SecondsToTicks(4);trait.DodgeVelocity=side*3.75f;
            agent.VelocityX=trait.DodgeVelocity.X;agent.VelocityZ=trait.DodgeVelocity.Y;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Whip attacks keep their authored timing; every other weapon gets a sharper strike.
    /// </summary>
    internal static void PrepareOrdinaryAttack(AIAgentState agent,ref AttackStateComponent phase)
    { if(agent.EquippedWeaponType!=WeaponType.Whip)SharpenStrike(ref phase); }
    /// <summary>
    /// For example, with a total of 30 and strike 8: move is 3 and shift is 5, so strike becomes 3
    /// and recovery grows by 5. A strike already at or below move is left unchanged.
    /// </summary>
    internal static void SharpenStrike(ref AttackStateComponent phase)
    { int move=System.Math.Max(1,phase.TotalAttackDuration/10),shift=System.Math.Max(0,phase.StrikeTicks-move); phase.StrikeTicks-=shift;phase.RecoveryTicks+=shift; }
    internal static void Track(AIAgentState agent,AIBehaviorContext context,int tick)
    {
        var phase=agent.AttackPhase;
        // Tracking runs only during Windup or Strike, once per tick, and never while a skill or
        // ability is pending.
        if(agent.TraitState.LastTrackingTick==tick || agent.EnemySkills?.Pending!=null || agent.PendingAbility!=PlayerAbilityAction.None || (phase.CurrentPhase is not AttackPhase.Windup and not AttackPhase.Strike)) return;
        agent.TraitState.LastTrackingTick=tick;
        var agility=CreatureTraitRules.Tracking(CreatureTraitRules.EffectiveAgility(agent.Traits,agent.ArchetypeId));
        // Elapsed time is measured from the start of the windup; during Strike the full
        // WindupTicks is added on.
        int elapsed=tick-phase.PhaseStartTick+(phase.CurrentPhase==AttackPhase.Strike?phase.WindupTicks:0);
        // Tracking stops after the agility's Window fraction of windup plus strike; for example,
        // 10 + 6 ticks with a Window of 0.5 stops at tick 8.
        if(elapsed>=(phase.WindupTicks+phase.StrikeTicks)*agility.Window||!context.Simulation.TryGetLiveEntityPosition(phase.LockedTargetId,out var target,agent.ArenaIndex))return;
        Vector2 lockedDirection=CreatureTraitRules.TurnTowards(new Vector2(phase.AttackDirection.X,phase.AttackDirection.Z),new Vector2(target.X-agent.X,target.Z-agent.Z),agility);
        // Both the phase and the state are written back, so facing matches the turned, flat attack
        // direction.
        phase.AttackDirection=new Vector3(lockedDirection.X,0,lockedDirection.Y);agent.AttackPhase=phase;var state=agent.State;state.FacingDirection=phase.AttackDirection;agent.State=state;
    }
}
