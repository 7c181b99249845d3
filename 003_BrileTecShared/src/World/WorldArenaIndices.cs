/*
 * Arena index constants and a range check.
 */
namespace BrileTec.Shared.World;

public static class WorldArenaIndices
{
    public const int Count = 10;
    public const int GridCount = 9;
    public const int Undercroft = 8;

    /// <summary>
    /// The uint cast makes negative values fail the same comparison.
    /// </summary>
    public static bool IsValid(int arena) => (uint)arena < Count;
}
