namespace BrileTec.Shared.Networking;

/// <summary>
/// The single player-facing destination surface. One active travel affordance
/// belongs here; the transparent board in the world is merely its inspected bloom.
/// </summary>
public enum LastCartTargetKind : byte
{
    /// <summary>
    /// Only Look is explicit; the rest count up from it, so FetchWedge is 1 and PrepareDefense is
    /// 13.
    /// </summary>
    Look = 0, FetchWedge, ReturnWedge, FollowCart, Archer, Quiver,
    Cross, Technique, Threads, Junction, Gate, Complete, Recover, PrepareDefense,
}

public enum LastCartWaitReason : byte
{
    /// <summary>
    /// None is 0, and the reasons count up from Player 1 to Saving 7.
    /// </summary>
    None = 0,
    Player,
    Combat,
    Regrouping,
    Preparation,
    Objective,
    Recovery,
    Saving,
}
