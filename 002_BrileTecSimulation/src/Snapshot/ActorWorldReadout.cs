/*
 * Builds an immutable per-actor view of the world at one tick. It holds the visible allies, NPCs,
 * pickups and structures with their distances, and can also carry inventory and progression. Each
 * list is copied into a new array and wrapped read-only, so later changes to the caller's lists do
 * not show here. Each list comes with a bool that is stored as passed.
 */
using BrileTec.Shared.Networking;
using BrileTec.Shared.UI;
using Site = BrileTec.Simulation.Building.TowerSnapshot;

namespace BrileTec.Simulation.Snapshot;

public readonly record struct VisibleNpc(NpcSnapshot Npc, float Distance);
/// <summary>
/// EligibleNow is nullable and stays null unless the caller supplies a value.
/// </summary>
public readonly record struct VisiblePickup(WorldPickupSnapshot Pickup, float Distance,
    bool? EligibleNow = null);
public readonly record struct VisibleStructure(Site Tower, float Distance, bool CanAttack);

public sealed class ActorWorldReadout
{
    public ActorWorldReadout(int actorId, int tick, int sceneEpoch, int arenaIndex,
        IReadOnlyList<CombatTargetReadout> allies, bool alliesTruncated,
        IReadOnlyList<VisibleNpc> npcs, bool npcsTruncated,
        IReadOnlyList<VisiblePickup> pickups, bool pickupsTruncated,
        IReadOnlyList<VisibleStructure> structures, bool structuresTruncated,
        IReadOnlyList<InventorySlot>? inventory = null,
        PlayerProgressionReadout? progression = null)
    {
        ActorId = actorId;
        Tick = tick;
        SceneEpoch = sceneEpoch;
        ArenaIndex = arenaIndex;
        // ToArray followed by AsReadOnly gives each readout its own backing storage, so a list
        // that the caller reuses cannot change it.
        Allies = Array.AsReadOnly(allies.ToArray());
        AlliesTruncated = alliesTruncated;
        Npcs = Array.AsReadOnly(npcs.ToArray());
        NpcsTruncated = npcsTruncated;
        Pickups = Array.AsReadOnly(pickups.ToArray());
        PickupsTruncated = pickupsTruncated;
        Structures = Array.AsReadOnly(structures.ToArray());
        StructuresTruncated = structuresTruncated;
        // A null inventory stays null rather than becoming an empty list, so consumers can tell
        // "not supplied" apart from "no slots".
        Inventory = inventory is null ? null : Array.AsReadOnly(inventory.ToArray());
        Progression = progression;
    }

    public int ActorId { get; }
    public int Tick { get; }
    public int SceneEpoch { get; }
    public int ArenaIndex { get; }
    public IReadOnlyList<CombatTargetReadout> Allies { get; }
    public bool AlliesTruncated { get; }
    public IReadOnlyList<VisibleNpc> Npcs { get; }
    public bool NpcsTruncated { get; }
    public IReadOnlyList<VisiblePickup> Pickups { get; }
    public bool PickupsTruncated { get; }
    public IReadOnlyList<VisibleStructure> Structures { get; }
    public bool StructuresTruncated { get; }
    public IReadOnlyList<InventorySlot>? Inventory { get; }
    public PlayerProgressionReadout? Progression { get; }
}
