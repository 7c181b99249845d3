using BrileTec.Simulation.Snapshot;

namespace Galtarex.Match.Social;

/// <summary>
/// Subscribes <see cref="RelationshipWorker"/> to one match's snapshots and damage events.
/// Team-based shorthand: players and scenario allies share team 0, bosses and minions share
/// team 1. This is the match binding, kept out of the worker.
/// </summary>
public sealed class MatchSocialBinding : IDisposable
{
    public const int DefaultCadenceTicks = 5; // 20 Hz at the 100 Hz match tick

    /// <summary>
    /// Lets entities slightly past the arena bounds still count as present.
    /// </summary>
    private const float TeamMargin = 6f;

    private readonly MatchSimulation _simulation;
    private readonly ArenaGeometry _arena;
    private readonly RelationshipWorker _worker;
    private readonly int _cadenceTicks;
    private readonly HashSet<int> _known = new();
    private readonly HashSet<int> _seenScratch = new();
    private readonly List<int> _departedScratch = new();
    private readonly Dictionary<int, float> _maxHealth = new();

    public MatchSocialBinding(MatchSimulation simulation, ArenaGeometry arena, RelationshipWorker worker, int cadenceTicks = DefaultCadenceTicks)
    {
        _simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));
        _arena = arena;
        _worker = worker ?? throw new ArgumentNullException(nameof(worker));
        // Floored at 1 because the cadence is used as a modulus below.
        _cadenceTicks = Math.Max(1, cadenceTicks);
        _simulation.SnapshotGenerated += OnSnapshot;
        _simulation.DamageDealt += OnDamageDealt;
        _simulation.EntityDied += OnEntityDied;
    }

    public RelationshipWorker Worker => _worker;

    /// <summary>Advances the worker on cadence — ticks are 100 Hz, the worker's step is 20 Hz.</summary>
    public void OnTickCompleted(int tick)
    {
        // This pumps on tick 0 and every multiple of the cadence.
        if (tick % _cadenceTicks == 0)
        {
            _worker.Pump(tick);
        }
    }

    private void OnSnapshot(WorldStateSnapshot snapshot)
    {
        _seenScratch.Clear();

        // Only living entities inside the arena (with a margin) take part; one that is no longer
        // seen there is treated as despawned.
        foreach (var p in snapshot.Players)
        {
            if (p.IsAlive && _arena.Contains(p.X, p.Y, TeamMargin))
            {
                _seenScratch.Add(p.PlayerId);
                // Refreshed on every snapshot, so damage severity follows the current max health.
                _maxHealth[p.PlayerId] = p.MaxHealth;
                // Only a first sighting is a spawn. An entity that left and returns is seeded
                // again from scratch.
                if (_known.Add(p.PlayerId))
                {
                    _worker.ObserveSpawn(p.PlayerId, teamId: SimMatchWorld.ChallengerTeam, isPlayer: true);
                }
            }
        }

        foreach (var a in snapshot.Agents)
        {
            // Match agents are teamed 0 (the named challenger) or 1 (the waves and the
            // boss); agents of other teams stay out here.
            if (a.IsAlive && IsMatchTeam(a.TeamId) && _arena.Contains(a.X, a.Z, TeamMargin))
            {
                _seenScratch.Add(a.EntityId);
                _maxHealth[a.EntityId] = a.MaxHealth;
                if (_known.Add(a.EntityId))
                {
                    _worker.ObserveSpawn(a.EntityId, a.TeamId, isPlayer: false);
                }
            }
        }

        // Departures are collected first because _known cannot change while it is being
        // enumerated.
        _departedScratch.Clear();
        foreach (var id in _known)
        {
            if (!_seenScratch.Contains(id))
            {
                _departedScratch.Add(id);
            }
        }
        foreach (var id in _departedScratch)
        {
            _known.Remove(id);
            _maxHealth.Remove(id);
            _worker.ObserveDespawn(id);
        }
    }

    private static bool IsMatchTeam(int teamId) => teamId is SimMatchWorld.ChallengerTeam or SimMatchWorld.MasterTeam;

    private void OnDamageDealt(int targetId, int sourceId, float amount, bool wasCritical)
    {
        if (!_known.Contains(sourceId) || !_known.Contains(targetId))
        {
            return; // entities outside the match team graph
        }

        // An unknown max health gives 0, and the worker then uses the raw amount as severity.
        _worker.ObserveDamage(sourceId, targetId, amount, _maxHealth.GetValueOrDefault(targetId));
    }

    private void OnEntityDied(int deadEntityId, int killerEntityId)
    {
        if (!_known.Contains(deadEntityId))
        {
            return;
        }

        // A killer outside the graph is passed as 0, which the worker treats as no killer.
        _worker.ObserveDeath(_known.Contains(killerEntityId) ? killerEntityId : 0, deadEntityId);
        // Removed here so the next snapshot does not also report this entity as a despawn.
        _known.Remove(deadEntityId);
        _maxHealth.Remove(deadEntityId);
    }

    public void Dispose()
    {
        // Unsubscribed before the worker is disposed, so no late event reaches a disposed engine.
        _simulation.SnapshotGenerated -= OnSnapshot;
        _simulation.DamageDealt -= OnDamageDealt;
        _simulation.EntityDied -= OnEntityDied;
        _worker.Dispose();
    }
}
