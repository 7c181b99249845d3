using System.Diagnostics;
using BrileTec.Simulation;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Snapshot;
using Galtarex.Contracts;
using Galtarex.Match.Pilots;
using Galtarex.Match.Social;

namespace Galtarex.Match;

/// <summary>
/// One session owns one <see cref="MatchSimulation"/>, and EVERY seat is joined into that one
/// simulation — so combat, projectiles, AI and the snapshot digest are processed by
/// one server world, and every watcher's camera sees the actual entities.
///
/// This class is the deterministic SIMULATION half. The renderer, the HUD, the drag deploy and the
/// possession POSSESS_UP overlay live in <c>GaltarexMatchGame</c>, which reads this session's
/// public state. Splitting the two lets CI exercise the match without Stride.
/// </summary>
public sealed class MatchSession : IDisposable
{
    /// <summary>
    /// The port's "Arcturus calibration" step, shared with the mod's tick 0: before the clock
    /// starts, a beat of authority runs no waves and no softlock timer.
    /// </summary>
    public const int SeatingTicks = 10;

    private readonly bool _ownsSimulation;
    private readonly MatchSocialBinding? _social;
    private readonly MatchPilotBinding? _pilots;
    private bool _started;

    /// <summary>
    /// Pilot seats take ids from this base plus their ordinal, so ordinal 0 gets seat 101.
    /// </summary>
    public const int PilotSeatIdBase = 101;

    private MatchSession(ScenarioDefinition scenario, MatchSimulation simulation, bool ownsSimulation,
        GaltarexSocialConfig social, GaltarexPilotsConfig pilots)
    {
        Scenario = scenario;
        Simulation = simulation;
        _ownsSimulation = ownsSimulation;

        // Ambient fairy waves would inject a third faction into a match; the mod disabled them
        // (arcturus-galtarex-gauntlet.js spawnTrappedInvasion returns immediately) and so must
        // we.
        Simulation.SuppressAmbientWaves();

        World = new SimMatchWorld(Simulation, scenario.Arena.ArenaIndex);
        Match = new MatchOrchestrator(scenario, World, masterSessionId: "master");

        // The social worker attaches before the first tick, so its first observation is the
        // world's arrivals (EarapSocialCommandBridge's roster-gap rule). Off by
        // default: the harness owns the simulation's clock and an extra entity in every roster
        // would change every existing golden.
        if (social.Enabled)
        {
            var worker = new RelationshipWorker(
                simulation.Enqueue, simulation.NextCommandId,
                social.CommandLeadTicks, social.MoraleTtlTicks);
            _social = new MatchSocialBinding(Simulation, World.Arena, worker, social.CadenceTicks);
        }

        // Bot pilots. Off by default so no existing golden moves.
        if (pilots.Enabled)
        {
            var spec = scenario.Challengers.BotPilots;
            // Pilots need both the config switch and the scenario's own botPilots block to be
            // enabled; either one alone seats none.
            if (spec is { Enabled: true })
            {
                // When the social binding is off, the worker passed here is null.
                _pilots = new MatchPilotBinding(Simulation, World, Match, worker: _social?.Worker);
            }
        }
    }

    /// <summary>Builds a session over a fresh simulation and matching.</summary>
    public static MatchSession Create(
        ScenarioDefinition scenario,
        ulong? seedOverride = null,
        GaltarexSocialConfig? social = null,
        GaltarexPilotsConfig? pilots = null)
    {
        ArgumentNullException.ThrowIfNull(scenario);
        var simulation = new MatchSimulation(seedOverride ?? scenario.Arena.RngSeed, true);
        if (!simulation.ContentLoaded)
        {
            // The simulation is disposed before throwing because no session exists yet to own it.
            simulation.Dispose();
            throw new InvalidOperationException(
                $"Aldeto Phase1 content failed to load: {simulation.ContentMessage}");
        }

        // A creature id unknown to this session's loaded data spawns nothing at all;
        // catching it here turns a silently empty match into an immediate, legible error.
        var unknown = FindUnknownCreatures(scenario, simulation);
        // The helper never returns null; the pattern only checks for a non-empty list.
        if (unknown is { Count: > 0 })
        {
            simulation.Dispose();
            throw new InvalidOperationException(
                $"Scenario '{scenario.Name}' names creature id(s) that do not exist in " +
                $"GameData/Phase1/creatures.json: {string.Join(", ", unknown)}. " +
                "Fix the ids — an unknown one spawns nothing.");
        }

        var unknownClasses = FindUnknownPilotClasses(scenario, simulation);
        if (unknownClasses is { Count: > 0 })
        {
            simulation.Dispose();
            throw new InvalidOperationException(
                $"Scenario '{scenario.Name}' names pilot class(es) that do not exist in " +
                $"GameData/Phase1/classes.json: {string.Join(", ", unknownClasses)}. " +
                $"Available: {string.Join(", ", simulation.AvailableClasses)}.");
        }

        return new MatchSession(
            scenario, simulation, ownsSimulation: true,
            social ?? new GaltarexSocialConfig(), pilots ?? new GaltarexPilotsConfig());
    }

    /// <summary>
    /// Ids the scenario references that this data set does not know.
    /// </summary>
    private static List<string>? FindUnknownCreatures(ScenarioDefinition scenario, MatchSimulation simulation)
    {
        var unknown = new List<string>();
        foreach (var unit in scenario.Units)
            if (!simulation.TryGetCreature(unit.CreatureId, out _)) unknown.Add($"{unit.CreatureId} (unit '{unit.Key}')");
        // The bot creature is only checked when bots will actually be seated.
        if (scenario.Challengers.FillWithBots && !simulation.TryGetCreature(scenario.Challengers.BotCreatureId, out _))
            unknown.Add($"{scenario.Challengers.BotCreatureId} (challengers.botCreatureId)");
        return unknown;
    }

    /// <summary>
    /// Every class id a seat names that this data set does not know — a match where a bot silently
    /// falls back to no action is worse than a refusal to start. (pilot-matches.ts:6011.)
    /// </summary>
    private static List<string>? FindUnknownPilotClasses(ScenarioDefinition scenario, MatchSimulation simulation)
    {
        var unknown = new List<string>();
        void Check(string classId, string where)
        {
            // An empty class id is not an error. SeatPilot resolves it to an available class in
            // rotation.
            if (classId.Length > 0 && !simulation.TryDescribeClassKit(classId, out _))
                unknown.Add($"{classId} ({where})");
        }

        var spec = scenario.Challengers.BotPilots;
        // When pilots are disabled, class ids are never used, so none are checked.
        if (spec is not { Enabled: true }) return unknown;

        Check(spec.Defaults.ClassId, "botPilots.defaults");
        for (int i = 0; i < spec.Seats.Count; i++)
        {
            var seat = spec.Seats[i];
            if (seat != null) Check(seat.ClassId, $"botPilots.seats[{i}]");
        }
        return unknown;
    }

    /// <summary>
    /// Builds a session over a simulation the caller already owns (e.g. one that just forged a
    /// character through the mod's full flow). The session then does NOT dispose it — the caller's
    /// flow owns that simulation's lifetime, exactly as <c>HeroForgeFlowHarness</c> borrows the
    /// <c>HeroForgeHarness</c>' one.
    /// </summary>
    public static MatchSession CreateOver(
        ScenarioDefinition scenario,
        MatchSimulation simulation,
        GaltarexSocialConfig? social = null,
        GaltarexPilotsConfig? pilots = null)
    {
        ArgumentNullException.ThrowIfNull(scenario);
        ArgumentNullException.ThrowIfNull(simulation);
        return new MatchSession(scenario, simulation, ownsSimulation: false,
            social ?? new GaltarexSocialConfig(), pilots ?? new GaltarexPilotsConfig());
    }

    public ScenarioDefinition Scenario { get; }
    public MatchSimulation Simulation { get; }
    public SimMatchWorld World { get; }
    public MatchOrchestrator Match { get; }

    public MatchOutcome Outcome => Match.Outcome;

    public bool IsFinished => Match.IsFinished;

    public int CurrentTick => Simulation.CurrentTick;

    /// <summary>
    /// Starts the simulation clock and joins every human seat. Bot seats are created automatically
    /// when the scenario asks for it and fewer humans arrived.
    /// </summary>
    public void Start(IReadOnlyList<(int SeatId, string DisplayName)>? humanSeats = null)
    {
        Start((humanSeats ?? Array.Empty<(int, string)>())
            .Select(seat => (seat.SeatId, seat.DisplayName, (string?)null, string.Empty))
            .ToArray());
    }

    /// <summary>
    /// Joins human seats under their GOLGUFUS identity. The fourth element names
    /// which kind (<c>ChallengerIdentity.Kind*</c>) the user id came from.
    /// </summary>
    public void Start(IReadOnlyList<(int SeatId, string DisplayName, string? GolgufusUserId, string IdentityKind)> humanSeats,
        int firstBotOrdinal = 0)
    {
        // A second Start does nothing; seats are joined only once.
        if (_started) return;
        _started = true;

        int joined = 0;
        foreach (var (seatId, name, userId, identityKind) in humanSeats)
        {
            // Humans beyond the scenario's slot count are dropped in list order.
            if (joined >= Scenario.Challengers.Slots) break;
            World.SeatPlayer(seatId, name, userId, identityKind);
            joined++;
        }

        if (Scenario.Challengers.FillWithBots)
        {
            // Bots fill only the remaining slots, starting at the ordinal after the last human, or at
            // firstBotOrdinal when the seats before it (a seat plan's open seats) stay empty.
            for (int ordinal = Math.Max(joined, firstBotOrdinal); ordinal < Scenario.Challengers.Slots; ordinal++)
            {
                if (_pilots != null)
                {
                    SeatPilot(ordinal);
                }
                else
                {
                    World.SeatBot(Scenario.Challengers.BotCreatureId, ordinal, Simulation.CurrentTick);
                }
            }
        }

        // The seating beat: ten ticks of authority before any wave exists.
        // Foreign creatures are swept inside the beat because a slot the mod "displaces" before
        // the clock starts has no victim to roll against.
        for (int i = 0; i < SeatingTicks; i++)
        {
            Simulation.Step(ticks: 1);
            ForeignCreaturesRemoved += Simulation.SweepForeignCreatures(World.Arena);
            World.AdoptBotSeats();
        }

        // The match starts on the tick after the seating beat, so the first wave sees every seat
        // already adopted.
        Match.Start(Simulation.CurrentTick);
    }

    private void SeatPilot(int ordinal)
    {
        var spec = Scenario.Challengers.BotPilots;
        var seat = spec.SeatFor(ordinal);
        var classId = seat.ClassId;
        if (classId.Length == 0)
        {
            var classes = Simulation.AvailableClasses;
            // Rotates through the available classes by ordinal. If there are 3 classes, ordinal 4
            // gets classes[1]. With no classes at all the id stays empty.
            classId = classes.Count > 0 ? classes[ordinal % classes.Count] : string.Empty;
        }

        int seatId = PilotSeatIdBase + ordinal;
        World.SeatPilot(seatId, $"Bot-{ordinal + 1} ({classId})");
        World.IssueSelectClass(seatId, classId);

        // If the class kit cannot be described, the seat is still created but no pilot drives it.
        if (Simulation.TryDescribeClassKit(classId, out var kit))
        {
            _pilots!.RegisterSeat(seatId, kit, PilotDifficulty.FromName(seat.Difficulty));
        }
    }

    public event Action<int, long>? TickCompleted;

    /// <summary>
    /// Advances the match by one tick (or several for catch-up). Admission and
    /// de-spawn sweep foreign creatures first — referee duties outside the mod's claim.
    /// </summary>
    public void Tick(int ticks = 1)
    {
        for (int i = 0; i < ticks; i++)
        {
            // The handler is read once per tick, so an unsubscribe during the tick cannot split
            // the timing from the report.
            var handler = TickCompleted;
            // The stopwatch is only read when someone is listening.
            long started = handler == null ? 0 : Stopwatch.GetTimestamp();

            Simulation.Step(ticks: 1);
            ForeignCreaturesRemoved += Simulation.SweepForeignCreatures(World.Arena);
            // MUST run right after the sweep and BEFORE the match steps: AdoptBotSeats recognises a
            // bot's own unit by its recorded trainer. If the match ticked first, recruiting
            // (arcturus-galtarex-gauntlet.js:1212) would run ahead of this recognition, find no
            // trainer, deem the unit foreign, and kill it — and its slot with it.
            World.AdoptBotSeats();

            Match.Update(Simulation.CurrentTick);
            // Pilots run before the social binding, and both see the state after the match has
            // updated.
            _pilots?.OnTickCompleted(Simulation.CurrentTick);
            _social?.OnTickCompleted(Simulation.CurrentTick);

            if (handler is not null)
            {
                long elapsed = Stopwatch.GetTimestamp() - started;
                handler(Simulation.CurrentTick, elapsed);
            }
        }
    }

    /// <summary>How many foreign creatures the sweep has removed this match.</summary>
    public int ForeignCreaturesRemoved { get; private set; }

    /// <summary>Relationship COMMAND_V2 packets this session's social binding has published.</summary>
    public int SocialCommandsPublished => _social?.Worker.PublishedCommandCount ?? 0;

    /// <summary>Entities this session's social binding is tracking (Guardian, slots, units).</summary>
    public int SocialTrackedEntities => _social?.Worker.TrackedEntityCount ?? 0;

    /// <summary>Line commands the bot pilots have issued so far.</summary>
    public int PilotCommandsIssued => _pilots?.CommandsIssued ?? 0;

    /// <summary>How many bot pilots the session is running, or zero when pilots are off.</summary>
    public int PilotSeatCount => _pilots?.SeatCount ?? 0;

    public MatchPilotBinding? Pilots => _pilots;

    /// <summary>Ticks until the match reaches a terminal outcome, capped at <paramref name="maxTicks"/>.</summary>
    public MatchOutcome Run(int maxTicks)
    {
        // The loop stops early once the match finishes, so it never ticks past a terminal outcome.
        for (int i = 0; i < maxTicks && !IsFinished; i++)
        {
            Tick(1);
        }

        return Outcome;
    }

    /// <summary>Aborts without deciding a winner (master left — galtarex-master.js:704).</summary>
    public void Abort() => Match.Abort(Simulation.CurrentTick);

    public void Dispose()
    {
        _social?.Dispose();
        // The world is detached before the simulation is disposed; a borrowed simulation is left
        // running for its owner.
        World.Detach();
        if (_ownsSimulation) Simulation.Dispose();
    }
}
