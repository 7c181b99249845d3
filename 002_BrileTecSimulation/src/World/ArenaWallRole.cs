namespace BrileTec.Simulation.World;

public enum ArenaWallRole : byte
{
    /// <summary>
    /// Unclassified wall. In a ring layout this is a structural ring segment
    /// where breaks spawn towers. Also the default when generating a bare level.
    /// </summary>
    Structural = 0,
    /// <summary>
    /// Registration ring boundary (gate-flank walls the portal system adds);
    /// keeps the un-themed fortress stone material since it sits outside the
    /// breakable perimeter.
    /// </summary>
    OuterBoundary = 1,
    /// <summary>Hand-placed wall (level generator boulders or editor wall tool). Keeps the theme's base wall material.</summary>
    Boulder = 2,
    /// <summary>
    /// Value 3 continues the fixed sequence.
    /// </summary>
    Crag = 3,
}
