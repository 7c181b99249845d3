/*
 * Immutable server-side record of one NPC: its identity, position on the X/Z plane, arena, shop
 * and crafting station ids, and interaction radius.
 */
namespace BrileTec.Shared.Networking;

/// <summary>
/// Stan pojedynczego NPC po stronie serwera.
///
/// <para><c>ShopId</c> = <c>0</c> oznacza NPC bez sklepu.</para>
/// </summary>
public readonly struct NpcSnapshot
{
    /// <summary>
    /// Overload without a crafting station id; it forwards 0 for CraftingStationId.
    /// </summary>
    public NpcSnapshot(
        int npcId,
        string name,
        float x,
        float z,
        int arenaIndex,
        int shopId,
        float interactionRadius)
        : this(npcId, name, x, z, arenaIndex, shopId, 0, interactionRadius)
    {
    }

    public NpcSnapshot(
        int npcId,
        string name,
        float x,
        float z,
        int arenaIndex,
        int shopId,
        int craftingStationId,
        float interactionRadius)
    {
        NpcId = npcId;
        // Null names become empty strings, so Name is never null.
        Name = name ?? string.Empty;
        X = x;
        Z = z;
        ArenaIndex = arenaIndex;
        ShopId = shopId;
        CraftingStationId = craftingStationId;
        InteractionRadius = interactionRadius;
    }

    public int NpcId { get; }
    public string Name { get; }
    public float X { get; }
    public float Z { get; }
    public int ArenaIndex { get; }
    public int ShopId { get; }
    public int CraftingStationId { get; }
    public float InteractionRadius { get; }
}
