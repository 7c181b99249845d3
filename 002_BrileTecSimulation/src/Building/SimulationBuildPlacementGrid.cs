/*
 * Adapts a NavigationGrid to the IBuildPlacementGrid contract by forwarding every member
 * unchanged, so server build-site checks share the movement grid's cells, coordinate conversions
 * and box-overlap queries.
 */
using System.Runtime.CompilerServices;
using BrileTec.Shared.Building;
using BrileTec.Shared.Navigation;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Building;

/// <summary>
/// Server-side build placement grid contract. Maps movement authority NavigationGrid.
/// </summary>
public sealed class SimulationBuildPlacementGrid : IBuildPlacementGrid
{
    private readonly NavigationGrid _grid;

    public SimulationBuildPlacementGrid(NavigationGrid grid)
    {
        // A null grid is rejected here, so the forwarding members below never need their own null
        // checks.
        _grid = grid ?? throw new ArgumentNullException(nameof(grid));
    }

    /// <summary>
    /// The geometry is read from the wrapped grid on every access rather than copied at
    /// construction.
    /// </summary>
    public float CellSize => _grid.CellSize;
    public float OriginX => _grid.OriginX;
    public float OriginZ => _grid.OriginZ;
    public int Width => _grid.Width;
    public int Height => _grid.Height;

    // Exact forwarders so server build-site queries see the true authored cells.
    public CellState GetCell(int x, int z) => _grid.GetCell(x, z);

    public (int X, int Z) WorldToGrid(float worldX, float worldZ) => _grid.WorldToGrid(worldX, worldZ);

    public (float X, float Z) GridToWorld(int gridX, int gridZ) => _grid.GridToWorld(gridX, gridZ);

    public IReadOnlyList<(int X, int Z)> GetCellsOverlappingBox(float centerX, float centerZ, float sizeX, float sizeZ, float padding = 0f) =>
        _grid.GetCellsOverlappingBox(centerX, centerZ, sizeX, sizeZ, padding);
}
