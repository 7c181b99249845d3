/*
 * Buckets entities into square cells on the XZ plane so that radius and nearest-neighbour queries
 * scan only the cells their search square overlaps; Y is ignored throughout. Insert hashes a
 * position to a cell key, appends the entity with its position and radius, and records each newly
 * filled cell and the largest radius seen. Radius queries widen their search by that largest
 * radius, so a large entity whose centre lies in a farther cell is still found. Clear empties only
 * the active cells and keeps their lists for reuse. There is no per-entity removal, so the grid is
 * cleared and refilled rather than updated in place.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace BrileTec.Simulation.Physics;

/// <summary>
/// Spatial hash grid for efficient neighbor lookups in 2D space (XZ plane).
/// </summary>
public class SpatialHashGrid<T>
{
    private readonly float _cellSize;
    private readonly float _invCellSize;
    /// <summary>
    /// Per-cell lists stay in the dictionary after Clear, so the number of keys only grows as new
    /// cells are touched.
    /// </summary>
    private readonly Dictionary<long, List<(T entity, Vector3 position, float radius)>> _cells;
    /// <summary>
    /// Keys of cells that became non-empty since the last Clear; each key appears once, because
    /// Insert adds a key only when its cell list was empty.
    /// </summary>
    private readonly List<long> _activeCells;
    /// <summary>
    /// Largest non-negative radius inserted since the last Clear; radius queries pad their cell
    /// range by this amount.
    /// </summary>
    private float _maxEntityRadius;
    
    public float CellSize => _cellSize;
    public int ActiveCellCount => _activeCells.Count;
    public int EntityCount { get; private set; }
    
    public SpatialHashGrid(float cellSize = 3.0f)
    {
        if (cellSize <= 0)
            throw new ArgumentOutOfRangeException(nameof(cellSize), "Cell size must be positive");
            
        _cellSize = cellSize;
        _invCellSize = 1.0f / cellSize;
        _cells = new Dictionary<long, List<(T, Vector3, float)>>();
        _activeCells = new List<long>();
    }
    
    /// <summary>
    /// Clear all entities from the grid.
    /// </summary>
    public void Clear()
    {
        // Only the listed cells can hold entities, so the loop skips the rest of the dictionary
        // and keeps each list's capacity.
        foreach (var cellKey in _activeCells)
        {
            if (_cells.TryGetValue(cellKey, out var cell))
                cell.Clear();
        }
        _activeCells.Clear();
        EntityCount = 0;
        _maxEntityRadius = 0.0f;
    }
    
    /// <summary>
    /// Insert an entity into the grid.
    /// </summary>
    public void Insert(T entity, Vector3 position, float radius = 0.0f)
    {
        var cellKey = GetCellKey(position.X, position.Z);
        
        if (!_cells.TryGetValue(cellKey, out var cell))
        {
            cell = new List<(T, Vector3, float)>(4);
            _cells[cellKey] = cell;
        }
        
        // An empty list here is either new or was emptied by Clear, so the key is registered as
        // active exactly once per fill.
        if (cell.Count == 0)
            _activeCells.Add(cellKey);
        
        cell.Add((entity, position, radius));
        // A negative radius is stored as given but does not lower the padding, which never drops
        // below 0.
        _maxEntityRadius = MathF.Max(_maxEntityRadius, MathF.Max(0.0f, radius));
        EntityCount++;
    }
    
    public void Insert(T entity, float x, float z, float radius = 0.0f)
    {
        Insert(entity, new Vector3(x, 0.0f, z), radius);
    }
    
    /// <summary>
    /// Get entities within a radius.
    /// </summary>
    public void QueryRadius(Vector3 position, float radius, List<(T entity, float distance)> results, 
        T excludeEntity = default)
    {
        results.Clear();
        
        if (EntityCount == 0)
            return;
            
        // Cells are chosen from the padded square, but each hit is tested against radius plus that
        // entity's own radius. For example, with cell size 3, a query at X 4 with radius 1 and a
        // largest radius of 2 covers 4±3, which is cells 0 to 2 along X.
        var adjustedRadius = radius + _maxEntityRadius;
        
        var minCellX = (int)MathF.Floor((position.X - adjustedRadius) * _invCellSize);
        var maxCellX = (int)MathF.Floor((position.X + adjustedRadius) * _invCellSize);
        var minCellZ = (int)MathF.Floor((position.Z - adjustedRadius) * _invCellSize);
        var maxCellZ = (int)MathF.Floor((position.Z + adjustedRadius) * _invCellSize);

        // Exclusion is off when excludeEntity equals default(T), so a default-valued entity (null,
        // or 0 for int) can never be excluded.
        var hasExclude = !EqualityComparer<T>.Default.Equals(excludeEntity, default);
        
        for (int cellX = minCellX; cellX <= maxCellX; cellX++)
        {
            for (int cellZ = minCellZ; cellZ <= maxCellZ; cellZ++)
            {
                var cellKey = GetCellKey(cellX, cellZ);
                if (!_cells.TryGetValue(cellKey, out var cell) || cell.Count == 0)
                    continue;
                    
                foreach (var (entity, entityPos, entityRadius) in cell)
                {
                    if (hasExclude && EqualityComparer<T>.Default.Equals(entity, excludeEntity))
                        continue;
                        
                    var dx = entityPos.X - position.X;
                    var dz = entityPos.Z - position.Z;
                    var distanceSq = dx * dx + dz * dz;
                    
                    var combinedRadius = radius + entityRadius;
                    if (distanceSq <= combinedRadius * combinedRadius)
                    {
                        results.Add((entity, distanceSq));
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Get entities within a radius (simplified version without distance).
    /// </summary>
    public void QueryRadius(Vector3 position, float radius, List<T> results, 
        T excludeEntity = default)
    {
        results.Clear();
        
        if (EntityCount == 0)
            return;
            
        // Uses the same cell range and hit rules as the overload above but collects only the
        // entities.
        var adjustedRadius = radius + _maxEntityRadius;
        
        var minCellX = (int)MathF.Floor((position.X - adjustedRadius) * _invCellSize);
        var maxCellX = (int)MathF.Floor((position.X + adjustedRadius) * _invCellSize);
        var minCellZ = (int)MathF.Floor((position.Z - adjustedRadius) * _invCellSize);
        var maxCellZ = (int)MathF.Floor((position.Z + adjustedRadius) * _invCellSize);

        var hasExclude = !EqualityComparer<T>.Default.Equals(excludeEntity, default);
        
        for (int cellX = minCellX; cellX <= maxCellX; cellX++)
        {
            for (int cellZ = minCellZ; cellZ <= maxCellZ; cellZ++)
            {
                var cellKey = GetCellKey(cellX, cellZ);
                if (!_cells.TryGetValue(cellKey, out var cell) || cell.Count == 0)
                    continue;
                    
                foreach (var (entity, entityPos, entityRadius) in cell)
                {
                    if (hasExclude && EqualityComparer<T>.Default.Equals(entity, excludeEntity))
                        continue;
                        
                    var dx = entityPos.X - position.X;
                    var dz = entityPos.Z - position.Z;
                    var distanceSq = dx * dx + dz * dz;
                    
                    var combinedRadius = radius + entityRadius;
                    if (distanceSq <= combinedRadius * combinedRadius)
                    {
                        results.Add(entity);
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Find nearest entity within range.
    /// </summary>
    public (T entity, float distance) FindNearest(Vector3 position, float maxRange, 
        T excludeEntity = default)
    {
        var nearestEntity = default(T)!;
        // The search starts at maxRange squared and uses a strict less-than, so only entities
        // strictly inside maxRange qualify. Entity radii are ignored here and the cell range is
        // not padded.
        var nearestDistanceSq = maxRange * maxRange;
        
        if (EntityCount == 0)
            return (nearestEntity, MathF.Sqrt(nearestDistanceSq));
            
        var minCellX = (int)MathF.Floor((position.X - maxRange) * _invCellSize);
        var maxCellX = (int)MathF.Floor((position.X + maxRange) * _invCellSize);
        var minCellZ = (int)MathF.Floor((position.Z - maxRange) * _invCellSize);
        var maxCellZ = (int)MathF.Floor((position.Z + maxRange) * _invCellSize);

        var hasExclude = !EqualityComparer<T>.Default.Equals(excludeEntity, default);
        
        for (int cellX = minCellX; cellX <= maxCellX; cellX++)
        {
            for (int cellZ = minCellZ; cellZ <= maxCellZ; cellZ++)
            {
                var cellKey = GetCellKey(cellX, cellZ);
                if (!_cells.TryGetValue(cellKey, out var cell) || cell.Count == 0)
                    continue;
                    
                foreach (var (entity, entityPos, _) in cell)
                {
                    if (hasExclude && EqualityComparer<T>.Default.Equals(entity, excludeEntity))
                        continue;
                        
                    var dx = entityPos.X - position.X;
                    var dz = entityPos.Z - position.Z;
                    var distanceSq = dx * dx + dz * dz;
                    
                    if (distanceSq < nearestDistanceSq)
                    {
                        nearestDistanceSq = distanceSq;
                        nearestEntity = entity;
                    }
                }
            }
        }
        
        // If nothing was closer than maxRange, this returns default(T) paired with maxRange, the
        // same as the empty-grid return above.
        return (nearestEntity, MathF.Sqrt(nearestDistanceSq));
    }
    
    /// <summary>
    /// Get all entities in a cell (useful for debugging).
    /// </summary>
    public IEnumerable<T> GetEntitiesInCell(int cellX, int cellZ)
    {
        // Any cell coordinates are accepted; a cell that was never filled or was emptied by Clear
        // yields nothing.
        var cellKey = GetCellKey(cellX, cellZ);
        if (_cells.TryGetValue(cellKey, out var cell))
        {
            foreach (var (entity, _, _) in cell)
                yield return entity;
        }
    }
    
    /// <summary>
    /// Convert world coordinates to grid cell coordinates.
    /// </summary>
    public (int cellX, int cellZ) WorldToCell(float worldX, float worldZ)
    {
        // Uses the same flooring as GetCellKey, so negative coordinates round down: with cell size
        // 3, X -0.5 falls in cell -1, not 0.
        var cellX = (int)MathF.Floor(worldX * _invCellSize);
        var cellZ = (int)MathF.Floor(worldZ * _invCellSize);
        return (cellX, cellZ);
    }
    
    private long GetCellKey(float worldX, float worldZ)
    {
        int cellX = (int)MathF.Floor(worldX * _invCellSize);
        int cellZ = (int)MathF.Floor(worldZ * _invCellSize);
        return GetCellKey(cellX, cellZ);
    }
    
    private static long GetCellKey(int cellX, int cellZ)
    {
        // Combine into a single long for the dictionary key.
        return ((long)cellX << 32) | (uint)cellZ;
    }
}
