using Galtarex.Match.Social;

namespace Galtarex.Match.Pilots;

/// <summary>
/// Bot pilots: each registered seat is a player that a pilot drives with the
/// same verbs a human's input sends (move, run, basic attack, cast). On its difficulty's cadence a
/// pilot reads the last snapshot, picks the nearest live unit of the Master's (one the social model
/// says to fight counts as half as far), closes in and strikes it, and casts a ready skill that
/// reaches it.
/// </summary>
public sealed class MatchPilotBinding
{
    /// <summary>Beyond this distance a pilot runs.</summary>
    public const float RunDistanceMeters = 6f;

    /// <summary>The hint threshold at which the social model's "fight it" halves a target's distance.</summary>
    private const float PreferThreshold = 0.55f;

    private readonly MatchSimulation _simulation;
    private readonly SimMatchWorld _world;
    private readonly MatchOrchestrator _match;
    private readonly RelationshipWorker? _worker;
    private readonly SortedDictionary<int, Pilot> _pilots = new();

    public MatchPilotBinding(MatchSimulation simulation, SimMatchWorld world, MatchOrchestrator match,
        RelationshipWorker? worker = null)
    {
        _simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _match = match ?? throw new ArgumentNullException(nameof(match));
        _worker = worker;
    }

    /// <summary>Every command the pilots have sent.</summary>
    public int CommandsIssued { get; private set; }

    public int SeatCount => _pilots.Count;

    public void RegisterSeat(int seatId, ClassKit kit, PilotDifficulty difficulty)
    {
        ArgumentNullException.ThrowIfNull(kit);
        ArgumentNullException.ThrowIfNull(difficulty);
        _pilots[seatId] = new Pilot(seatId, kit, difficulty);
    }

    /// <summary>Lets every pilot whose turn it is decide and act. Nothing happens outside a running match.</summary>
    public void OnTickCompleted(int tick)
    {
        var snapshot = _simulation.LastSnapshot;
        if (snapshot is null || _match.StartedAtTick < 0 || _match.IsFinished)
        {
            return;
        }

        foreach (var pilot in _pilots.Values)
        {
            // Staggered by seat, so pilots of one difficulty do not all think on the same tick.
            if ((tick + pilot.SeatId) % pilot.Difficulty.ThinkEveryTicks != 0)
            {
                continue;
            }

            var self = snapshot.Players.FirstOrDefault(player => player.PlayerId == pilot.SeatId);
            if (self is not { IsAlive: true })
            {
                continue;
            }

            Act(pilot, Decide(pilot, self.X, self.Y, snapshot, tick), self.X, self.Y);
        }
    }

    private PilotIntent Decide(Pilot pilot, float x, float z, BrileTec.Simulation.Snapshot.WorldStateSnapshot snapshot, int tick)
    {
        var bestScore = float.MaxValue;
        (float X, float Z, float Distance)? target = null;
        foreach (var agent in snapshot.Agents)
        {
            if (!agent.IsAlive || agent.TeamId != SimMatchWorld.MasterTeam)
            {
                continue;
            }

            var distance = MathF.Sqrt(((agent.X - x) * (agent.X - x)) + ((agent.Z - z) * (agent.Z - z)));
            var preferred = _worker != null && _worker.TryGetHint(pilot.SeatId, agent.EntityId, out var hint)
                            && hint.ShouldAttack(PreferThreshold);
            var score = preferred ? distance * 0.5f : distance;
            if (score < bestScore)
            {
                bestScore = score;
                target = (agent.X, agent.Z, distance);
            }
        }

        if (target is not { } aim)
        {
            return PilotIntent.Idle;
        }

        var (dirX, dirZ) = aim.Distance > 0.001f ? ((aim.X - x) / aim.Distance, (aim.Z - z) / aim.Distance) : (0f, 1f);
        var inReach = aim.Distance <= pilot.Kit.AttackRange;
        var castSlot = -1;
        if (pilot.Difficulty.CastsSkills)
        {
            foreach (var skill in pilot.Kit.Skills)
            {
                if (tick >= pilot.ReadyAtTick[skill.Slot] && aim.Distance <= MathF.Max(skill.Range, pilot.Kit.AttackRange))
                {
                    castSlot = skill.Slot;
                    pilot.ReadyAtTick[skill.Slot] = tick + Math.Max(skill.CooldownTicks, pilot.Difficulty.ThinkEveryTicks);
                    break;
                }
            }
        }

        // In reach the pilot stands and strikes; out of reach it closes in, running when far.
        return new PilotIntent(
            inReach ? 0f : dirX,
            inReach ? 0f : dirZ,
            aim.Distance > RunDistanceMeters,
            inReach,
            aim.X,
            aim.Z,
            castSlot,
            aim.X,
            aim.Z);
    }

    private void Act(Pilot pilot, PilotIntent intent, float x, float z)
    {
        _world.IssueChallengerMove(pilot.SeatId, intent.MoveX, intent.MoveZ, intent.Run, jump: false);
        CommandsIssued++;
        if (intent.Attack)
        {
            // The basic attack takes a direction, as a human's aim does.
            var dx = intent.AttackX - x;
            var dz = intent.AttackZ - z;
            var length = MathF.Sqrt((dx * dx) + (dz * dz));
            _world.IssueChallengerAttack(pilot.SeatId, length > 0.001f ? dx / length : 0f, length > 0.001f ? dz / length : 1f);
            CommandsIssued++;
        }

        if (intent.CastSlot >= 0)
        {
            _world.IssueCastSkill(pilot.SeatId, intent.CastSlot, intent.CastX, intent.CastZ);
            CommandsIssued++;
        }
    }

    private sealed class Pilot(int seatId, ClassKit kit, PilotDifficulty difficulty)
    {
        public int SeatId { get; } = seatId;
        public ClassKit Kit { get; } = kit;
        public PilotDifficulty Difficulty { get; } = difficulty;

        /// <summary>The tick each cast slot may be used again, by the pilot's own count.</summary>
        public int[] ReadyAtTick { get; } = new int[ClassKit.CastSlots];
    }
}
