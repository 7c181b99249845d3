namespace BrileTec.Simulation.World;

/// <summary>Mutable simulation gate state for one registered gate.</summary>
public struct ArenaGateState
{
    /// <summary>
    /// How far the gate is open.
    /// </summary>
    public float OpenFraction;
    public sbyte SwingSign;
    public bool Opening;
}
