/*
 * Immutable record of start and end positions, side values and optional heights.
 */
namespace BrileTec.Shared.Testing;

/// <summary>
/// Positional record compares by value; Top and MinimumContactFeet may be null.
/// </summary>
public sealed record RuntimeAuthorityFenceContact(
    float StartX,
    float StartZ,
    float StartFeet,
    float EndX,
    float EndZ,
    float EndFeet,
    bool ProjectedContact,
    int StartSide,
    int EndSide,
    float? Top,
    float? MinimumContactFeet);
