using BrileTec.Simulation.Snapshot;
using System.Numerics;

namespace BrileTec.Simulation.World;

/// <summary>One item stack held by a loot container.</summary>
public readonly record struct LootStack(int TemplateId, int Quantity, int Durability);

/// <summary>
/// A bag or chest on the ground holding item stacks; players take stacks out one by one and the
/// container goes once it is empty or expired.
/// </summary>
public sealed class WorldLootContainerState
{
    public WorldLootContainerState(
        int containerId,
        Vector3 position,
        int spawnTick,
        int expireTick,
        int ownerPlayerId,
        int protectedUntilTick,
        IEnumerable<LootStack> items)
    {
        ContainerId = containerId;
        Position = position;
        SpawnTick = spawnTick;
        ExpireTick = expireTick;
        OwnerPlayerId = ownerPlayerId;
        ProtectedUntilTick = protectedUntilTick;
        Items = new List<LootStack>(items);
    }

    public int ContainerId { get; }
    public Vector3 Position { get; }
    public int SpawnTick { get; }
    public int ExpireTick { get; }
    public int OwnerPlayerId { get; }
    public int ProtectedUntilTick { get; }
    public List<LootStack> Items { get; }
    public DropPresentationSnapshot? Presentation { get; set; }

    /// <summary>
    /// A presentation, when set, decides collection; otherwise the container is open to everyone
    /// without an owner, to the owner, and to all once protection has run out.
    /// </summary>
    public bool CanCollect(int playerId, int tick)
        => Presentation?.CanCollect(playerId, tick)
            ?? (OwnerPlayerId == 0 || playerId == OwnerPlayerId || tick >= ProtectedUntilTick);

    public LootContainerSnapshot ToSnapshot()
        => new(ContainerId, Position, SpawnTick, ExpireTick, OwnerPlayerId, ProtectedUntilTick,
            Items.Select(i => new LootStackSnapshot(i.TemplateId, i.Quantity, i.Durability)).ToArray())
        {
            Presentation = Presentation!,
        };
}
