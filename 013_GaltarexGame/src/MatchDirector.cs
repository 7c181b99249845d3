/*
 * Runs a local match and serves both as the view state and as the master's verbs. The constructor
 * creates and starts a MatchSession, attaches a MatchMonitor that shares the director's
 * MatchClock, and records the arena and its layout. If any of these steps throws
 * InvalidOperationException or ScenarioFormatException, the message is logged and kept in Failure;
 * while the session is null, every view property returns a neutral value and every verb does
 * nothing. Each Loop pushes the cursor into the match, advances it by the clock's ticks and
 * rebuilds the trap list. The first finished frame settles the pot into Result, and Shutdown
 * writes telemetry and disposes the monitor and the session.
 */
namespace Galtarex.Game;

using System.Linq;

using BrileTec.Simulation.AI;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.World;

using Galtarex.Contracts;

using Galtarex.Match;

using Galtarex.Net;

/// <summary>
/// The running match's front door: owns the <see cref="MatchSession"/>
/// and every player verb the views can invoke. Thin on purpose — the
/// session is the logic, the views draw.
/// </summary>
public sealed class MatchDirector : GolgedarEngine.GameObject, IMatchView, IMasterVerbs
{
    /// <summary>
    /// Rebuilt from the live traps on every Loop and exposed as Traps. It is cleared first, so it
    /// is empty once the session is gone.
    /// </summary>
    private readonly System.Collections.Generic.List<TrapView> _traps = [];

    private MatchSession? _session;
    private MatchMonitor? _monitor;
    /// <summary>
    /// The same clock is passed to MatchMonitor.For, so the monitor and the ticking share one time
    /// source.
    /// </summary>
    private readonly MatchClock _clock = new(MatchSimulation.DefaultTickRate);
    private readonly ScenarioDefinition _scenario;
    /// <summary>
    /// The session itself receives seedOverride, which may be null. This resolved seed is used only
    /// for the telemetry summary.
    /// </summary>
    private readonly ulong _seed;
    private readonly GaltarexTelemetryConfig _telemetry;
    private readonly long _pot;
    /// <summary>
    /// Null until the match settles. Shutdown passes it to WriteSummary either way.
    /// </summary>
    private PrizeBreakdown? _settlement;
    private string? _failure;

    /// <summary>The baked circuit — never null (<see cref="ArenaGeometry.Default"/> stands in when baking failed).</summary>
    public ArenaGeometry Arena { get; private set; } = ArenaGeometry.Default;
    /// <summary>
    /// When true, Escape shuts the match down and loads the "battlefield" room.
    /// </summary>
    private readonly bool _battlefieldLaunched;

    public MatchDirector(
        ScenarioDefinition scenario,
        ulong? seedOverride = null,
        GaltarexTelemetryConfig? telemetry = null,
        long pot = 1000,
        GaltarexSocialConfig? social = null,
        bool battlefieldLaunched = false)
        : base(tag: "")
    {
        Depth = -1000; // Draws first — the match is the screen beneath the HUDs.
        _battlefieldLaunched = battlefieldLaunched;
        _scenario = scenario;
        _seed = seedOverride ?? scenario.Arena.RngSeed;
        _telemetry = telemetry ?? new GaltarexTelemetryConfig();
        _pot = pot;

        try
        {
            // Pilots are always enabled for the local match.
            _session = MatchSession.Create(scenario, seedOverride, social, new GaltarexPilotsConfig { Enabled = true });
            _session.Start();
            _monitor = MatchMonitor.For(_session, _telemetry.HeartbeatSeconds, _clock);
            Arena = _session.World.Arena;
            // A snapshot is built once here, only to capture the arena layout.
            ArenaLayout = _session.Simulation.BuildSnapshot().ArenaLayout;
        }
        catch (System.Exception e) when (e is System.InvalidOperationException or ScenarioFormatException)
        {
            // Start may fail after Create has succeeded, in which case _session is non-null even
            // though Failure is set.
            _failure = e.Message;
            GolgedarEngine.Log.Error($"Match failed to start: {e.Message}");
        }
    }

    public MatchSession? Session => _session;
    public WorldStateSnapshot? Snapshot => _session?.Simulation.LastSnapshot;
    public ArenaLayout? ArenaLayout { get; private set; }

    public int CurrentTick => _session?.CurrentTick ?? 0;
    public bool IsFinished => _session?.IsFinished ?? false;
    public MatchOutcome Outcome => _session?.Outcome ?? MatchOutcome.None;
    public string? Failure => _failure;

    private TransientMessage _lastRejection;
    public string? LastRejection
    {
        get => _lastRejection.Value;
        set => _lastRejection.Set(value);
    }
    public (float X, float Z) Cursor { get; set; }

    public string ScenarioName => _scenario.Name;
    /// <summary>
    /// Returns -1 when there is no session, so views can tell "no match" from wave 0.
    /// </summary>
    public int WaveIndex => _session?.Match.Waves.CurrentWaveIndex ?? -1;
    public int WaveCount => _scenario.Waves.Count;
    public string WaveStateText => _session?.Match.Waves.State.ToString() ?? string.Empty;
    public int MasterUnits => _session?.World.CountLiveMasterUnits() ?? 0;
    public int LiveChallengers => _session?.World.CountLiveChallengers() ?? 0;
    public int LiveBudget => _session?.Match.Triggers.LiveBudget ?? 0;
    public System.Collections.Generic.IReadOnlyList<TrapView> Traps => _traps;
    public int MaxLiveTraps => _session?.Match.Traps.MaxLiveTraps ?? 0;
    /// <summary>
    /// 0 means nothing is possessed; MasterInput uses this to decide whether to steer.
    /// </summary>
    public int PossessedEntityId => _session?.Match.Possession.PossessedEntityId ?? 0;
    /// <summary>
    /// The remaining cooldown is measured from the session's current tick.
    /// </summary>
    public int PossessionCooldownTicks =>
        _session?.Match.Possession.CooldownRemaining(_session.CurrentTick) ?? 0;
    public System.Collections.Generic.IReadOnlyList<string> CreatorSlots =>
        _session?.Match.Triggers.CreatorSlots ?? System.Array.Empty<string>();
    /// <summary>
    /// Shows only the most recent banner, or null when there are none.
    /// </summary>
    public string? Banner =>
        _session is { Match.Banners.Count: > 0 } s ? s.Match.Banners[^1] : null;
    public int LiveBossCreatureId => _session?.Match.Waves.LiveBossCreatureId ?? 0;
    /// <summary>
    /// Only the first trap definition's radius is used, and it is 0 when the scenario has no traps.
    /// </summary>
    public float TrapGhostRadius =>
        _scenario.Traps.Count > 0 ? _scenario.Traps[0].RadiusMeters : 0f;
    public string? StatusLine => null; // the remote view's lifecycle line; the local match has none
    public string SeatClassId => string.Empty; // the local master is the game's own master, not a pilot-bank seat

    /// <summary>
    /// Set once when the match settles.
    /// </summary>
    public Galtarex.Net.MatchEnded? Result { get; private set; }

    // ── Player verbs ────────────────────────────────────────────────

    public void FireTrigger(int slotIndex, float cursorX, float cursorZ)
    {
        if (_session is null)
            return;

        var slots = _session.Match.Triggers.CreatorSlots;
        // For example, index 2 with two slots is rejected with the NoSuchSlot text and no trigger
        // is fired.
        if (slotIndex < 0 || slotIndex >= slots.Count)
        {
            LastRejection = RejectionText.NoSuchSlot(slotIndex);
            return;
        }

        // The placement snapshots the cursor.
        _session.Match.Cursor = (cursorX, cursorZ);
        // The cursor is set just before firing, so the placement uses this call's coordinates
        // rather than the value Loop last pushed.
        var rejection = _session.Match.FireCreatorTrigger(slots[slotIndex], _session.CurrentTick);
        // A successful fire clears any earlier rejection line.
        LastRejection = rejection == TriggerRejection.None ? null : RejectionText.Describe(rejection);
    }

    public void Possess(int entityId)
    {
        if (_session is null)
            return;

        var rejection = _session.Match.TryPossess(entityId, _session.CurrentTick);
        // The cooldown shown in the rejection text is read after the attempt, at the current tick.
        LastRejection = rejection == PossessionRejection.None
            ? null
            : RejectionText.Describe(rejection, PossessionCooldownTicks);
    }

    /// <summary>
    /// Does nothing without a session, as do Steer and AttackNow.
    /// </summary>
    public void Release() => _session?.Match.Possession.Release(_session.CurrentTick);

    public void Steer(float directionX, float directionZ) =>
        _session?.Match.Possession.Steer(new System.Numerics.Vector2(directionX, directionZ), false, _session.CurrentTick);

    public void AttackNow(int targetEntityId) =>
        _session?.Match.Possession.AttackNow(targetEntityId, _session.CurrentTick);

    // ── GameObject ───────────────────────────────────────────────

    public override void Loop()
    {
        // This is checked before the session null check, so Escape still leaves a match that
        // failed to start. The return skips ticking for this frame.
        if (_battlefieldLaunched && Engine.IsKeyPressed(SFML.Window.Keyboard.Key.Escape))
        {
            Shutdown();
            Engine.LoadRoom("battlefield");
            return;
        }

        if (_session is null)
            return;

        // The cursor is pushed into the match before ticking, so placements made during this tick
        // use the current position. The clock turns the frame time into whole 50 Hz ticks, as the
        // server's does.
        _session.Match.Cursor = Cursor;
        _session.Tick(_clock.Advance(Engine.DeltaSeconds));
        RefreshTraps();

        // Because Result is set here, settlement and the end log run only once.
        if (Result is null && _session.IsFinished)
        {
            _settlement = _session.Match.Settle(_pot);
            Result = ToMatchEnded(_settlement, _session.Match.Waves.WavesCleared, Outcome, _session.World.BuildChallengerResults());
            GolgedarEngine.Log.Info($"Match ended: {Outcome}, {_session.Match.Waves.WavesCleared} wave(s) cleared, pot {_settlement.Pot} (balances={_settlement.Balances}).");
        }
    }

    /// <summary>
    /// Match breakdown → the settlement message, joining each award to
    /// its challenger's accounts identity (display name + Golgufus user
    /// id) for the transaction line. The award's own reason rides along.
    /// </summary>
    internal static MatchEnded ToMatchEnded(PrizeBreakdown breakdown, int wavesCleared, MatchOutcome outcome, System.Collections.Generic.IReadOnlyList<ChallengerResult> results)
    {
        // ToDictionary throws ArgumentException if two results share a ChallengerId.
        var bySeat = results.ToDictionary(result => result.ChallengerId);
        var awards = new System.Collections.Generic.List<AwardView>();
        // Awards with no matching result keep their amount and reason but get an empty display
        // name and a null user id.
        awards.AddRange(breakdown.Awards.Select(award => new AwardView
        {
            ChallengerId = award.ChallengerId,
            DisplayName = bySeat.TryGetValue(award.ChallengerId, out var result) ? result.DisplayName : string.Empty,
            GolgufusUserId = bySeat.TryGetValue(award.ChallengerId, out var r) ? r.GolgufusUserId : null,
            Amount = award.Amount,
            Reason = award.Reason,
        }));

        // The outcome is sent as its enum name.
        return new MatchEnded
        {
            Outcome = outcome.ToString(),
            WavesCleared = wavesCleared,
            Pot = breakdown.Pot,
            Awards = awards,
            ReturnedToMaster = breakdown.ReturnedToMaster,
            Burned = breakdown.Burned,
        };
    }

    /// <summary>
    /// Writes the telemetry summary when enabled, then disposes the
    /// monitor and the session.
    /// </summary>
    public void Shutdown()
    {
        // Telemetry is written only when it is enabled and both the monitor and the session still
        // exist.
        if (_monitor is not null && _session is not null && _telemetry.Enabled)
            _monitor.WriteSummary(_telemetry.ResolveDirectory(), _scenario, _seed, _session.World.BuildChallengerResults(), _settlement);
        _monitor?.Dispose();
        _monitor = null;
        _session?.Dispose();
        // Nulling both fields makes later Loop calls and verbs do nothing, and makes a repeat
        // Shutdown skip the summary.
        _session = null;
    }

    public override void Draw()
    {
    }

    private void RefreshTraps()
    {
        _traps.Clear();
        if (_session is null)
            return;

        foreach (var trap in _session.Match.Traps.Live)
        {
            _traps.Add(new TrapView
            {
                Id = trap.Id,
                Kind = trap.Kind,
                X = trap.X,
                Z = trap.Z,
                ArmedAtTick = trap.ArmedAtTick,
                ExpiresAtTick = trap.ExpiresAtTick,
                RadiusMeters = trap.RadiusMeters,
                Telegraph = trap.Telegraph,
            });
        }
    }
}
