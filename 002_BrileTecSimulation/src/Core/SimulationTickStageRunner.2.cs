/*
 * Routes each SimulationTickStage value to update calls on the systems held by SimulationSystems,
 * all sharing one SimulationContext. Execute runs one stage per call through a switch that invokes
 * the matching Run method. The Physics, Resource and Wave stages each make several calls, and
 * their order inside the stage is fixed here. The order of the stages themselves comes from
 * whoever calls Execute.
 */
using System;

namespace BrileTec.Simulation.Core;

/// <summary>
/// 타입이 정해진 시뮬레이션 단계 진입점을 잠그면서도 실행 순서는 <see cref="SimulationTickRunner"/>가 소유한다.
/// 외부 시스템 contract는 기존 공개 메서드 이름을 유지한다.
/// </summary>
internal sealed class SimulationTickStageRunner
{
    private readonly SimulationSystems _systems;
    private readonly SimulationContext _context;

    public SimulationTickStageRunner(SimulationSystems systems, SimulationContext context)
    {
        // Both dependencies are rejected when null here, so the Run methods below can use them
        // without further checks.
        _systems = systems ?? throw new ArgumentNullException(nameof(systems));
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    public void RunInput(SimulationGameTime simTime)
    {
        _systems.Input.Update(simTime);
    }

    public void RunAttack(SimulationGameTime simTime)
    {
        _systems.Attack.Update(simTime);
    }

    public void RunSkill(SimulationGameTime simTime)
    {
        _systems.Skill.Update(simTime);
    }

    public void RunAi(SimulationGameTime simTime)
    {
        _systems.Ai.Update(simTime);
    }

    public void RunPrePhysics(SimulationGameTime simTime)
    {
        _systems.PhysicsMovement.PrePhysicsUpdate(simTime);
    }

    public void RunPostPhysicsSync()
    {
        _systems.PhysicsMovement.PostPhysicsSync();
    }

    public void RunEdgeWalkCrossings()
    {
        _systems.Teleport.ProcessEdgeWalkCrossings();
    }

    public void RunTower()
    {
        // Tower takes no game time; it gets the context plus the full tower list, which is fetched
        // from the context on every call.
        _systems.Tower.Update(_context, _context.GetAllTowers());
    }

    public void RunProjectile(SimulationGameTime simTime)
    {
        _systems.Projectile.Update(simTime);
    }

    public void RunRespawn(SimulationGameTime simTime)
    {
        _systems.Respawn.Update(simTime);
    }

    public void RunStatus(SimulationGameTime simTime)
    {
        _systems.StatusEffect.Update(simTime);
    }

    public void RunResource(SimulationGameTime simTime)
    {
        _systems.Resource.Update(simTime, _context);
        // The wave number comes from whatever Wave state exists when this stage runs, because
        // Wave.Update is called only in RunWave.
        var snapshot = _systems.Wave.GetSnapshot();
        _systems.MaterialPickup.Update(
            simTime,
            _context,
            snapshot.WaveNumber);
        // LootDrop runs after MaterialPickup within the same stage and takes only the context.
        _systems.LootDrop.Update(_context);
    }

    public void RunDamage(SimulationGameTime simTime)
    {
        _systems.Damage.Update(simTime);
    }

    public void RunWave(SimulationGameTime simTime)
    {
        // The rewarder gets the Wave and ProgressionGate systems themselves and runs before either
        // is updated in this stage, so it sees their state from before this call.
        _systems.AmbientKillRewarder.Update(_context, _systems.Wave, _systems.ProgressionGate);
        _systems.Wave.Update(simTime);
        _systems.ChapterOne.Update();
        _systems.NeutralSpawn.Update(simTime, _context);
        _systems.ProgressionGate.Update(_context);
        _systems.FreeRoamer.Update(_context);
        _systems.CompanionSpawn.Update(simTime, _context);
        _systems.IdleCleanup.Update(_context);
        _systems.Settlement.Update(_context);
        _systems.Trade.Update(_context);
        _systems.Market.Update(_context);
        // DecisionPoints is the only call in this stage that gets game time and no context.
        _systems.DecisionPoints.Update(simTime);
    }

    public void RunEventBus()
    {
        // This is the only stage that goes to the context's event bus instead of a system in
        // _systems; it dispatches everything queued so far.
        _context.EventBus.DispatchAll();
    }

    public void RunSnapshot(SimulationGameTime simTime)
    {
        _systems.Snapshot.Update(simTime);
    }

    public void Execute(SimulationTickStage stage, SimulationGameTime simTime)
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
            case SimulationTickStage.Physics:
                // The three physics calls run in a fixed order: pre-physics update, then
                // post-physics sync, then edge-walk crossings. Crossings are therefore processed
                // after the sync.
                RunPrePhysics(simTime);
                RunPostPhysicsSync();
                RunEdgeWalkCrossings();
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
            default:
                // Any enum value without a case, such as a newly added stage, fails the tick
                // loudly here instead of being skipped.
                throw new InvalidOperationException(
                    $"Unhandled simulation tick stage: {stage}");
        }
    }
}
