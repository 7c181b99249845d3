/*
 * Keeps player states keyed by player id behind an exposed lock. The shared SimulationContext is
 * told to invalidate the dynamic spatial grids when a player is added through TryAddPlayer or
 * removed through RemovePlayer. GetOrCreatePlayer and Reset change the dictionary without that
 * call, so the grids refresh only when some other invalidation happens.
 */
namespace BrileTec.Simulation.Core.Stores;

internal sealed class PlayerStore
{
    private readonly SimulationContext _context;

    internal readonly object Lock = new();
    internal readonly Dictionary<int, PlayerState> Entities = new();

    internal PlayerStore(SimulationContext context)
    {
        _context = context;
    }

    /// <summary>
    /// The lookup and the insert happen under one lock, so two callers asking for the same new id
    /// both receive the same PlayerState object.
    /// </summary>
    internal PlayerState GetOrCreatePlayer(int playerId)
    {
        lock (Lock)
        {
            if (!Entities.TryGetValue(playerId, out var player))
            {
                player = new PlayerState(playerId);
                Entities[playerId] = player;
            }
            return player;
        }
    }

    /// <summary>
    /// Stores a player built elsewhere (a reserved portable actor); refused when the id is taken.
    /// </summary>
    internal bool TryAddPlayer(PlayerState player)
    {
        lock (Lock)
        {
            // A taken id leaves the existing entry in place and returns false before any
            // invalidation, so the cached grids stay as they were.
            if (!Entities.TryAdd(player.PlayerId, player))
            {
                return false;
            }
            // Invalidation runs only after a successful add and still inside the lock, so the next
            // grid query will include the new player.
            _context.InvalidateDynamicSpatialGrids();
            return true;
        }
    }

    internal PlayerState? GetPlayerIfExists(int playerId)
    {
        lock (Lock)
        {
            return Entities.TryGetValue(playerId, out var player) ? player : null;
        }
    }

    internal bool RemovePlayer(int playerId)
    {
        lock (Lock)
        {
            var removed = Entities.Remove(playerId);
            // An unknown id returns false and leaves the grids' cached contents untouched.
            if (removed)
            {
                _context.InvalidateDynamicSpatialGrids();
            }
            return removed;
        }
    }

    internal IReadOnlyList<PlayerState> GetAllPlayers()
    {
        lock (Lock)
        {
            return Entities.Values.ToArray();
        }
    }

    internal void ReadPlayers(List<PlayerState> buffer)
    {
        // As with NPCs, the buffer is cleared outside the lock and receives the stored objects
        // themselves.
        buffer.Clear();
        lock (Lock)
        {
            foreach (var player in Entities.Values)
            {
                buffer.Add(player);
            }
        }
    }

    /// <summary>
    /// Clears all players without touching any spatial grid flags.
    /// </summary>
    internal void Reset()
    {
        lock (Lock)
        {
            Entities.Clear();
        }
    }
}
