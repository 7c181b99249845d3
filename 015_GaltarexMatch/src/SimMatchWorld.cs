using System.Numerics;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Input;
using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// The match's world, answered from its <see cref="MatchSimulation"/>. Every change goes in as one
/// of the simulation's own commands (seating, spawning, moving, attacking, casting, host damage,
/// agent control), applied on the next tick in command order; reads come from the world between
/// ticks. It also keeps the seat table: who sits where, which entity plays the seat, and what each
/// seat dealt and suffered.
/// </summary>
public sealed class SimMatchWorld : IMatchWorld
{
    public const int ChallengerTeam = 0;
    public const int MasterTeam = 1;

    /// <summary>How long a world banner stays up.</summary>
    public const float BannerSeconds = 4f;

    /// <summary>The spacing of the challengers' line at the south region.</summary>
    private const float SeatSpacingMeters = 1.5f;

    private readonly MatchSimulation _simulation;
    private readonly List<MatchSeat> _seats = new();
    private bool _attached;

    public SimMatchWorld(MatchSimulation simulation, int arenaIndex)
    {
        _simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));
        ArenaIndex = arenaIndex;
        Arena = simulation.DescribeArena(arenaIndex);
        _simulation.DamageDealt += OnDamageDealt;
        _simulation.EntityDied += OnEntityDied;
        _attached = true;
    }

    public int ArenaIndex { get; }
    public ArenaGeometry Arena { get; }
    public int CurrentTick => _simulation.CurrentTick;
    public int TickRate => _simulation.TickRate;

    /// <summary>Every challenger seat, in the order they were seated.</summary>
    public IReadOnlyList<MatchSeat> Seats => _seats;

    public void ShowBanner(string text) => _simulation.Announce(text, BannerSeconds);

    public void SpawnCreature(int creatureId, float x, float z, int teamId, int tick) =>
        _simulation.Enqueue(new SpawnCreatureCommand(tick, ArenaIndex, creatureId, teamId, x, z,
            commandId: _simulation.NextCommandId()));

    /// <summary>A creature's own price is its level (at least 1): a level-6 brute costs 6.</summary>
    public int GetUnitCost(int creatureId) =>
        _simulation.TryGetCreature(creatureId, out var creature) ? Math.Max(1, creature.Level) : 1;

    /// <summary>Seats still in the match whose entity is alive.</summary>
    public int CountLiveChallengers()
    {
        var count = 0;
        foreach (var seat in _seats)
        {
            if (!seat.Departed && TryGetSeatPosition(seat, out _))
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>Live units of the Master's team in this arena.</summary>
    public int CountLiveMasterUnits()
    {
        var count = 0;
        foreach (var agent in _simulation.Context.GetAllAgents())
        {
            if (agent.IsSpawned && agent.IsAlive && agent.TeamId == MasterTeam && agent.ArenaIndex == ArenaIndex)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// One result per seat that entered the world. A departed seat did not survive: its share is
    /// forfeit.
    /// </summary>
    public IReadOnlyList<ChallengerResult> BuildChallengerResults()
    {
        var results = new List<ChallengerResult>(_seats.Count);
        foreach (var seat in _seats)
        {
            if (seat.EntityId == 0)
            {
                continue;
            }

            results.Add(new ChallengerResult
            {
                ChallengerId = seat.SeatId,
                DisplayName = seat.DisplayName,
                IsBot = seat.IsBot,
                Survived = !seat.Departed && TryGetSeatPosition(seat, out _),
                DamageDealt = seat.DamageDealt,
                Deaths = seat.Deaths,
                GolgufusUserId = seat.GolgufusUserId,
                IdentityKind = seat.IdentityKind,
            });
        }

        return results;
    }

    public int StrikeChallengers(float x, float z, float radius, float damage, int tick)
    {
        var hits = 0;
        var center = new Vector2(x, z);
        foreach (var seat in _seats)
        {
            if (TryGetSeatPosition(seat, out var position) && Vector2.Distance(position, center) <= radius)
            {
                // Source 0: a trap is nobody's entity.
                _simulation.Enqueue(new HostDamageCommand(tick, seat.EntityId, 0, damage,
                    CommandId: _simulation.NextCommandId()));
                hits++;
            }
        }

        return hits;
    }

    public bool TryGetLiveUnit(int entityId, out int teamId, out int creatureId)
    {
        var agent = _simulation.Context.GetAgentIfExists(entityId);
        var live = agent is { IsSpawned: true, IsAlive: true } && agent.ArenaIndex == ArenaIndex;
        teamId = live ? agent!.TeamId : 0;
        creatureId = live ? agent!.CreatureTemplateId : 0;
        return live;
    }

    public void ControlUnit(int entityId, AgentControlOverride control, int tick) =>
        _simulation.Enqueue(new AgentControlCommand(tick, entityId, control, _simulation.NextCommandId()));

    /// <summary>
    /// Seats a human: the player <paramref name="seatId"/> joins this arena and stands on the
    /// challengers' line. The player exists from the next tick.
    /// </summary>
    public void SeatPlayer(int seatId, string displayName, string? golgufusUserId, string identityKind)
    {
        var seat = new MatchSeat(seatId, displayName, isBot: false, ordinal: _seats.Count)
        {
            EntityId = seatId,
            GolgufusUserId = golgufusUserId,
            IdentityKind = identityKind,
        };
        _seats.Add(seat);
        EnterPlayer(seat);
    }

    /// <summary>Seats a bot pilot: a player like a human's, driven by <c>MatchPilotBinding</c>.</summary>
    public void SeatPilot(int seatId, string displayName)
    {
        var seat = new MatchSeat(seatId, displayName, isBot: true, ordinal: _seats.Count) { EntityId = seatId };
        _seats.Add(seat);
        EnterPlayer(seat);
    }

    /// <summary>
    /// Seats a plain bot: a creature of <paramref name="creatureId"/> on the challengers' team.
    /// The seat has no entity until <see cref="AdoptBotSeats"/> finds the spawned creature.
    /// </summary>
    public void SeatBot(int creatureId, int ordinal, int tick)
    {
        var seat = new MatchSeat(0, $"Bot-{ordinal + 1}", isBot: true, ordinal) { CreatureId = creatureId };
        _seats.Add(seat);
        var at = SeatPosition(ordinal);
        SpawnCreature(creatureId, at.X, at.Y, ChallengerTeam, tick);
    }

    /// <summary>
    /// Gives every bot seat still without an entity the oldest live challenger-team creature of its
    /// kind that no seat holds yet, in seat order. The seat takes the creature's id as its own.
    /// </summary>
    public void AdoptBotSeats()
    {
        foreach (var seat in _seats)
        {
            if (seat.EntityId != 0 || seat.CreatureId == 0)
            {
                continue;
            }

            var adopted = _simulation.Context.GetAllAgents()
                .Where(agent => agent.IsSpawned && agent.IsAlive && agent.TeamId == ChallengerTeam
                                && agent.ArenaIndex == ArenaIndex && agent.CreatureTemplateId == seat.CreatureId
                                && _seats.All(other => other.EntityId != agent.EntityId))
                .OrderBy(agent => agent.EntityId)
                .FirstOrDefault();
            if (adopted != null)
            {
                seat.EntityId = adopted.EntityId;
                seat.SeatId = adopted.EntityId;
            }
        }
    }

    public void IssueSelectClass(int seatId, string classId) =>
        _simulation.Enqueue(new SelectClassInputCommand(CurrentTick, seatId, classId, _simulation.NextCommandId()));

    public void IssueChallengerMove(int seatId, float moveX, float moveZ, bool sprint, bool jump) =>
        _simulation.Enqueue(new MoveCommand(CurrentTick, seatId, moveX, moveZ, _simulation.NextCommandId(),
            runHeld: sprint, jumpPressed: jump));

    /// <summary>A basic attack in the direction (dirX, dirZ).</summary>
    public void IssueChallengerAttack(int seatId, float dirX, float dirZ) =>
        _simulation.Enqueue(new MeleeAttackCommand(CurrentTick, seatId, dirX, dirZ, _simulation.NextCommandId()));

    public void IssueCastSkill(int seatId, int slot, float targetX, float targetZ) =>
        _simulation.Enqueue(new CastSkillInputCommand(CurrentTick, seatId, slot, targetX, targetZ, _simulation.NextCommandId()));

    /// <summary>The seat's player left: the run goes on without them and they no longer count.</summary>
    public void MarkSeatDeparted(int seatId)
    {
        foreach (var seat in _seats)
        {
            if (seat.SeatId == seatId)
            {
                seat.Departed = true;
            }
        }
    }

    /// <summary>Stops following the simulation's events; the seat table stays readable.</summary>
    public void Detach()
    {
        if (!_attached)
        {
            return;
        }

        _attached = false;
        _simulation.DamageDealt -= OnDamageDealt;
        _simulation.EntityDied -= OnEntityDied;
    }

    private void EnterPlayer(MatchSeat seat)
    {
        var tick = CurrentTick;
        var at = SeatPosition(seat.Ordinal);
        // Seating registers the player in this arena; the reposition (same source, later id) then
        // moves it from the layout's spawn point onto the challengers' line.
        _simulation.Enqueue(new HostSeatPlayerCommand(tick, seat.SeatId, seat.DisplayName, ArenaIndex, seat.Ordinal,
            _simulation.NextCommandId()));
        _simulation.Enqueue(new HostRepositionPlayerCommand(tick, seat.SeatId, at.X, at.Y, _simulation.NextCommandId()));
    }

    /// <summary>
    /// The challengers' line at the south region: ordinal 0 in the middle, then alternately right
    /// and left, 1.5 m apart.
    /// </summary>
    private Vector2 SeatPosition(int ordinal)
    {
        var anchor = SpawnPointResolver.ResolveAnchor(PlacementRef.AtRegion("south"), Arena, cursor: null);
        var step = (ordinal + 1) / 2 * (ordinal % 2 == 1 ? 1 : -1);
        return anchor + new Vector2(step * SeatSpacingMeters, 0f);
    }

    /// <summary>Where the seat's entity stands, when it is alive in this world.</summary>
    private bool TryGetSeatPosition(MatchSeat seat, out Vector2 position)
    {
        position = default;
        if (seat.EntityId == 0)
        {
            return false;
        }

        if (seat.CreatureId == 0)
        {
            var player = _simulation.Context.GetPlayerIfExists(seat.EntityId);
            if (player is not { IsSpawned: true, IsAlive: true })
            {
                return false;
            }

            position = new Vector2(player.X, player.Y);
            return true;
        }

        var agent = _simulation.Context.GetAgentIfExists(seat.EntityId);
        if (agent is not { IsSpawned: true, IsAlive: true })
        {
            return false;
        }

        position = new Vector2(agent.X, agent.Z);
        return true;
    }

    private MatchSeat? SeatOf(int entityId)
    {
        if (entityId == 0)
        {
            return null;
        }

        foreach (var seat in _seats)
        {
            if (seat.EntityId == entityId)
            {
                return seat;
            }
        }

        return null;
    }

    private void OnDamageDealt(int targetId, int sourceId, float amount, bool wasCritical)
    {
        if (SeatOf(sourceId) is { } seat)
        {
            seat.DamageDealt += amount;
        }
    }

    private void OnEntityDied(int deadEntityId, int killerEntityId)
    {
        if (SeatOf(deadEntityId) is { } seat)
        {
            seat.Deaths++;
        }
    }
}

/// <summary>
/// One challenger seat. A human or pilot seat is its player (the seat id is the player id); a bot
/// seat is a creature, and takes the creature's entity id as its seat id once adopted.
/// </summary>
public sealed class MatchSeat
{
    public MatchSeat(int seatId, string displayName, bool isBot, int ordinal)
    {
        SeatId = seatId;
        DisplayName = displayName;
        IsBot = isBot;
        Ordinal = ordinal;
    }

    public int SeatId { get; internal set; }
    public string DisplayName { get; }
    public bool IsBot { get; }

    /// <summary>The seat's place on the challengers' line.</summary>
    public int Ordinal { get; }

    /// <summary>The player or agent playing the seat; 0 while a bot's creature is not yet adopted.</summary>
    public int EntityId { get; internal set; }

    /// <summary>The creature a plain bot seat plays; 0 for player seats.</summary>
    public int CreatureId { get; init; }

    public string? GolgufusUserId { get; init; }
    public string IdentityKind { get; init; } = string.Empty;
    public bool Departed { get; internal set; }
    public float DamageDealt { get; internal set; }
    public int Deaths { get; internal set; }
}
