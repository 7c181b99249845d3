/*
 * Fixes the order in which simulation stages run each tick and maps each stage to the system
 * updates that belong to it. SimulationTickSchedule holds the authoritative order and can render
 * it as an arrow-joined string for logging. SimulationTickStageRunner takes a stage and calls the
 * matching systems, reading the runtime profile to skip travel, built-in waves and autonomous
 * world work. Execute runs the Physics stage's three parts back to back. ExecuteNonPhysics rejects
 * Physics, so a caller that steps a physics engine in between calls RunPrePhysics and
 * RunPostPhysicsSync on either side of its step.
 */
#define SIM_LOG_INFO

using System;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Simulation.Logging;

namespace BrileTec.Simulation.Core;

internal static class SimulationTickSchedule
{
    /// <summary>
    /// Exposes the backing array as a read-only list, so callers can iterate the order but not
    /// reorder it.
    /// </summary>
    public static IReadOnlyList<SimulationTickStage> AuthoritativeStageOrder => AuthoritativeStageOrderBacking;

    public static string DescribeAuthoritativeOrder()
        => string.Join(" -> ", AuthoritativeStageOrderBacking.Select(FormatStage));

    /// <summary>
    /// AI and EventBus have fixed spellings. Other stages use their enum name, and a value with no
    /// enum name falls back to ToString.
    /// </summary>
    public static string FormatStage(SimulationTickStage stage) => stage switch
    {
        SimulationTickStage.AI => "AI",
        SimulationTickStage.EventBus => "EventBus",
        _ => Enum.GetName(stage) ?? stage.ToString(),
    };

    /// <summary>
    /// Input runs first and Snapshot last. EventBus dispatch comes right before Snapshot, so events
    /// queued by the earlier stages are dispatched before the snapshot stage runs.
    /// </summary>
    private static readonly SimulationTickStage[] AuthoritativeStageOrderBacking =
    {
        SimulationTickStage.Input,
        SimulationTickStage.Attack,
        SimulationTickStage.Skill,
        SimulationTickStage.AI,
        SimulationTickStage.Physics,
        SimulationTickStage.Tower,
        SimulationTickStage.Projectile,
        SimulationTickStage.Respawn,
        SimulationTickStage.Status,
        SimulationTickStage.Resource,
        SimulationTickStage.Damage,
        SimulationTickStage.Wave,
        SimulationTickStage.EventBus,
        SimulationTickStage.Snapshot,
    };
}

/// <summary>
/// Owns the exact authoritative per-stage call sites. The host choreographs
/// stage cardinality and the one physics step, while this adapter mechanically
/// preserves the previous method-group/lambda calls and their arguments.
/// </summary>
internal sealed class SimulationTickStageRunner
{
    private readonly SimulationSystems _systems;
    private readonly SimulationContext _context;
    private readonly SimulationRuntimeProfile _profile;

    public SimulationTickStageRunner(SimulationSystems systems, SimulationContext context,
        SimulationRuntimeProfile? runtimeProfile = null)
    {
        // Both dependencies are required, while a null profile falls back to
        // SimulationRuntimeProfile.Default.
        _systems = systems ?? throw new ArgumentNullException(nameof(systems));
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _profile = runtimeProfile ?? SimulationRuntimeProfile.Default;
        // Turning waves off here changes the shared wave system itself, not just this runner;
        // RunWave additionally skips Wave.Update under the same flag.
        if (!_profile.BuiltInWaves)
            _systems.Wave.IsActive = false;
    }

    public void RunInput(SimulationGameTime simTime) => _systems.Input.Update(simTime);
    public void RunAttack(SimulationGameTime simTime)
    {
        // Birds run in the Attack stage, ahead of attacks; the field is null when the profile has
        // autonomous world activity off.
        _context.Birds?.Update();
        _systems.Attack.Update(simTime);
    }
    public void RunSkill(SimulationGameTime simTime) => _systems.Skill.Update(simTime);
    public void RunAi(SimulationGameTime simTime) => _systems.Ai.Update(simTime);
    public void RunPrePhysics(SimulationGameTime simTime) => _systems.PhysicsMovement.PrePhysicsUpdate(simTime);
    public void RunPostPhysicsSync() => _systems.PhysicsMovement.PostPhysicsSync();
    public void RunEdgeWalkCrossings()
    {
        // Edge-walk crossings run only when the profile allows arena travel, and only after the
        // post-physics sync.
        if (_profile.ArenaTravel) _systems.Teleport.ProcessEdgeWalkCrossings();
    }
    public void RunTower() => _systems.Tower.Update(_context, _context.GetAllTowers());
    public void RunProjectile(SimulationGameTime simTime) => _systems.Projectile.Update(simTime);
    public void RunRespawn(SimulationGameTime simTime) => _systems.Respawn.Update(simTime);
    public void RunStatus(SimulationGameTime simTime) => _systems.StatusEffect.Update(simTime);
    /// <summary>
    /// Material pickup receives the current wave number from the wave snapshot plus the
    /// autonomous-activity flag. Loot drops and health orbs follow, with orbs skipped when absent.
    /// </summary>
    public void RunResource(SimulationGameTime simTime)
    {
        _systems.Resource.Update(simTime, _context);
        // Player-initiated pickup stays available under every runtime
        // profile; autonomous drop behaviour follows the profile flag.
        _systems.MaterialPickup.Update(
            simTime, _context, _systems.Wave.GetSnapshot().WaveNumber,
            _profile.AutonomousWorldActivity);
        _systems.LootDrop.Update(_context);
        _context.HealthOrbs?.Update();
    }
    public void RunDamage(SimulationGameTime simTime) => _systems.Damage.Update(simTime);

    public void RunWave(SimulationGameTime simTime)
    {
        // The authored Last Cart scene, when one is running, advances under every profile; it
        // drives its own encounter spawns the way the wave system drives waves.
        _context.LastCartScene?.Update(_context.CurrentTick);
        // With autonomous world activity off, only the Last Cart scene, the built-in waves (if
        // enabled) and admin-bound items advance. Admin-bound items run last in both branches.
        if (!_profile.AutonomousWorldActivity)
        {
            if (_profile.BuiltInWaves) _systems.Wave.Update(simTime);
            _systems.AdminBoundItem.Update(_context);
            return;
        }
        _systems.AmbientKillRewarder.Update(_context, _systems.Wave, _systems.ProgressionGate);
        if (_profile.BuiltInWaves) _systems.Wave.Update(simTime);
        _systems.ChapterOne.Update();
        _systems.NeutralSpawn.Update(simTime, _context);
        _systems.ProgressionGate.Update(_context);
        _systems.FreeRoamer.Update(_context);
        _systems.CompanionSpawn.Update(simTime, _context);
        _systems.IdleCleanup.Update(_context);
        _systems.Settlement.Update(_context);
        // The world lab receives the whole bundle rather than a single system.
        _context.WorldLab?.Update(_systems);
        _systems.Trade.Update(_context);
        _systems.Market.Update(_context);
        _systems.GroupTravel?.Update(_context);
        _systems.DecisionPoints.Update(simTime);
        _systems.AdminBoundItem.Update(_context);
    }

    public void RunEventBus() => _context.EventBus.DispatchAll();
    public void RunSnapshot(SimulationGameTime simTime) => _systems.Snapshot.Update(simTime);

    /// <summary>
    /// Physics runs pre-physics, post-sync and edge crossings in sequence; every other stage goes
    /// to ExecuteNonPhysics.
    /// </summary>
    public void Execute(SimulationTickStage stage, SimulationGameTime simTime)
    {
        if (stage == SimulationTickStage.Physics)
        {
            RunPrePhysics(simTime);
            RunPostPhysicsSync();
            RunEdgeWalkCrossings();
            return;
        }
        ExecuteNonPhysics(stage, simTime);
    }

    /// <summary>
    /// Physics throws ArgumentException because it needs the split calls, and any stage value
    /// without a case throws InvalidOperationException.
    /// </summary>
    public void ExecuteNonPhysics(SimulationTickStage stage, SimulationGameTime simTime)
    {
        switch (stage)
        {
            case SimulationTickStage.Input:
                RunInput(simTime);
                break;
            case SimulationTickStage.Attack:
                RunAttack(simTime);
                break;
            case SimulationTickStage.Skill:
                RunSkill(simTime);
                break;
            case SimulationTickStage.AI:
                RunAi(simTime);
                break;
            case SimulationTickStage.Tower:
                RunTower();
                break;
            case SimulationTickStage.Projectile:
                RunProjectile(simTime);
                break;
            case SimulationTickStage.Respawn:
                RunRespawn(simTime);
                break;
            case SimulationTickStage.Status:
                RunStatus(simTime);
                break;
            case SimulationTickStage.Resource:
                RunResource(simTime);
                break;
            case SimulationTickStage.Damage:
                RunDamage(simTime);
                break;
            case SimulationTickStage.Wave:
                RunWave(simTime);
                break;
            case SimulationTickStage.EventBus:
                RunEventBus();
                break;
            case SimulationTickStage.Snapshot:
                RunSnapshot(simTime);
                break;
            case SimulationTickStage.Physics:
                throw new ArgumentException("Physics is split around the host's engine step; use Execute.", nameof(stage));
            default:
                throw new InvalidOperationException($"Unhandled simulation tick stage: {stage}");
        }
    }

}
