namespace BrileTec.Simulation.World;

/// <summary>
/// Ballistic cover class of a large arena prop. Discriminants are persisted in the
/// instance-terrain snapshot; never renumber; append only.
/// </summary>
public enum RockCoverClass : byte
{
    /// <summary>
    /// The values are persisted, so add new ones only at the end.
    /// </summary>
    Stone = 0,
    Outcrop = 1,
    Crag = 2,
}
