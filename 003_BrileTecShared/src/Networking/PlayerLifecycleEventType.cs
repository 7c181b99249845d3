namespace BrileTec.Shared.Networking;

/// <summary>
/// What happened to the player in a PlayerLifecycleEvent; one byte on the wire, in the order of
/// the PlayerJoined..PlayerDespawned lockstep messages.
/// </summary>
public enum PlayerLifecycleEventType : byte
{
    Joined = 0,
    Left = 1,
    Spawned = 2,
    Despawned = 3,
}
