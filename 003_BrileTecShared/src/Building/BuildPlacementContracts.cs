/*
 * Defines the data carried into and out of build placement checks, plus a grid adapter that those
 * checks can query. A BuildPlacementRequest holds a piece, a world position and optional grid-cell
 * and builder-range inputs. A BuildPlacementResult is built through its Success or Failure
 * factories. SnapshotBuildPlacementGrid answers IBuildPlacementGrid queries from a
 * NavigationGridSnapshot and its decoded cell array. SnapshotPlacementGridCandidate pairs an arena
 * id with a snapshot and its cells so the adapter can be built without decoding again.
 */
using System;
using System.Collections.Generic;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;

namespace BrileTec.Shared.Building;

/// <summary>
/// GridX and GridZ are only meaningful when HasExplicitGridCell is true, and the builder
/// coordinates only when HasBuilderPosition is true.
/// </summary>
public readonly record struct BuildPlacementRequest(
    BuildPieceDefinition Piece,
    float WorldX,
    float WorldZ,
    int RotationDegrees = 0,
    bool HasExplicitGridCell = false,
    int GridX = 0,
    int GridZ = 0,
    bool HasBuilderPosition = false,
    float BuilderWorldX = 0f,
    float BuilderWorldZ = 0f,
    float MaxBuildRange = BuildPlacementEvaluator.DefaultMaxBuildRange);

public readonly record struct BuildPlacementResult(
    bool IsValid,
    BuildPlacementFailureReason FailureReason,
    string FailureMessage,
    float SnappedWorldX,
    float SnappedWorldZ,
    int GridX,
    int GridZ,
    int RotationDegrees,
    float FootprintWidthCells,
    float FootprintDepthCells,
    float FootprintWidthWorld,
    float FootprintDepthWorld,
    IReadOnlyList<BuildPlacementFootprintCell> FootprintCells)
{
    /// <summary>
    /// Success always sets IsValid to true, the reason to None and the message to an empty string.
    /// </summary>
    public static BuildPlacementResult Success(
        float snappedWorldX,
        float snappedWorldZ,
        int gridX,
        int gridZ,
        int rotationDegrees,
        float footprintWidthCells,
        float footprintDepthCells,
        float footprintWidthWorld,
        float footprintDepthWorld,
        IReadOnlyList<BuildPlacementFootprintCell> footprintCells)
        => new(
            true,
            BuildPlacementFailureReason.None,
            string.Empty,
            snappedWorldX,
            snappedWorldZ,
            gridX,
            gridZ,
            rotationDegrees,
            footprintWidthCells,
            footprintDepthCells,
            footprintWidthWorld,
            footprintDepthWorld,
            footprintCells);

    /// <summary>
    /// A null or whitespace message is replaced by the evaluator's default description for the
    /// reason. Null footprint cells become an empty array, so callers can enumerate FootprintCells
    /// without a null check.
    /// </summary>
    public static BuildPlacementResult Failure(
        BuildPlacementFailureReason reason,
        string? message = null,
        float snappedWorldX = 0f,
        float snappedWorldZ = 0f,
        int gridX = 0,
        int gridZ = 0,
        int rotationDegrees = 0,
        float footprintWidthCells = 0f,
        float footprintDepthCells = 0f,
        float footprintWidthWorld = 0f,
        float footprintDepthWorld = 0f,
        IReadOnlyList<BuildPlacementFootprintCell>? footprintCells = null)
        => new(
            false,
            reason,
            string.IsNullOrWhiteSpace(message) ? BuildPlacementEvaluator.DescribeFailure(reason) : message,
            snappedWorldX,
            snappedWorldZ,
            gridX,
            gridZ,
            rotationDegrees,
            footprintWidthCells,
            footprintDepthCells,
            footprintWidthWorld,
            footprintDepthWorld,
            footprintCells ?? Array.Empty<BuildPlacementFootprintCell>());
}

public sealed class SnapshotBuildPlacementGrid : IBuildPlacementGrid
{
    private readonly NavigationGridSnapshot _snapshot;
    private readonly CellState[,] _cells;

    /// <summary>
    /// Passing decodedCells skips decoding the snapshot again. When it is null, the cells are
    /// decoded from the snapshot here.
    /// </summary>
    public SnapshotBuildPlacementGrid(NavigationGridSnapshot snapshot, CellState[,]? decodedCells = null)
    {
        _snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
        _cells = decodedCells ?? snapshot.DecodeCells();
    }

    public float CellSize => _snapshot.CellSize;
    public float OriginX => _snapshot.OriginX;
    public float OriginZ => _snapshot.OriginZ;
    public int Width => _snapshot.Width;
    public int Height => _snapshot.Height;
    /// <summary>
    /// Returns the held array itself, so changes made through this property are seen by GetCell.
    /// </summary>
    public CellState[,] Cells => _cells;

    public CellState GetCell(int x, int z)
    {
        // The unsigned casts turn negative indices into very large values, so a single comparison
        // rejects both sides. For example, x = -1 becomes 4294967295 and is reported as Blocked.
        if ((uint)x >= _snapshot.Width || (uint)z >= _snapshot.Height)
            return CellState.Blocked;

        return _cells[x, z];
    }

    public (int X, int Z) WorldToGrid(float worldX, float worldZ)
        => _snapshot.WorldToGrid(worldX, worldZ);

    public (float X, float Z) GridToWorld(int gridX, int gridZ)
        => _snapshot.GridToWorld(gridX, gridZ);

    public IReadOnlyList<(int X, int Z)> GetCellsOverlappingBox(
        float centerX,
        float centerZ,
        float sizeX,
        float sizeZ,
        float padding = 0f)
        => _snapshot.GetCellsOverlappingBox(centerX, centerZ, sizeX, sizeZ, padding);
}

public readonly record struct SnapshotPlacementGridCandidate(
    int ArenaId,
    NavigationGridSnapshot GridSnapshot,
    CellState[,] Cells)
{
    /// <summary>
    /// If Cells is null, the adapter's constructor decodes the cells from GridSnapshot instead.
    /// </summary>
    public SnapshotBuildPlacementGrid CreateGridAdapter()
        => new(GridSnapshot, Cells);
}
