using GolgedarEngine;
using Galtarex.Accounts;
using Galtarex.Contracts;
using Galtarex.Net;

namespace Galtarex.Game;

/// <summary>
/// The launcher's two rooms: the battlefield (matches waiting in the room board) and the match
/// itself. The match room consumes a pending plan set before it is loaded.
/// </summary>
public sealed class MatchRooms : RoomData
{
    public const string Battlefield = "battlefield";
    public const string Match = "match";

    private readonly ScenarioDefinition _scenario;
    private readonly ulong? _seedOverride;

    /// <summary>For a client: the remote match this runner renders and drives. Null for the
    /// single-player fallback, where the start scenario loads directly at startup.</summary>
    private readonly (string Host, int Port, string Role, string DisplayName, string ClassId,
        string? TalnodorUserId, string? IdentityKind)? _join;

    // Battlefield room: host:port of the directory, the accounts and the local scenario list.
    private readonly (string Host, int Port)? _directory;
    private readonly AccountService? _accounts;
    private readonly IReadOnlyList<string> _localScenarios = Array.Empty<string>();

    public MatchRooms(
        ScenarioDefinition scenario,
        ulong? seedOverride = null,
        GaltarexTelemetryConfig? telemetry = null,
        long pot = 1000,
        GaltarexSocialConfig? social = null)
    {
        _scenario = scenario;
        _seedOverride = seedOverride;
        _telemetry = telemetry ?? new GaltarexTelemetryConfig();
        _pot = pot;
        _social = social ?? new GaltarexSocialConfig();
    }

    /// <summary>Join a running server: same UI, no MatchDirector here.</summary>
    public MatchRooms(string host, int port, string role, string displayName, string classId = "",
        string? talnodorUserId = null, string? identityKind = null)
    {
        _join = (host, port, role, displayName, classId, talnodorUserId, identityKind);
        _telemetry = new GaltarexTelemetryConfig();
        _social = new GaltarexSocialConfig();
    }

    /// <summary>The Battlefield room: board + catalog browse, remote launches (handoff).</summary>
    public MatchRooms(string directoryHost, int directoryPort, AccountService accounts,
        IReadOnlyList<string> localScenarios, GaltarexTelemetryConfig? telemetry = null,
        GaltarexSocialConfig? social = null)
    {
        _directory = (directoryHost, directoryPort);
        _accounts = accounts;
        _localScenarios = localScenarios;
        _telemetry = telemetry ?? new GaltarexTelemetryConfig();
        _pot = 1000;
        _social = social ?? new GaltarexSocialConfig();
    }
    private readonly GaltarexTelemetryConfig _telemetry;
    private readonly long _pot;
    private readonly GaltarexSocialConfig _social;

    public MatchLaunchPlan? Pending { get; set; }

    /// <summary>True when the Match room was loaded from a pending launch plan.</summary>
    public bool BattlefieldLaunched { get; private set; }

    public MatchDirector? Director { get; private set; }
    public RemoteMatchDirector? Remote { get; private set; }
    public BattlefieldDirector? BattlefieldDirector { get; private set; }

    public override IReadOnlyList<string> GetRooms() => [Battlefield, Match];

    public override void SetDesign(string roomName)
    {
        if (roomName == Battlefield)
        {
            // Only the directory constructor sets _directory and _accounts, so loading the
            // Battlefield room from a runner built any other way throws here.
            var (host, port) = _directory!.Value;
            var director = new BattlefieldDirector(this, host, port, _accounts!, _localScenarios);
            BattlefieldDirector = director;
            var screen = new BattlefieldScreen(director);
            director.Screen = screen;
            // The director sits at the lowest depth so it runs ahead of the screen that reads from
            // it.
            PutInstance(director, depth: -1000);
            PutInstance(screen, depth: -800);
            return;
        }
        if (roomName != Match) return;

        // The plan is taken once and cleared, so reloading the Match room without a new plan falls
        // back to the join or the start scenario.
        var plan = Pending;
        Pending = null;
        BattlefieldLaunched = plan is not null;

        // A remote seat when the plan or the join names a server; otherwise the match runs here.
        IMatchView view;
        // A plan's host wins over the constructor's join; a plan without a host runs its scenario
        // locally even if this runner was built to join.
        if (plan?.Host is not null || _join is not null)
        {
            // Only plan-launched seats get battlefieldLaunched, which lets Escape return to the
            // Battlefield room; a direct join has no room to return to.
            var remote = plan?.Host is not null
                ? new RemoteMatchDirector(plan.Host, plan.Port, plan.Role, plan.Name,
                    plan.ClassId, plan.GolgufusUserId, plan.IdentityKind,
                    battlefieldLaunched: true)
                : new RemoteMatchDirector(_join!.Value.Host, _join.Value.Port,
                    _join.Value.Role, _join.Value.DisplayName, _join.Value.ClassId,
                    _join.Value.TalnodorUserId, _join.Value.IdentityKind);
            Remote = remote;
            view = remote;
            PutInstance(remote, depth: -1000);
            // Role comes from the plan when there is one; any role other than "master" gets
            // challenger input.
            if ((plan?.Role ?? _join!.Value.Role) == "master")
                PutInstance(new MasterInput(remote, remote), depth: -900);
            else
                PutInstance(new ChallengerInputReader(remote), depth: -900);
        }
        else
        {
            // A plan supplies its own scenario, seed and pot; without one the constructor's values
            // are used.
            Director = plan is not null
                ? new MatchDirector(plan.Scenario, plan.Seed, _telemetry, plan.Pot, _social, true)
                : new MatchDirector(_scenario, _seedOverride, _telemetry, _pot, _social);
            view = Director;
            PutInstance(Director, depth: -1000);
            PutInstance(new MasterInput(Director, Director), depth: -900);
        }
        // Every layer reads through IMatchView, so the same renderers draw a local simulation and
        // a remote seat.
        PutInstance(new ArenaLayer(view), depth: 1000);
        PutInstance(new TrapLayer(view), depth: 500);
        PutInstance(new UnitLayer(view), depth: 0);
        PutInstance(new CameraRig(view), depth: -500);
        PutInstance(new MasterHud(view, BattlefieldLaunched), depth: -800);
    }
}
