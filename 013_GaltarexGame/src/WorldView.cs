using Galtarex.Match;

namespace Galtarex.Game;

/// <summary>
/// Shared world-to-screen mapping for every presentation layer.
/// </summary>
public static class WorldView
{
    public const float PixelsPerMetre = 32f;

    /// <summary>Discrete tactical cell edge.</summary>
    public const float CellMetres = 2.5f;
    /// <summary>
    /// A 2.5 m cell is 80 px.
    /// </summary>
    public const float CellPixels = CellMetres * PixelsPerMetre;

    /// <summary>
    /// World Z maps to screen Y with no camera offset or flip; any view transform is left to the
    /// render target.
    /// </summary>
    public static SFML.System.Vector2f ToScreen(float worldX, float worldZ)
        => new(worldX * PixelsPerMetre, worldZ * PixelsPerMetre);

    public static float ToPixels(float metres) => metres * PixelsPerMetre;

    /// <summary>
    /// The inverse of ToScreen, turning a screen point back into world X and Z.
    /// </summary>
    public static (float X, float Z) ToWorld(SFML.System.Vector2f screen)
        => (screen.X / PixelsPerMetre, screen.Y / PixelsPerMetre);

    /// <summary>
    /// The arena's own rectangle in view pixels.
    /// </summary>
    public static SFML.Graphics.FloatRect ArenaRect(ArenaGeometry arena)
    {
        // A rectangle centred on 10, 10 with half-extents 5 spans 160 to 480 px on each axis,
        // assuming Width and Depth are twice the half-extents.
        return new SFML.Graphics.FloatRect(
            (arena.CenterX - arena.HalfExtentX) * PixelsPerMetre,
            (arena.CenterZ - arena.HalfExtentZ) * PixelsPerMetre,
            arena.Width * PixelsPerMetre,
            arena.Depth * PixelsPerMetre);
    }
}
