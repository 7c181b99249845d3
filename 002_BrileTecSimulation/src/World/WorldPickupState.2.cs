/*
 * Describes one pickup lying in the world. Its item, quantity, position, spawn tick, radius and
 * durability are fixed at construction. Ownership, protection, expiry and origin come from a
 * lifecycle value that only ReleaseMaterialAutoCredit can change afterwards. ToSnapshot copies
 * this state into a WorldPickupSnapshot.
 */
using System.Numerics;
using BrileTec.Simulation.Snapshot;

namespace BrileTec.Simulation.World;

public sealed class WorldPickupState
{
	public const int UnspecifiedDurability = -1;

	public WorldPickupState(
		int pickupId,
		int itemTemplateId,
		int quantity,
		Vector3 position,
		int spawnTick,
		float collectionRadius,
		bool announceOnSpawn = false,
		int durability = UnspecifiedDurability,
		WorldDropLifecycle lifecycle = default)
	{
		PickupId = pickupId;
		ItemTemplateId = itemTemplateId;
		Quantity = quantity;
		Position = position;
		SpawnTick = spawnTick;
		CollectionRadius = collectionRadius;
		AnnounceOnSpawn = announceOnSpawn;
		Durability = durability;
		Lifecycle = lifecycle;
	}

	public int PickupId { get; }
	public int ItemTemplateId { get; }
	public int Quantity { get; }
	public Vector3 Position { get; }
	public int SpawnTick { get; }
	public float CollectionRadius { get; }
	public int Durability { get; }
	public WorldDropLifecycle Lifecycle { get; private set; }
	public DropOrigin Origin => Lifecycle.Origin;
	public int OwnerPlayerId => Lifecycle.OwnerPlayerId;
	public int ProtectedUntilTick => Lifecycle.ProtectedUntilTick;
	public int ExpireTick => Lifecycle.ExpireTick;
	public int SpawnDefinitionId => Lifecycle.SpawnDefinitionId;
	public bool AnnounceOnSpawn { get; }
	internal void ReleaseMaterialAutoCredit()
	{
		// Only MaterialAutoCredit drops are changed: the lifecycle is read, its origin is set to
		// CreatureLoot, and the result is assigned back.
		if (Origin != DropOrigin.MaterialAutoCredit) return;
		var corrected = Lifecycle; corrected.Origin = DropOrigin.CreatureLoot; Lifecycle = corrected;
	}

	/// <summary>
	/// The last flag is true for both CreatureLoot and MaterialAutoCredit, so releasing an
	/// auto-credit drop leaves the flag unchanged.
	/// </summary>
	public WorldPickupSnapshot ToSnapshot() => new(
		PickupId,
		ItemTemplateId,
		Quantity,
		Position,
		SpawnTick,
		CollectionRadius,
		AnnounceOnSpawn,
		Origin is DropOrigin.CreatureLoot or DropOrigin.MaterialAutoCredit);
}
