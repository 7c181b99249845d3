namespace BrileTec.Simulation.Building;

/// <summary>
/// Environment inputs describing a tower's build structure.
/// </summary>
public readonly record struct BuildStructureEnvironmentSnapshot(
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
public readonly record struct StaticWallEnvironmentSnapshot(
    int ArenaIndex,
    int WallIndex,
    BuildStructureEnvironmentKind Kind,
    bool IsGate,
    float HeightScale,
    BuildEnvironmentLosMode LosMode);
