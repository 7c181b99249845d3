/*
 * Adapts a navigation grid snapshot to the build placement grid. Size, origin, cell size and
 * coordinate conversions are forwarded to the snapshot, while cell lookups read a decoded cell
 * array. That array is decoded once at construction unless the caller passes one in.
 */
using System;
using System.Collections.Generic;
using BrileTec.Shared.Navigation;

namespace BrileTec.Shared.Building;

/// <summary>在已解码的快照 <see cref="CellState"/> 数组上实现建造放置网格。</summary>
public sealed class SnapshotBuildPlacementGrid : IBuildPlacementGrid
{
    private readonly NavigationGridSnapshot _snapshot;
    /// <summary>
    /// The Cells property returns this same array, so any writes made through it are seen by
    /// GetCell.
    /// </summary>
    private readonly CellState[,] _cells;

    /// <param name="snapshot">必须非 null。</param>
    /// <param name="decodedCells">若已解码可传入以避免重复解码。</param>
    public SnapshotBuildPlacementGrid(NavigationGridSnapshot snapshot, CellState[,] decodedCells = null)
    {
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        // A supplied array is indexed using the snapshot's Width and Height, so it must be at
        // least that large.
        _cells = decodedCells ?? snapshot.DecodeCells();
    }

    /// <inheritdoc />
    public float CellSize => _snapshot.CellSize;

    /// <inheritdoc />
    public float OriginX => _snapshot.OriginX;

    /// <inheritdoc />
    public float OriginZ => _snapshot.OriginZ;

    /// <inheritdoc />
    public int Width => _snapshot.Width;

    /// <inheritdoc />
    public int Height => _snapshot.Height;

    /// <inheritdoc />
    public CellState[,] Cells => _cells;

    /// <inheritdoc />
    public CellState GetCell(int x, int z)
    {
        // Coordinates outside the grid report Blocked instead of throwing an index error. For
        // example, x = -1 or x = Width both return Blocked.
        if (x < 0 || x >= _snapshot.Width || z < 0 || z >= _snapshot.Height)
        {
            return CellState.Blocked;
        }

        return _cells[x, z];
    }

    /// <inheritdoc />
    public (int X, int Z) WorldToGrid(float worldX, float worldZ)
    {
        return _snapshot.WorldToGrid(worldX, worldZ);
    }

    /// <inheritdoc />
    public (float X, float Z) GridToWorld(int gridX, int gridZ)
    {
        return _snapshot.GridToWorld(gridX, gridZ);
    }

    /// <inheritdoc />
    public IReadOnlyList<(int X, int Z)> GetCellsOverlappingBox(float centerX, float centerZ, float sizeX, float sizeZ, float padding = 0f)
    {
        return _snapshot.GetCellsOverlappingBox(centerX, centerZ, sizeX, sizeZ, padding);
    }
}
