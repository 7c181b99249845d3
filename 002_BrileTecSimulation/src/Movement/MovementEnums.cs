/*
 * Enumerations for physics body kinds, planar contact body kinds and travel origins.
 */
namespace BrileTec.Simulation.Movement
{
    public enum PhysicsBodyKind : byte
    {
        Player = 0,
        Tower = 1,
        Agent = 2,
        Wall = 3,
        Cover = 4,
        Unknown = 255,
    }

    /// <summary>
    /// Values start at 1 here, while PhysicsBodyKind has Player at 0 and Agent at 2, so numbers for
    /// the same kind differ between the two enums.
    /// </summary>
    internal enum PlanarContactBodyKind : byte
    {
        Player = 1,
        Agent = 2,
        Tower = 3,
    }

    public enum TravelOrigin : byte
    {
        Terminal = 0,
        Summoned = 1,
        Scripted = 2,
        /// <summary>A party member carried along by its leader's terminal travel.</summary>
        Group = 3,
    }
}
