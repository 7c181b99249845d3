using System.Collections.Generic;
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;

namespace BrileTec.Shared.Building
{
    /// <summary>
    /// The stable result of one placement decision. Success remains zero so
    /// callers can cache and compare an explicit decision without parsing text.
    /// </summary>
    public enum BuildPlacementFailureReason : byte
    {
        None = 0,
        PlayerUnavailable = 1,
        InvalidTemplate = 2,
        ArenaUnavailable = 3,
        GridUnavailable = 4,
        InvalidGridCell = 5,
        OutOfBounds = 6,
        OutOfRange = 7,
        BlockedFootprint = 8,
        TooCloseToTower = 9,
        MissingMaterials = 10,
        LineTooLong = 11,
        PlacementCapReached = 12,
        /// <summary>
        /// These three are the rejections matching the non-buildable SettlementZone names.
        /// </summary>
        PublicCombatZone = 13,
        RequiredRoute = 14,
        CivicProtected = 15,
        /// <summary>
        /// Values are explicit and cached by callers, so new reasons go after SteepSlope.
        /// </summary>
        SteepSlope = 16
    }

    /// <summary>Minimal footprint queries used before touching the client grid.</summary>
    public interface IBuildPlacementGrid
    {
        float CellSize { get; }
        float OriginX { get; }
        float OriginZ { get; }
        int Width { get; }
        int Height { get; }
        /// <summary>
        /// The coordinates are grid cells, not world units; WorldToGrid and GridToWorld convert
        /// between the two using CellSize and the origin.
        /// </summary>
        CellState GetCell(int x, int z);
        (int X, int Z) WorldToGrid(float worldX, float worldZ);
        (float X, float Z) GridToWorld(int gridX, int gridZ);
        /// <summary>
        /// With padding left at 0, only cells touched by the exact box are returned.
        /// </summary>
        IReadOnlyList<(int X, int Z)> GetCellsOverlappingBox(
            float centerX,
            float centerZ,
            float sizeX,
            float sizeZ,
            float padding = 0f);
    }
}
