namespace BrileTec.Simulation.Snapshot;

/// <summary>
/// One recent removal of a world object (gold drop, loot container or pickup), sent so clients
/// drop the object at once. ContextEntityId is the entity that caused it (the collector), or 0.
/// </summary>
public readonly record struct WorldObjectRemovalSnapshot(
    WorldRemovableObjectKind Kind,
    int ObjectId,
    WorldObjectRemovalReason Reason,
    int ContextEntityId,
    float X,
    float Z);
