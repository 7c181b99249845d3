using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>A dropped trap: where it lies, when it arms and when it lapses.</summary>
public sealed class LiveTrap
{
    public LiveTrap(int id, string kind, float x, float z, int armedAtTick, int expiresAtTick,
        float radiusMeters, float damage, bool telegraph)
    {
        Id = id;
        Kind = kind;
        X = x;
        Z = z;
        ArmedAtTick = armedAtTick;
        ExpiresAtTick = expiresAtTick;
        RadiusMeters = radiusMeters;
        Damage = damage;
        Telegraph = telegraph;
    }

    public int Id { get; }
    public string Kind { get; }
    public float X { get; }
    public float Z { get; }
    public int ArmedAtTick { get; }

    /// <summary>The tick an undetonated trap lapses; <see cref="int.MaxValue"/> for a trap that never does.</summary>
    public int ExpiresAtTick { get; }

    public float RadiusMeters { get; }
    public float Damage { get; }

    /// <summary>Whether the challengers see it before it goes off.</summary>
    public bool Telegraph { get; }
}

/// <summary>
/// Keeps the Master's live traps: at most <see cref="MaxLiveTraps"/> at once. A trap arms after its
/// arming time; an armed trap goes off on the first tick a challenger stands inside its radius,
/// hitting every challenger there, and is gone. One nobody steps on lapses at the end of its
/// lifetime.
/// </summary>
public sealed class TrapRunner
{
    private readonly IMatchWorld _world;
    private readonly List<LiveTrap> _live = new();
    private int _lastId;

    public TrapRunner(IMatchWorld world, int maxLiveTraps)
    {
        _world = world ?? throw new ArgumentNullException(nameof(world));
        MaxLiveTraps = Math.Max(0, maxLiveTraps);
    }

    /// <summary>A trap went off: the trap and how many challengers it hit.</summary>
    public event Action<LiveTrap, int>? Detonated;

    /// <summary>A trap lapsed without going off.</summary>
    public event Action<LiveTrap>? Expired;

    public int MaxLiveTraps { get; }

    /// <summary>The live traps, oldest first.</summary>
    public IReadOnlyList<LiveTrap> Live => _live;

    /// <summary>Drops a trap of <paramref name="definition"/> at (x, z); false when the live limit is reached.</summary>
    public bool TryDrop(ScenarioTrap definition, float x, float z, int tick)
    {
        ArgumentNullException.ThrowIfNull(definition);
        if (_live.Count >= MaxLiveTraps)
        {
            return false;
        }

        var lifetime = MatchClock.SecondsToTicks(definition.LifetimeSeconds, _world.TickRate);
        _live.Add(new LiveTrap(
            ++_lastId,
            definition.Kind,
            x,
            z,
            tick + MatchClock.SecondsToTicks(definition.ArmSeconds, _world.TickRate),
            lifetime > 0 ? tick + lifetime : int.MaxValue,
            definition.RadiusMeters,
            definition.Damage,
            definition.Telegraph));
        return true;
    }

    /// <summary>Lapses the traps whose time is up, then sets off the armed ones a challenger stands on.</summary>
    public void Update(int tick)
    {
        for (var i = 0; i < _live.Count; i++)
        {
            var trap = _live[i];
            if (tick >= trap.ExpiresAtTick)
            {
                _live.RemoveAt(i--);
                Expired?.Invoke(trap);
                continue;
            }

            if (tick < trap.ArmedAtTick)
            {
                continue;
            }

            var hits = _world.StrikeChallengers(trap.X, trap.Z, trap.RadiusMeters, trap.Damage, tick);
            if (hits > 0)
            {
                _live.RemoveAt(i--);
                Detonated?.Invoke(trap, hits);
            }
        }
    }

    /// <summary>Removes every trap without an event: the match is over.</summary>
    public void Clear() => _live.Clear();
}
