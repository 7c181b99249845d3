using BrileTec.Shared.Events;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.World;

internal sealed partial class LastCartSceneDirector
{
    /// <summary>
    /// Starts the scene for one player: places Pell at the cart and Maren at the gate, listens for
    /// interactions and deaths, and becomes the context's scene. The checkpoint reports the durable
    /// ledger (mask, push, valid); stage asks to complete a step and save persists the ledger.
    /// The first Update binds the stop the ledger is on.
    /// </summary>
    internal LastCartSceneDirector(
        SimulationContext context,
        int actorId,
        int ticksPerSecond,
        SkillSystem skills,
        Func<(int, int, bool)> checkpoint,
        Func<int, bool> stage,
        Func<PlayerState, bool> collectQuiver,
        Action save,
        Func<bool>? readWheelStopHeld = null,
        Func<bool>? commitWheelStopPickup = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _actorId = actorId;
        _ticksPerSecond = Math.Max(1, ticksPerSecond);
        _skills = skills ?? throw new ArgumentNullException(nameof(skills));
        _checkpoint = checkpoint ?? throw new ArgumentNullException(nameof(checkpoint));
        _stage = stage ?? throw new ArgumentNullException(nameof(stage));
        _collectQuiver = collectQuiver ?? throw new ArgumentNullException(nameof(collectQuiver));
        _save = save ?? throw new ArgumentNullException(nameof(save));
        _readWheelStopHeld = readWheelStopHeld!;
        _commitWheelStopPickup = commitWheelStopPickup!;
        // A negative last tick makes the first convoy step move nothing.
        _lastConvoyTick = -1;
        AddNpc(PellId, "Pell", LastCartSceneLayout.Cart);
        AddNpc(GateId, "Maren", LastCartSceneLayout.Gate);
        _context.EventBus.Subscribe<NpcInteractionEvent>(OnInteraction);
        _context.EventBus.Subscribe<EntityDiedEvent>(OnDeath);
        _context.LastCartScene = this;
    }

    /// <summary>
    /// True once every slot of the current stop has spawned and every enemy spawned for it is
    /// dead or gone.
    /// </summary>
    private bool AllDefeated()
        => _spawnedSlots.Count >= LastCartEncounterPlan.Slots(_activeStep).Count
            && _enemies.All(id => _defeated.Contains(id) || _context.GetAgentIfExists(id) is not { IsAlive: true });
}
