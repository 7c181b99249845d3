namespace BrileTec.Simulation.World;

/// <summary>
/// Biome of a region column. Discriminants are part of save and wire
/// contracts and are never reused.
/// </summary>
public enum BiomeType : byte
{
    /// <summary>
    /// The values are saved, so never reuse one.
    /// </summary>
    Forest = 0,
    Desert = 1,
    Mountains = 2,
    Coast = 3,
    Plains = 4,
    Swamp = 5,
    Tundra = 6,
    Jungle = 7,
    Volcanic = 8,
    Highlands = 9,
    Savanna = 10,
    Ruins = 11,
}
