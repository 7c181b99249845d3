namespace BrileTec.Simulation.World;

/// <summary>Canonical arena-rectangle edge for the gate authority — the single identity
/// shared by the portal boundary configuration, gate placement, registry keys, and the
/// edge-cross gate query.</summary>
public enum ArenaEdge : int
{
    /// <summary>
    /// The values are explicit ints that serve as the shared edge identity.
    /// </summary>
    NegX = 0,
    PosX = 1,
    NegZ = 2,
    PosZ = 3
}
