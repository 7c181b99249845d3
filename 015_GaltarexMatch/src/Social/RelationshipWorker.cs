using RelationshipEngine.Core;
using RelationshipEngine.Social;
using BrileTec.Simulation.Input;

namespace Galtarex.Match.Social;

/// <summary>
/// Feeds one match's observed combat into the relationship engine and emits morale commands on
/// its Pump cadence: observe, step, apply.
/// </summary>
/// <remarks>
/// Player team facts live here (in-match knowledge), never in the engine's durable memory.
/// </remarks>
public sealed class RelationshipWorker : IDisposable
{
    // One engine step per pump.
    private static readonly TimeSpan AdvanceStep = TimeSpan.FromMilliseconds(100);
    private readonly Action<ICommand> _publish; // command-enqueue callback
    private readonly Func<int> _nextCommandId;
    private readonly int _commandLeadTicks;
    private readonly int _moraleTtlTicks;
    private readonly SocialRelationshipEngine _engine = new(SocialRelationshipEnginePresets.CreateServerWave());
    private readonly Dictionary<int, int> _teams = new();
    private readonly Dictionary<int, int> _lastAttacker = new();
    private readonly HashSet<int> _players = new();
    private readonly List<int> _emitScratch = new(64);

    public RelationshipWorker(
        Action<ICommand> publish,
        Func<int> nextCommandId,
        int commandLeadTicks = 2,
        int moraleTtlTicks = 25)
    {
        _publish = publish ?? throw new ArgumentNullException(nameof(publish));
        _nextCommandId = nextCommandId ?? throw new ArgumentNullException(nameof(nextCommandId));
        // Floored at 1, so a command never applies on the tick it is published.
        _commandLeadTicks = Math.Max(1, commandLeadTicks);
        _moraleTtlTicks = Math.Max(2, moraleTtlTicks);
    }

    public int PublishedCommandCount { get; private set; }
    public int TrackedEntityCount { get => _teams.Count; }

    /// <summary>
    /// Registers an entity once and seeds its relationships: trust toward its own team,
    /// uncertainty toward the other.
    /// </summary>
    public void ObserveSpawn(int entityId, int teamId, bool isPlayer = false)
    {
        // A duplicate spawn is ignored here, so relationships are seeded once per entity.
        if (!_teams.TryAdd(entityId, teamId))
        {
            return; // already known (re-activation flickers in the snapshot are not re-reveals)
        }

        if (isPlayer)
        {
            _players.Add(entityId);
        }

        // Seeds both directions against every tracked entity, so the nth entity defines 2(n-1)
        // relationships.
        foreach (var (otherId, otherTeam) in _teams)
        {
            if (otherId == entityId)
            {
                continue;
            }

            var constructed = otherTeam == teamId
                ? RelationshipStateType.Trusted    // allies construct trust
                : RelationshipStateType.Uncertain; // threats are not yet known (never "Hostile"
                                                   // as a guessed fact — hostility is learned)
            _engine.DefineRelationship((ulong)entityId, (ulong)otherId, constructed);
            _engine.DefineRelationship((ulong)otherId, (ulong)entityId, constructed);
        }
    }

    /// <summary>
    /// Drops the left entity from worker state entirely — despawn is not death.
    /// </summary>
    public void ObserveDespawn(int entityId)
    {
        // An unknown id is a no-op, so a late despawn after a death does nothing.
        if (!_teams.Remove(entityId))
        {
            return;
        }

        _players.Remove(entityId);
        _lastAttacker.Remove(entityId);
        _engine.RemoveEntity((ulong)entityId);
    }

    /// <summary>The engine's behavior hint for a pair — false while either side is unknown.</summary>
    public bool TryGetHint(int selfId, int otherId, out RelationshipBehaviorHint hint)
    {
        hint = default;
        return _teams.ContainsKey(selfId) && _teams.ContainsKey(otherId)
               && _engine.TryCalculateHint((ulong)selfId, (ulong)otherId, default, out hint);
    }

    public void ObserveDamage(int attackerId, int victimId, float amount, float victimMaxHealth)
    {
        // Self-damage is ignored.
        if (!_teams.ContainsKey(attackerId) || !_teams.ContainsKey(victimId) || attackerId == victimId)
        {
            return; // unknown entity (stale id) is not a fact
        }

        // For example, 30 damage against 120 max health gives 25.
        var severity = victimMaxHealth > 0f ? (amount / victimMaxHealth) * 100f : amount; // 0..100 scale
        _engine.RecordSignal(new AttackSignal((ulong)attackerId, (ulong)victimId, severity));
        // Only the most recent attacker is kept; each hit overwrites the last.
        _lastAttacker[victimId] = attackerId;
    }

    public void ObserveDeath(int killerId, int victimId)
    {
        if (!_teams.ContainsKey(victimId))
        {
            return;
        }

        // With no known killer, no death signal is recorded, but the victim is still dropped.
        if (killerId != 0 && _teams.ContainsKey(killerId))
        {
            _engine.RecordSignal(new DeathSignal((ulong)killerId, (ulong)victimId, cause: "combat"));
        }

        // Mark the victim dead before it is dropped.
        _engine.UpdateEntityStatus((ulong)victimId, StatusTag.Dead);

        // Drop the victim from the worker's state and the engine's; the surviving side already
        // learned the death fact.
        _teams.Remove(victimId);
        _players.Remove(victimId);
        _lastAttacker.Remove(victimId);
        _engine.RemoveEntity((ulong)victimId);
    }

    /// <summary>
    /// One cadence step: advance the engine, then, in id order, emit a morale override for each
    /// non-player toward its last attacker. Commands apply at currentTick + lead and expire after
    /// the morale TTL.
    /// </summary>
    public void Pump(int currentTick)
    {
        // The engine is not advanced while nothing is tracked.
        if (_teams.Count == 0) // nothing to step yet
        {
            return;
        }

        // Each pump advances the engine by a fixed 100 ms, whatever number of ticks has passed.
        _engine.Advance(AdvanceStep);
        _emitScratch.Clear();
        _emitScratch.AddRange(_teams.Keys);
        _emitScratch.Sort(); // stable emission order: command-log fixtures must not depend on hash order
        foreach (var entityId in _emitScratch)
        {
            if (_players.Contains(entityId))
            {
                continue; // the player steers themselves — a morale push over their intent is hostile UX
            }
            // An attacker that has since died or left gives no command. Its stale entry is
            // skipped, not cleared.
            if (!_lastAttacker.TryGetValue(entityId, out var attackerId) || !_teams.ContainsKey(attackerId))
            {
                continue;
            }

            // Morale rises with confidence and falls with avoidance; an attack target is set only
            // when the hint says to attack and the attacker is not a player.
            if (!_engine.TryCalculateHint((ulong)entityId, (ulong)attackerId, default, out var hint))
            {
                continue;
            }

            // 1.0 maps to 256 and the range 0.5..1.5 maps to 128..384. For example, confidence 0.8
            // and avoidance 0.2 give 1.3, which becomes 333.
            var morale = (ushort)Math.Clamp((int)MathF.Round(Math.Clamp(1f + 0.5f * (hint.Confidence - hint.Avoidance), 0.5f, 1.5f) * 256f), 128, 384);
            // A target of 0 means no attack target.
            var attack = hint.ShouldAttack(0.55f) && !_players.Contains(attackerId) ? attackerId : 0;
            // For example, at tick 100 with lead 2 and TTL 25, the command applies at 102 and
            // expires at 127.
            _publish(new SetAgentMoraleCommand(
                currentTick + _commandLeadTicks,
                entityId,
                morale,
                attack,
                currentTick + _commandLeadTicks + _moraleTtlTicks,
                _nextCommandId()));
            PublishedCommandCount++;
        }
    }

    public void Dispose() => _engine.Dispose();
}
