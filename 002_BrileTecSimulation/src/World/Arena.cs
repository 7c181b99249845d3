using System;
using System.Collections.Generic;
using System.Linq;
using Stride.Core.Mathematics;
using BrileTec.Shared.WorldObjects;

namespace BrileTec.Simulation.World;

/// <summary>
/// Tracks the arena wall segments for collision detection.
/// </summary>
public class ArenaLayout
{
    /// <summary>
    /// Null until the first seam query or BuildWallIndex fills it.
    /// </summary>
    private VisibilityWallSeam[]? _visibilityWallSeams;

    // ─── Core walls ────────────────────────────────────────────

    public List<WallSegment> Walls { get; } = new();
    public List<ArenaWallRole> WallRoles { get; } = new();

    // ─── Tactical elements ──────────────────────────────────────

    public List<Vector3> SpawnPoints { get; } = new();
    public List<CoverProp> CoverProps { get; } = new();

    /// <summary>Semantic object placements used by the shared WorldObjects renderer and collider pipeline.</summary>
    public List<ResolvedObjectPlacement> ObjectPlacements { get; } = new();
    internal List<ResolvedObjectPlacement> DynamicObjectPlacements { get; } = new();
    /// <summary>Unique one-to-one source-plan identifier for the retained route/object plan.</summary>
    public string ObjectPlanHash { get; set; } = "";
    /// <summary>Deterministic route + object topology identity for retained navigation graph reuse.</summary>
    public string ObjectWorldLayoutHash { get; set; } = "";

    // ─── Visual-only geometry (no collision) ────────────────────
    // These walls are rendered for visual interest but are NOT placed in
    // Walls collection, so they don't block movement or visibility.

    public List<WallSegment> DecorativeWalls { get; } = new();
    public List<CoverProp> Pillars { get; } = new();

    /// <summary>Movement-only authored doors.</summary>
    public List<DoorDefinition> Doors { get; } = new();

    // ─── Spatial properties ─────────────────────────────────────

    /// <summary>Half-extents for structural generation and bot sampling.</summary>
    public Vector2 MovementBounds { get; init; }

    /// <summary>Internal solid boundary used by pathfinding.</summary>
    public Vector2 NavigationBounds { get; init; }
    public float WallHeight { get; init; } = 4.0f;
    public int ArenaIndex { get; init; }
    public Vector3 Offset { get; init; }
    public ArenaTheme Theme { get; init; } = ArenaTheme.Fortress;
    /// <summary>
    /// Derived collision revision for repeatable dynamic props. This is deliberately a
    /// separate revision line from the immutable authored topology/nav-source hashes.
    /// </summary>
    internal long DynamicObjectRevision { get; set; }

    /// <summary>Monotonic one-to-one plan/render source identity within a session.</summary>
    public long ObjectPlanRevision { get; set; }

    public ArenaLayout CopyForSnapshot()
    {
        // The seam cache and WallIndex are not carried over. The copy builds seams on its first
        // query, and its WallIndex stays null until BuildWallIndex runs on it.
        var copy = new ArenaLayout
        {
            MovementBounds = MovementBounds, NavigationBounds = NavigationBounds,
            WallHeight = WallHeight, ArenaIndex = ArenaIndex,
            Offset = Offset, Theme = Theme,
            ObjectPlanHash = ObjectPlanHash,
            ObjectPlanRevision = ObjectPlanRevision,
            ObjectWorldLayoutHash = ObjectWorldLayoutHash
        };
        // WallSegment, CoverProp and DoorDefinition are structs, so these ranges copy values.
        // Edits to the copy's walls or props leave this layout untouched.
        copy.Walls.AddRange(Walls); copy.WallRoles.AddRange(WallRoles);
        copy.SpawnPoints.AddRange(SpawnPoints); copy.CoverProps.AddRange(CoverProps);
        copy.DecorativeWalls.AddRange(DecorativeWalls); copy.Pillars.AddRange(Pillars);
        copy.Doors.AddRange(Doors);
        foreach (var placement in ObjectPlacements)
            copy.ObjectPlacements.Add(placement with { Components = (ResolvedObjectCollider[])placement.Components.Clone() });
        return copy;
    }

    // ─── Helper properties ──────────────────────────────────────

    public int WallCount => Walls.Count;

    /// <summary>Optional parallel metadata. Folded-shell runs legitimately lack it.</summary>
    public bool HasWallRoles => WallRoles.Count == Walls.Count;
    public bool TryGetWallRole(int wallIndex, out ArenaWallRole role)
    {
        // Roles are only trusted when they run exactly parallel to Walls. Any count mismatch
        // disables every lookup.
        if (wallIndex >= 0 && wallIndex < Walls.Count && HasWallRoles)
        {
            role = WallRoles[wallIndex];
            return true;
        }
        // Failure still yields Structural, so callers that ignore the return value treat unknown
        // walls as structural.
        role = ArenaWallRole.Structural;
        return false;
    }

    public bool TryGetWallRole(WallSegment wall, out ArenaWallRole role)
    {
        if (HasWallRoles)
            for (int i = 0; i < Walls.Count; i++)
            {
                WallSegment candidate = Walls[i];
                // This is exact float equality on Center and Size, so a wall that has been moved
                // or rebuilt will not match. When walls are duplicated, the first index wins.
                if (candidate.Center == wall.Center && candidate.Size == wall.Size)
                {
                    role = WallRoles[i];
                    return true;
                }
            }
        role = ArenaWallRole.Structural;
        return false;
    }

    // ─── Spatial index (optional — built by BuildWallIndex) ──────

    /// <summary>
    /// Optional grid-based spatial index for fast wall queries.
    /// </summary>
    public WallSpatialIndex? WallIndex { get; set; }

    // ─── Visibility seam query ───────────────────────────────────

    /// <summary>
    /// Returns the visibility seam topology for Walls. Computed lazily — the first
    /// call builds it; subsequent calls return the cached result.
    /// </summary>
    public VisibilityWallSeam[] GetVisibilityWallSeams()
    {
        // Once cached, the result is not refreshed when Walls changes. Only BuildWallIndex
        // recomputes it. Keep the 0.06f here the same as in BuildWallIndex.
        return _visibilityWallSeams ??= VisibilityWallSeamTopology.Build(Walls, 0.06f);
    }

    /// <summary>Builds the spatial index from the Walls list with wall roles.
    /// Call after all walls have been added.</summary>
    public void BuildWallIndex(float cellSize = 10.0f)
    {
        // Rebuilt unconditionally, so the index and later seam queries share one seam array that
        // matches the current Walls.
        _visibilityWallSeams = VisibilityWallSeamTopology.Build(Walls, 0.06f);
        // Roles are passed as null rather than misaligned when counts differ.
        WallIndex = new WallSpatialIndex(Walls, _visibilityWallSeams, cellSize, HasWallRoles ? WallRoles : null);
    }
}

/// <summary>Movement-only authored door cut within a known wall host.</summary>
public readonly record struct DoorDefinition(Vector3 Center, Vector3 Size, bool SpansX);

public struct WallSegment
{
    public Vector3 Center { get; set; }
    public Vector3 Size { get; set; }

    public WallSegment(Vector3 center, Vector3 size)
    {
        Center = center;
        Size = size;
    }

    /// <summary>Lowest corner of the box.</summary>
    public readonly Vector3 Min => Center - Size * 0.5f;

    /// <summary>Highest corner of the box.</summary>
    public readonly Vector3 Max => Center + Size * 0.5f;
}

public struct CoverProp
{
    public Vector3 Center { get; set; }
    public Vector3 Size { get; set; }
    /// <summary>Legacy low rail. Height must still fit the controller stride/jump arc.</summary>
    public bool IsLowJumpable { get; set; }
    /// <summary>Column/pillar/barrel/shelter silhouette with a rounded footprint.</summary>
    public bool IsRoundedFootprint { get; set; }
    /// <summary>Legacy low rail that the simulated jump arc can traverse.</summary>
    public readonly bool HasJumpClearance(float jumpHeight) =>
        IsLowJumpable && float.IsFinite(jumpHeight) && jumpHeight >= Size.Y + 0.01f;
    /// <summary>
    /// Both flags default to false, so a prop only counts as jumpable or rounded when that is set
    /// explicitly.
    /// </summary>
    public CoverProp(Vector3 center, Vector3 size) { Center = center; Size = size; IsLowJumpable = false; IsRoundedFootprint = false; }
}

public static class ArenaPerimeterClassifier
{
    public const float DefaultTolerance = 1.25f;
    private const float BoundarySpanFraction = 0.22f;
    private const float MinimumBoundarySpan = 14f;
    private const float MaximumBoundaryBarrierThickness = 4f;

    public static bool IsPerimeterWall(Vector3 wallCenter, Vector3 wallSize, Vector3 arenaCenter, float halfBoundsX, float halfBoundsZ, float tolerance = DefaultTolerance)
    {
        // Distance from the arena centre to the wall's far face on X. Abs tolerates negative
        // sizes.
        float minX = MathF.Abs(wallCenter.X - arenaCenter.X) + MathF.Abs(wallSize.X) * 0.5f;
        float minZ = MathF.Abs(wallCenter.Z - arenaCenter.Z) + MathF.Abs(wallSize.Z) * 0.5f;
        // A perimeter is an extended barrier, not a coincidentally equal
        // central obstacle.
        float requiredZSpan = ResolveMinimumBoundarySpan(halfBoundsZ), requiredXSpan = ResolveMinimumBoundarySpan(halfBoundsX);
        float xThickness = MathF.Abs(wallSize.X), zThickness = MathF.Abs(wallSize.Z);
        // True perimeters have either the required span or a plausibly thin barrier.
        bool pastXBoundary = minX >= halfBoundsX - tolerance
            && (zThickness >= requiredZSpan || xThickness <= MaximumBoundaryBarrierThickness);
        bool pastZBoundary = minZ >= halfBoundsZ - tolerance
            && (xThickness >= requiredXSpan || zThickness <= MaximumBoundaryBarrierThickness);
        return pastXBoundary || pastZBoundary;
    }
    private static float ResolveMinimumBoundarySpan(float halfBounds)
        => MathF.Max(MinimumBoundarySpan, halfBounds * 2f * BoundarySpanFraction);
}

/// <summary>Derived coverage evidence for a coherent movement region.</summary>
public readonly record struct RouteCoverageSample(
    float Coverage,
    float Bareness,
    float Across,
    float Along,
    float Traffic
)
{
    /// <summary>
    /// Traffic is 1 here while every other field is 0.
    /// </summary>
    public static RouteCoverageSample Empty => new(0f, 0f, 0f, 0f, 1f);
}
