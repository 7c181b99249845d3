/*
 * Holds per-player energy and stamina readings, current and maximum, as immutable values grouped
 * into one snapshot list.
 */
namespace BrileTec.Shared.Networking;

public sealed class PlayerResourceStateSnapshot
{
    public PlayerResourceStateSnapshot(IReadOnlyList<PlayerResourceStatePlayerSnapshot> players)
    {
        // A null list is replaced with an empty array, so Players is never null.
        Players = players ?? Array.Empty<PlayerResourceStatePlayerSnapshot>();
    }

    public IReadOnlyList<PlayerResourceStatePlayerSnapshot> Players { get; }

    /// <summary>
    /// A shared instance with no players, returned as the same object on every access.
    /// </summary>
    public static PlayerResourceStateSnapshot Empty { get; } =
        new PlayerResourceStateSnapshot(Array.Empty<PlayerResourceStatePlayerSnapshot>());
}

public readonly struct PlayerResourceStatePlayerSnapshot
{
    public PlayerResourceStatePlayerSnapshot(
        int playerId,
        float energy,
        float maxEnergy,
        float stamina,
        float maxStamina)
    {
        PlayerId = playerId;
        Energy = energy;
        MaxEnergy = maxEnergy;
        Stamina = stamina;
        MaxStamina = maxStamina;
    }

    public int PlayerId { get; }
    public float Energy { get; }
    public float MaxEnergy { get; }
    public float Stamina { get; }
    public float MaxStamina { get; }
}
