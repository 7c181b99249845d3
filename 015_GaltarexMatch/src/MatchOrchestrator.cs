using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// Wires one match's traps, triggers, waves, possession and budget together and ticks them as a
/// single unit. This is the object the presenter holds; everything else here is independently
/// testable, but a match always runs all of it.
/// </summary>
public sealed class MatchOrchestrator
{
    public const int BannerHistory = 8;

    private readonly IMatchWorld _world;
    private readonly List<string> _banners = new();

    public MatchOrchestrator(ScenarioDefinition scenario, IMatchWorld world, string masterSessionId = "master")
    {
        Scenario = scenario ?? throw new ArgumentNullException(nameof(scenario));
        _world = world ?? throw new ArgumentNullException(nameof(world));

        // Traps are built first because the trigger engine takes them as a constructor argument.
        Traps = new TrapRunner(world, scenario.Budgets.MaxLiveTraps);
        Triggers = new TriggerEngine(scenario, world, Traps);
        Waves = new WaveRunner(scenario, world);
        Possession = new PossessionService(world, masterSessionId, 15f);

        Triggers.Banner += RecordBanner;
        Waves.WaveStarted += OnWaveStarted;
        Waves.WaveCleared += OnWaveCleared;
        Waves.Finished += OnFinished;
    }

    public ScenarioDefinition Scenario { get; }
    public WaveRunner Waves { get; }
    public TriggerEngine Triggers { get; }
    public TrapRunner Traps { get; }
    public PossessionService Possession { get; }

    public int StartedAtTick { get; private set; } = -1;
    public int FinishedAtTick { get; private set; } = -1;
    public MatchOutcome Outcome => Waves.Outcome;
    public bool IsFinished => Waves.State == WaveRunnerState.Finished;

    /// <summary>The last few banners, oldest first, bounded so a chatty match cannot grow forever.</summary>
    public IReadOnlyList<string> Banners => _banners;

    /// <summary>Where the master's cursor is (xz ground), or null. Used only to place live spawns.</summary>
    public (float X, float Z)? Cursor { get; set; }

    /// <summary>Starts the match: first wave pacing, the TOP_OF_MATCH trigger, the live budget.</summary>
    public void Start(int tick)
    {
        // A second Start does nothing, so the start tick, the budget and the start trigger happen
        // only once.
        if (StartedAtTick >= 0) return;
        StartedAtTick = tick;
        // The budget is filled before the start trigger fires, so authored actions on that trigger
        // can spend it.
        Triggers.RefillLiveBudget();
        Triggers.FireAuthored(TriggerEventRef.Start, tick);
        Waves.Start(tick);
    }

    /// <summary>One gameplay tick. Nothing happens before <see cref="Start"/> is called.</summary>
    public void Update(int tick)
    {
        // Traps update before waves, so a trap resolves against this tick's creatures before the
        // wave state is judged.
        if (StartedAtTick < 0 || IsFinished) return;
        Traps.Update(tick);
        Waves.Update(tick);
        Possession.Update(tick);
    }

    /// <summary>The master's own hand. Rejected once the match has finished.</summary>
    public TriggerRejection FireCreatorTrigger(string slot, int tick) =>
        IsFinished ? TriggerRejection.MatchFinished : Triggers.FireCreator(slot, tick, Cursor);

    /// <summary>Possessing the live Guardian is allowed and is the point of the exception.</summary>
    public PossessionRejection TryPossess(int agentEntityId, int tick) =>
        IsFinished
            ? PossessionRejection.NoSuchUnit
            : Possession.TryPossess(agentEntityId, tick, Waves.LiveBossCreatureId);

    /// <summary>Stops everything without deciding an outcome. Used if the master session ends.</summary>
    public void Abort(int tick)
    {
        // FinishedAtTick is set here as well as in OnFinished, in case Waves.Abort does not raise
        // Finished.
        if (IsFinished) return;
        FinishedAtTick = tick;
        Waves.Abort();
    }

    /// <summary>Settles the prize once the outcome is known. Pure arithmetic.</summary>
    public PrizeBreakdown Settle(long pot) =>
        PrizeCalculator.Compute(pot, Outcome, Scenario.PrizePolicy, _world.BuildChallengerResults());

    private void OnWaveStarted(int waveIndex)
    {
        // A fresh wave is a fresh budget — the two have the same shape.
        Triggers.RefillLiveBudget();
        // waveIndex is zero-based, so index 0 is shown as "Wave 1".
        RecordBanner($"Wave {waveIndex + 1} of {Waves.WaveCount}");
    }

    private void OnWaveCleared(int waveIndex)
    {
        RecordBanner($"Wave {waveIndex + 1} cleared");
        Triggers.FireAuthored(TriggerEventRef.WaveCleared(waveIndex), _world.CurrentTick);
    }

    private void OnFinished(MatchOutcome outcome)
    {
        FinishedAtTick = _world.CurrentTick;
        Possession.Release(_world.CurrentTick);
        // Possession is released and traps are cleared so that nothing acts after the outcome is
        // decided.
        Traps.Clear();
        RecordBanner(outcome switch
        {
            MatchOutcome.ChallengersWon => "Challengers cleared the gauntlet.",
            MatchOutcome.MasterWon => "The gauntlet holds.",
            _ => "Match aborted.",
        });
    }

    private void RecordBanner(string message)
    {
        _banners.Add(message);
        // Drops the oldest banner, so at most BannerHistory (8) are kept.
        if (_banners.Count > BannerHistory) _banners.RemoveAt(0);
    }
}
