/*
 * Byte-backed escort phases for Last Cart, starting with Escorting at 0.
 */
namespace BrileTec.Shared.Networking;

public enum LastCartEscortPhase : byte
{
    Escorting = 0,
    Defending,
    Downed,
    Returning,
}
