using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// Runs the authored waves: spawn a wave at its spawn points, watch it, clear it, wait out its breather,
/// and move on. The match ends on a wiped party (a loss) or on the last wave cleared (a win).
///
/// The runner owns no world and no rules; it is told what to do and reports through events.
/// </summary>
public sealed class WaveRunner
{
    /// <summary>
    /// Ticks a wave's units are given before they count. A unit spawned this tick is not yet in the
    /// world, so a wave must not read as cleared the instant it is placed.
    /// </summary>
    public const int SpawnSettleTicks = 4;

    private readonly ScenarioDefinition _scenario;
    private readonly IMatchWorld _world;
    private readonly List<ScenarioWave> _waves;

    private int _spawnedAtTick;
    private int _breatherEndsAtTick;

    public WaveRunner(ScenarioDefinition scenario, IMatchWorld world)
    {
        _scenario = scenario ?? throw new ArgumentNullException(nameof(scenario));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        // The list order drives the sequence. CurrentWaveIndex and the events report each wave's
        // authored Index, which can differ from its position.
        _waves = scenario.Waves.ToList();
    }

    /// <summary>A wave was sent; carries its index.</summary>
    public event Action<int>? WaveStarted;

    /// <summary>A wave was cleared; carries its index.</summary>
    public event Action<int>? WaveCleared;

    /// <summary>The match is over.</summary>
    public event Action<MatchOutcome>? Finished;

    public WaveRunnerState State { get; private set; }
    public MatchOutcome Outcome { get; private set; }

    /// <summary>The live wave's authored index, or -1 when no wave has been sent.</summary>
    public int CurrentWaveIndex => _waveCursor is >= 0 && _waveCursor < _waves.Count ? _waves[_waveCursor].Index : -1;

    public int WavesCleared { get; private set; }
    public int WaveCount => _waves.Count;

    /// <summary>The effective creature id of the live wave's boss, or 0 when this wave has none. Lets a
    /// presentation detect a boss death without reading back into its own tracker state.</summary>
    public int LiveBossCreatureId { get; private set; }

    private int _waveCursor = -1;

    public void Start(int tick)
    {
        // Later calls are ignored, so a started match cannot be restarted.
        if (State != WaveRunnerState.NotStarted)
        {
            return;
        }

        if (_waves.Count == 0)
        {
            // A scenario the validator would reject, but never trust it. An empty scenario is not a
            // match, it is a small win, and it says so rather than spawning nothing forever.
            State = WaveRunnerState.Finished;
            Outcome = MatchOutcome.ChallengersWon;
            Finished?.Invoke(Outcome);
            return;
        }

        BeginWave(0, tick);
    }

    /// <summary>Advances the state machine. Call once per tick, after the tick's events are observed.</summary>
    public void Update(int tick)
    {
        switch (State)
        {
            case WaveRunnerState.Fighting:
                // The wipe is checked before the settle window and the clear, so a party wiped on
                // the tick the last enemy dies still loses.
                if (_world.CountLiveChallengers() <= 0)
                {
                    // Lost regardless of what else is happening.
                    End(MatchOutcome.MasterWon);
                    return;
                }

                // For example, a wave sent at tick 100 is first checked for a clear at tick 104.
                if (tick - _spawnedAtTick < SpawnSettleTicks)
                {
                    return;                      // not yet: the wave is not here yet
                }

                if (_world.CountLiveMasterUnits() > 0)
                {
                    return;
                }

                WavesCleared++;
                LiveBossCreatureId = 0;
                WaveCleared?.Invoke(_waves[_waveCursor].Index);

                // The last wave cleared is the win.
                if (_waveCursor + 1 >= _waves.Count)
                {
                    End(MatchOutcome.ChallengersWon);
                    return;
                }

                State = WaveRunnerState.Breather;
                // The breather length comes from the wave just cleared, not the next one. With
                // zero seconds, the next wave starts on the following Update.
                _breatherEndsAtTick = tick + MatchClock.SecondsToTicks(_waves[_waveCursor].BreatherSeconds, _world.TickRate);
                return;

            case WaveRunnerState.Breather:
                if (_world.CountLiveChallengers() <= 0)
                {
                    End(MatchOutcome.MasterWon);
                    return;
                }

                if (tick >= _breatherEndsAtTick)
                {
                    BeginWave(_waveCursor + 1, tick);
                }

                return;
        }
    }

    /// <summary>Ends the match as abandoned, so a closed window cannot strand it.</summary>
    public void Abort()
    {
        // Finished is raised at most once. Every path to it sets State to Finished first, and
        // Start, Update and Abort all do nothing after that.
        if (State != WaveRunnerState.Finished)
        {
            End(MatchOutcome.Abandoned);
        }
    }

    private void BeginWave(int cursor, int tick)
    {
        _waveCursor = cursor;
        var wave = _waves[cursor];
        State = WaveRunnerState.Fighting;
        // The settle window counts from the tick the wave was sent.
        _spawnedAtTick = tick;

        foreach (var set in wave.Spawns)
        {
            SpawnSet(set, tick);
        }

        // Reset before the lookup, so a wave whose boss is missing from the catalogue reports 0.
        LiveBossCreatureId = 0;
        if (!string.IsNullOrWhiteSpace(wave.BossUnit))
        {
            var boss = _scenario.FindUnit(wave.BossUnit);
            if (boss is not null)
            {
                LiveBossCreatureId = boss.CreatureId;
                // The boss always appears at the arena centre, whatever the wave's own spawn
                // points.
                var at = SpawnPointResolver.ResolveAnchor(ResolvePlacement("region:center"), _world.Arena, cursor: null);
                _world.SpawnCreature(boss.CreatureId, at.X, at.Y, teamId: SimMatchWorld.MasterTeam, tick);
            }
        }

        WaveStarted?.Invoke(wave.Index);
    }

    private void SpawnSet(ScenarioSpawn spawn, int tick)
    {
        var unit = _scenario.FindUnit(spawn.Unit);
        if (unit is null)
        {
            // An unknown unit is skipped, not fatal. A wave whose sets all fail can still read as
            // cleared once the settle window passes.
            return;
        }

        var at = ResolvePlacement(spawn.At);
        for (var member = 0; member < spawn.Count; member++)
        {
            var pos = SpawnPointResolver.ResolveMember(at, _world.Arena, member, spawn.Count, cursor: null);
            _world.SpawnCreature(unit.CreatureId, pos.X, pos.Y, teamId: SimMatchWorld.MasterTeam, tick);
        }
    }

    private static PlacementRef ResolvePlacement(string expression)
        => PlacementRef.TryParse(expression, out var placement, out _) ? placement : PlacementRef.AtRegion("center");

    private void End(MatchOutcome outcome)
    {
        State = WaveRunnerState.Finished;
        Outcome = outcome;
        LiveBossCreatureId = 0;
        Finished?.Invoke(outcome);
    }
}
