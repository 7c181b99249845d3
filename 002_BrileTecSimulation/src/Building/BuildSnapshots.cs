namespace BrileTec.Simulation.Building;

/// <summary>
/// Environment inputs describing a tower's build structure.
/// </summary>
public record struct BuildStructureEnvironmentSnapshot(
    int TowerId,
    BuildStructureEnvironmentKind Kind,
    bool IsGate,
    float HeightScale,
    BuildEnvironmentLosMode LosMode);

/// <summary>
/// Buildable wall/gate slots live in immutable static arena definitions, so the
/// environment snapshot intentionally uses that static kind rather than a
/// mutable runtime lifecycle.
/// </summary>
public record struct StaticWallEnvironmentSnapshot(
    int ArenaIndex,
    int WallIndex,
    BuildStructureEnvironmentKind Kind,
    bool IsGate,
    float HeightScale,
    BuildEnvironmentLosMode LosMode);

/// <summary>
/// Occlusion box (XZ centre and size) over an area enclosed by built or static walls; clients fade
/// what lies inside by Strength.
/// </summary>
public readonly record struct BuildEnclosedAreaOcclusionSnapshot(
    int AreaId,
    int ArenaIndex,
    System.Numerics.Vector2 Center,
    System.Numerics.Vector2 Size,
    float Strength);

/// <summary>
/// Box (XZ centre and size) that keeps sunlight out, one per roofed span of an enclosed area.
/// </summary>
public readonly record struct BuildSunShadowBlockerSnapshot(
    int AreaId,
    int ArenaIndex,
    System.Numerics.Vector2 Center,
    System.Numerics.Vector2 Size,
    float Strength);

/// <summary>
/// Run of adjacent built wall cells merged into one rectangle for rendering.
/// </summary>
public readonly record struct BuiltWallSegmentSnapshot(
    int ArenaIndex,
    int SegmentId,
    System.Numerics.Vector2 Center,
    System.Numerics.Vector2 Size,
    byte StyleTier,
    float HeightScale);

/// <summary>
/// An enclosed area that existed before and is gone now, so clients drop its occlusion and roof.
/// </summary>
public readonly record struct BuildEnclosedAreaRemovalSnapshot(int ArenaIndex, int AreaId);

/// <summary>
/// Everything clients need to render the build environment: per-structure and per-static-wall
/// kinds, enclosed-area occlusion, sun-shadow blockers, merged built walls, removed areas and roof
/// regions. Lists left null are empty.
/// </summary>
public sealed class BuildEnvironmentSnapshot
{
    public static BuildEnvironmentSnapshot Empty { get; } = new(
        Array.Empty<BuildStructureEnvironmentSnapshot>(),
        Array.Empty<StaticWallEnvironmentSnapshot>(),
        Array.Empty<BuildEnclosedAreaOcclusionSnapshot>(),
        Array.Empty<BuildSunShadowBlockerSnapshot>());

    public BuildEnvironmentSnapshot(
        IReadOnlyList<BuildStructureEnvironmentSnapshot> structures,
        IReadOnlyList<StaticWallEnvironmentSnapshot> staticWalls,
        IReadOnlyList<BuildEnclosedAreaOcclusionSnapshot> enclosedAreaOcclusions,
        IReadOnlyList<BuildSunShadowBlockerSnapshot> sunShadowBlockers,
        IReadOnlyList<BuiltWallSegmentSnapshot>? builtWallSegments = null,
        IReadOnlyList<BuildEnclosedAreaRemovalSnapshot>? removedEnclosedAreas = null,
        IReadOnlyList<BuildRoofRegion>? roofRegions = null)
    {
        Structures = structures ?? Array.Empty<BuildStructureEnvironmentSnapshot>();
        StaticWalls = staticWalls ?? Array.Empty<StaticWallEnvironmentSnapshot>();
        EnclosedAreaOcclusions = enclosedAreaOcclusions ?? Array.Empty<BuildEnclosedAreaOcclusionSnapshot>();
        SunShadowBlockers = sunShadowBlockers ?? Array.Empty<BuildSunShadowBlockerSnapshot>();
        BuiltWallSegments = builtWallSegments ?? Array.Empty<BuiltWallSegmentSnapshot>();
        RemovedEnclosedAreas = removedEnclosedAreas ?? Array.Empty<BuildEnclosedAreaRemovalSnapshot>();
        RoofRegions = roofRegions ?? Array.Empty<BuildRoofRegion>();
    }

    public IReadOnlyList<BuildStructureEnvironmentSnapshot> Structures { get; }
    public IReadOnlyList<StaticWallEnvironmentSnapshot> StaticWalls { get; }
    public IReadOnlyList<BuildEnclosedAreaOcclusionSnapshot> EnclosedAreaOcclusions { get; }
    public IReadOnlyList<BuildSunShadowBlockerSnapshot> SunShadowBlockers { get; }
    public IReadOnlyList<BuiltWallSegmentSnapshot> BuiltWallSegments { get; }
    public IReadOnlyList<BuildEnclosedAreaRemovalSnapshot> RemovedEnclosedAreas { get; }
    public IReadOnlyList<BuildRoofRegion> RoofRegions { get; }

    public bool IsEmpty => Structures.Count == 0 && StaticWalls.Count == 0
        && EnclosedAreaOcclusions.Count == 0 && SunShadowBlockers.Count == 0
        && BuiltWallSegments.Count == 0 && RemovedEnclosedAreas.Count == 0 && RoofRegions.Count == 0;
}
