/*
 * Byte-backed defense and cargo phases; each starts at 0 (None for defense, Closed for cargo).
 */
namespace BrileTec.Shared.Networking;

public enum LastCartDefensePhase : byte
{
    None = 0,
    Preparing,
    Fighting,
}

public enum LastCartCargoPhase : byte
{
    Closed = 0,
    Open,
    Issued,
}
