using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

/// <summary>
/// The square lattice arenas are generated on: one cell per wall thickness, with a cell centre on
/// the arena centre, so cell centres lie at whole multiples of the cell size.
/// </summary>
public sealed class WorldGrid
{
    public WorldGrid(float cellSize)
    {
        if (!float.IsFinite(cellSize) || cellSize <= 0f)
            throw new ArgumentOutOfRangeException(nameof(cellSize), "Cell size must be finite and positive.");
        CellSize = cellSize;
    }

    public float CellSize { get; }

    /// <summary>Moves X and Z onto the nearest cell centre; Y is kept.</summary>
    public Vector3 Snap(Vector3 position)
        => new(MathF.Round(position.X / CellSize) * CellSize, position.Y, MathF.Round(position.Z / CellSize) * CellSize);
}
