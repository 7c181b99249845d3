/*
 * Drives whole tutorial matches through MatchSession with a fixed seed. It checks that runs are
 * deterministic, that creator triggers spend the live budget, and that possession works along with
 * its cooldown. It also checks the monitor's JSON summary and the optional social and pilot
 * workers. Each test creates its own session with MatchSession.Create and calls Start before any
 * Tick or Run, passing the human seats as (id, name) pairs or none. It reads results through
 * session.Match, session.World and session.Simulation, and disposes the session with using.
 */
using System.Numerics;
using System.Text.Json;
using Galtarex.Contracts;

// One simulation at a time: the simulation's catalogs and loggers are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Galtarex.Match.Tests;

public sealed class MatchSessionTests
{
    /// <summary>
    /// Every test uses this seed so the determinism test can compare two complete runs value by
    /// value.
    /// </summary>
    private const ulong Seed = 7;

    /// <summary>The shipped tutorial: two recruit waves, a 2-point recruit and spikes on creator slots, 4 live points.</summary>
    private static ScenarioDefinition Tutorial(int slots = 1)
    {
        // Only the challenger slot count changes; the nested `with` builds new records, so the
        // loaded scenario value itself is not altered.
        var scenario = ScenarioLoader.LoadNamed("tutorial");
        return scenario with { Challengers = scenario.Challengers with { Slots = slots } };
    }

    /// <summary>
    /// Plays one full match in a fresh session and returns every value the determinism test
    /// compares: outcome, final hash, finishing tick, wave count and summed damage.
    /// </summary>
    private static (MatchOutcome Outcome, ulong Hash, int FinishedAt, int Waves, float Damage) RunToEnd()
    {
        using var session = MatchSession.Create(Tutorial(slots: 2), Seed);
        var wavesStarted = 0;
        // Subscribed before Start so no wave raised during the run is missed by the counter.
        session.Match.Waves.WaveStarted += _ => wavesStarted++;
        session.Start([(1, "Ada")]);
        // The tick cap bounds the run, so a match that never finishes ends here instead of hanging
        // and is then caught by the outcome check.
        var outcome = session.Run(maxTicks: 30_000);
        var damage = session.World.BuildChallengerResults().Sum(result => result.DamageDealt);
        return (outcome, session.Simulation.LastStateHash, session.Match.FinishedAtTick, wavesStarted, damage);
    }

    [Fact]
    public void A_match_runs_to_a_decided_outcome_and_the_same_seed_gives_the_same_final_hash()
    {
        var first = RunToEnd();

        // Any outcome other than a win for either side fails, and the outcome is printed in the
        // message.
        Assert.True(first.Outcome is MatchOutcome.MasterWon or MatchOutcome.ChallengersWon, $"outcome {first.Outcome}");
        Assert.True(first.Waves >= 1);
        Assert.True(first.Damage > 0, "the challengers never hit anything");
        Assert.NotEqual(0UL, first.Hash);
        // Tuple equality: a second run with the same seed must reproduce all five values exactly,
        // including the float damage sum.
        Assert.Equal(first, RunToEnd());
    }

    [Fact]
    public void Creator_fires_spend_the_live_budget_and_are_refused_once_it_is_spent()
    {
        using var session = MatchSession.Create(Tutorial(), Seed);
        session.Start();
        session.Tick();
        // The cursor is placed at the arena center before firing, and every fire is stamped with
        // the current tick.
        session.Match.Cursor = (session.World.Arena.CenterX, session.World.Arena.CenterZ);
        var before = session.World.CountLiveMasterUnits();

        // The tutorial has 4 live points and a recruit costs 2, so two fires spend it exactly (4 -
        // 2 - 2 = 0) and a third is refused with LiveBudgetExhausted.
        Assert.Equal(TriggerRejection.None, session.Match.FireCreatorTrigger("recruit", session.CurrentTick));
        Assert.Equal(TriggerRejection.None, session.Match.FireCreatorTrigger("recruit", session.CurrentTick));
        Assert.Equal(0, session.Match.Triggers.LiveBudget);
        Assert.Equal(TriggerRejection.LiveBudgetExhausted, session.Match.FireCreatorTrigger("recruit", session.CurrentTick));
        // An unknown trigger id is reported as NoSuchTrigger even after the budget is spent.
        Assert.Equal(TriggerRejection.NoSuchTrigger, session.Match.FireCreatorTrigger("dragon", session.CurrentTick));

        // The recruits are not counted at the firing tick; two ticks later both are live, one
        // master unit per fire.
        session.Tick(2);
        Assert.Equal(before + 2, session.World.CountLiveMasterUnits());
    }

    [Fact]
    public void The_master_possesses_steers_and_releases_a_unit_and_the_cooldown_refuses_an_early_repossess()
    {
        using var session = MatchSession.Create(Tutorial(), Seed);
        session.Start([(1, "Ada")]);
        session.Tick(5);
        // LastSnapshot is read only after ticking; the first live unit on the master team is the
        // one possessed.
        var unit = session.Simulation.LastSnapshot!.Agents.First(agent => agent.IsAlive && agent.TeamId == SimMatchWorld.MasterTeam);

        Assert.Equal(PossessionRejection.NoSuchUnit, session.Match.TryPossess(12345, session.CurrentTick));
        Assert.Equal(PossessionRejection.None, session.Match.TryPossess(unit.EntityId, session.CurrentTick));
        Assert.Equal(unit.EntityId, session.Match.Possession.PossessedEntityId);

        // Steered away from the challengers (north is +Z), the unit walks north instead of closing in.
        session.Match.Possession.Steer(new Vector2(0f, 1f), wantsToRun: false, session.CurrentTick);
        // Twenty-five ticks of steering must carry the unit more than 0.5 units north of where it
        // stood when possessed.
        session.Tick(25);
        var steered = session.Simulation.LastSnapshot!.Agents.First(agent => agent.EntityId == unit.EntityId);
        Assert.True(steered.Z > unit.Z + 0.5f, $"z {unit.Z} -> {steered.Z}");

        // Release clears the possessed id to 0 and starts a cooldown, so possessing the same unit
        // at that tick is refused with OnCooldown.
        session.Match.Possession.Release(session.CurrentTick);
        Assert.Equal(0, session.Match.Possession.PossessedEntityId);
        Assert.True(session.Match.Possession.CooldownRemaining(session.CurrentTick) > 0);
        Assert.Equal(PossessionRejection.OnCooldown, session.Match.TryPossess(unit.EntityId, session.CurrentTick));
    }

    [Fact]
    public void The_monitor_writes_the_run_summary_as_json()
    {
        using var session = MatchSession.Create(Tutorial(), Seed);
        // The monitor is attached before Start so the summary's tick counter can report all 40
        // ticks.
        using var monitor = MatchMonitor.For(session, heartbeatSeconds: 0);
        session.Start([(1, "Ada")]);
        session.Tick(40);
        // Each run gets a unique temp directory, which is deleted at the end only when every
        // assertion passed.
        var directory = Path.Combine(Path.GetTempPath(), "galtarex-summary-" + Guid.NewGuid().ToString("N"));

        // The prize section comes from Settle(1000); WriteSummary returns the written file's path
        // as a nullable string, hence the null-forgiving read.
        var path = monitor.WriteSummary(directory, session.Scenario, Seed, session.World.BuildChallengerResults(), session.Match.Settle(1000));

        using var json = JsonDocument.Parse(File.ReadAllText(path!));
        var root = json.RootElement;
        Assert.Equal(1, root.GetProperty("schemaVersion").GetInt32());
        Assert.Equal("tutorial", root.GetProperty("scenario").GetProperty("id").GetString());
        // The hash is stored as 16 lowercase hex digits, the form ulong.ToString("x16") produces.
        Assert.Equal(session.Simulation.LastStateHash.ToString("x16"), root.GetProperty("finalStateHash").GetString());
        Assert.Equal("Ada", root.GetProperty("seats")[0].GetProperty("name").GetString());
        Assert.True(root.GetProperty("prizes").GetProperty("balances").GetBoolean());
        Assert.Equal(40, root.GetProperty("counters").GetProperty("ticks").GetDouble());
        Directory.Delete(directory, recursive: true);
    }

    [Fact]
    public void With_social_enabled_the_worker_sends_morale_commands_only_after_an_attack()
    {
        using var session = MatchSession.Create(Tutorial(slots: 2), Seed, new GaltarexSocialConfig { Enabled = true });
        var firstHitTick = -1;
        var commandsBeforeHit = 0;
        // Records the tick and the published-command count at the first damage event only; later
        // hits return early.
        session.Simulation.DamageDealt += (_, _, _, _) =>
        {
            if (firstHitTick >= 0) return;
            firstHitTick = session.CurrentTick;
            commandsBeforeHit = session.SocialCommandsPublished;
        };
        session.Start([(1, "Ada")]);

        // Ticks until a hit has happened and at least one command is out, at most 3000 ticks; the
        // asserts below tell which condition was missed.
        for (var i = 0; i < 3000 && (firstHitTick < 0 || session.SocialCommandsPublished == 0); i++)
            session.Tick();

        Assert.True(firstHitTick >= 0, "nobody attacked");
        Assert.Equal(0, commandsBeforeHit);
        Assert.True(session.SocialCommandsPublished > 0);
        Assert.True(session.SocialTrackedEntities >= 2);
    }

    [Fact]
    public void With_pilots_enabled_the_bot_seats_are_piloted_and_act()
    {
        // Start gets no human seats, so the single tutorial slot is left to a pilot, whose seat id
        // is expected to be PilotSeatIdBase.
        using var session = MatchSession.Create(Tutorial(), Seed, pilots: new GaltarexPilotsConfig { Enabled = true });
        session.Start();
        var seat = Assert.Single(session.World.Seats);
        // The position is read right after Start, before any tick, to measure how far the pilot
        // moves in 100 ticks.
        var start = session.Simulation.LastSnapshot!.Players.Single(player => player.PlayerId == seat.SeatId);

        session.Tick(100);

        Assert.Equal(MatchSession.PilotSeatIdBase, seat.SeatId);
        Assert.True(seat.IsBot);
        Assert.Equal(1, session.PilotSeatCount);
        Assert.True(session.PilotCommandsIssued > 0);
        var now = session.Simulation.LastSnapshot!.Players.Single(player => player.PlayerId == seat.SeatId);
        // The pilot must have moved more than 1 unit in the X/Y plane of the player snapshot.
        Assert.True(Vector2.Distance(new(start.X, start.Y), new(now.X, now.Y)) > 1f, "the pilot never moved");
    }
}
