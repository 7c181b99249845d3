namespace BrileTec.Simulation.World;

/// <summary>
/// One navigable clearing between rocks: its centre and radius.
/// </summary>
public readonly record struct ScatterMeadow(float X, float Z, float Radius);
