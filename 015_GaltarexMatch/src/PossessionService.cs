using System.Numerics;
using BrileTec.Simulation.AI;

namespace Galtarex.Match;

/// <summary>Why a possession was refused; <see cref="None"/> when it was taken.</summary>
public enum PossessionRejection
{
    None,

    /// <summary>No live unit of the Master's has that id (or the match is over).</summary>
    NoSuchUnit,

    /// <summary>The Master let go of a unit too recently.</summary>
    OnCooldown,
}

/// <summary>
/// The Master's hand on one unit: possessing puts the unit under the Master's override,
/// steering and striking drive it, and letting go (or the unit dying) hands it back to its own AI
/// and starts the cooldown before the next possession. Taking another unit while holding one hands
/// the first back directly.
/// </summary>
public sealed class PossessionService
{
    private readonly IMatchWorld _world;
    private readonly string _sessionId;
    private readonly int _cooldownTicks;
    private int _readyAtTick;

    /// <param name="world">The match's world.</param>
    /// <param name="sessionId">The controller the overrides are issued under.</param>
    /// <param name="cooldownSeconds">How long after letting go the Master must wait to possess again.</param>
    public PossessionService(IMatchWorld world, string sessionId, float cooldownSeconds)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _sessionId = sessionId;
        _cooldownTicks = Galtarex.Contracts.MatchClock.SecondsToTicks(cooldownSeconds, world.TickRate);
    }

    /// <summary>The unit in hand, or 0.</summary>
    public int PossessedEntityId { get; private set; }

    /// <summary>Ticks until a possession is allowed again; 0 when it is.</summary>
    public int CooldownRemaining(int tick) => Math.Max(0, _readyAtTick - tick);

    /// <summary>
    /// Takes a live unit of the Master's team. The live boss (<paramref name="liveBossCreatureId"/>,
    /// 0 for none) may be taken too: that is the exception the Guardian exists for.
    /// </summary>
    public PossessionRejection TryPossess(int entityId, int tick, int liveBossCreatureId)
    {
        if (CooldownRemaining(tick) > 0)
        {
            return PossessionRejection.OnCooldown;
        }

        if (!_world.TryGetLiveUnit(entityId, out var team, out var creature)
            || !(team == SimMatchWorld.MasterTeam || (liveBossCreatureId != 0 && creature == liveBossCreatureId)))
        {
            return PossessionRejection.NoSuchUnit;
        }

        if (PossessedEntityId != 0 && PossessedEntityId != entityId)
        {
            Control(AgentControlMode.None, Vector2.Zero, 0, tick);
        }

        PossessedEntityId = entityId;
        // Held in place until the first steer or strike.
        Control(AgentControlMode.Hold, Vector2.Zero, 0, tick);
        return PossessionRejection.None;
    }

    /// <summary>
    /// Walks the unit along <paramref name="heading"/> (ground X, Z); a zero heading stands it still.
    /// The simulation's steer override moves a unit at its own speed, so <paramref name="wantsToRun"/>
    /// has no gait to select there.
    /// </summary>
    public void Steer(Vector2 heading, bool wantsToRun, int tick)
    {
        if (PossessedEntityId == 0)
        {
            return;
        }

        Control(AgentControlMode.Steer, heading, 0, tick);
    }

    /// <summary>Sends the unit at <paramref name="targetEntityId"/> to strike it now.</summary>
    public void AttackNow(int targetEntityId, int tick)
    {
        if (PossessedEntityId == 0)
        {
            return;
        }

        Control(AgentControlMode.AttackNow, Vector2.Zero, targetEntityId, tick);
    }

    /// <summary>Hands the unit back to its AI and starts the cooldown. Does nothing with no unit in hand.</summary>
    public void Release(int tick)
    {
        if (PossessedEntityId == 0)
        {
            return;
        }

        Control(AgentControlMode.None, Vector2.Zero, 0, tick);
        PossessedEntityId = 0;
        _readyAtTick = tick + _cooldownTicks;
    }

    /// <summary>A unit that died in hand is let go, and the cooldown starts.</summary>
    public void Update(int tick)
    {
        if (PossessedEntityId != 0 && !_world.TryGetLiveUnit(PossessedEntityId, out _, out _))
        {
            PossessedEntityId = 0;
            _readyAtTick = tick + _cooldownTicks;
        }
    }

    private void Control(AgentControlMode mode, Vector2 heading, int targetEntityId, int tick) =>
        // The override holds until the Master lets go; in Steer mode the destination carries the heading.
        _world.ControlUnit(PossessedEntityId,
            new AgentControlOverride(_sessionId, mode, heading.X, heading.Y, targetEntityId, int.MaxValue), tick);
}
