/*
 * Byte enums for the last cart: escort phases, target kinds and cargo phases, each numbered
 * implicitly from 0.
 */
namespace BrileTec.Shared.Networking;

public enum LastCartEscortPhase : byte
{
    Escorting,
    Defending,
    Downed,
    Returning
}

public enum LastCartTargetKind : byte
{
    Look,
    FetchWedge,
    ReturnWedge,
    FollowCart,
    Archer,
    Quiver,
    Cross,
    Technique,
    Threads,
    Junction,
    Gate,
    Complete,
    Recover
}

public enum LastCartCargoPhase : byte
{
    Closed,
    Open,
    Issued
}
