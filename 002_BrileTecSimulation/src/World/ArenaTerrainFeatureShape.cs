namespace BrileTec.Simulation.World;

/// <summary>Silhouette of an authored pocket. Ellipse is the whole vocabulary of
/// the first iteration; rectangle ships because a trail is a road, and a road is
/// a band of constant width whose cross-section cannot round a corner.</summary>
public enum ArenaTerrainFeatureShape : int
{
    /// <summary>
    /// Persisted shape values. Do not renumber.
    /// </summary>
    Ellipse = 0,
    Rectangle = 1,
}
