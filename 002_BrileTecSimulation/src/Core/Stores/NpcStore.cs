/*
 * Holds NPC states keyed by NpcId behind one lock object, and every method here takes that lock.
 * Lock and Entities are exposed so other code can hold the lock while walking the dictionary
 * directly. Readers get a fresh array, a caller-supplied list, or snapshots ordered by id, and
 * none of these methods return the live dictionary.
 */
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Npcs;

namespace BrileTec.Simulation.Core.Stores;

internal sealed class NpcStore
{
    internal readonly object Lock = new();
    internal readonly Dictionary<int, NpcState> Entities = new();

    internal NpcState? GetNpcIfExists(int npcId)
    {
        lock (Lock)
        {
            return Entities.TryGetValue(npcId, out var npc) ? npc : null;
        }
    }

    /// <summary>
    /// A null NPC is ignored, and an existing id is overwritten, so the last upsert for an id wins.
    /// </summary>
    internal void UpsertNpc(NpcState? npc)
    {
        if (npc == null)
        {
            return;
        }

        lock (Lock)
        {
            Entities[npc.NpcId] = npc;
        }
    }

    internal IReadOnlyList<NpcState> GetAllNpcs()
    {
        lock (Lock)
        {
            return Entities.Values.ToArray();
        }
    }

    internal void ReadNpcs(List<NpcState> buffer)
    {
        // The buffer is cleared before the lock is taken, so it must belong to the calling thread.
        // It ends up holding the same NpcState objects as the store, not copies.
        buffer.Clear();
        lock (Lock)
        {
            foreach (var npc in Entities.Values)
            {
                buffer.Add(npc);
            }
        }
    }

    internal void ClearNpcs()
    {
        lock (Lock)
        {
            Entities.Clear();
        }
    }

    internal IReadOnlyList<NpcSnapshot> GetNpcSnapshots()
    {
        lock (Lock)
        {
            if (Entities.Count == 0)
            {
                return Array.Empty<NpcSnapshot>();
            }

            // Sorting by NpcId gives a stable order: stored ids 7, 2, 5 come out as 2, 5, 7.
            return Entities.Values
                .OrderBy(n => n.NpcId)
                .Select(n => new NpcSnapshot(
                    n.NpcId, n.Name, n.X, n.Z, n.ArenaIndex,
                    n.ShopId, n.CraftingStationId, n.InteractionRadius))
                .ToArray();
        }
    }
}
