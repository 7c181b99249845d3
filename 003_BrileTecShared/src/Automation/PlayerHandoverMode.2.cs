/*
 * Three byte-backed handover modes, numbered 0 to 2.
 */
namespace BrileTec.Shared.Automation;

public enum PlayerHandoverMode : byte
{
    Cautious = 0,
    Balanced = 1,
    Bold = 2,
}
