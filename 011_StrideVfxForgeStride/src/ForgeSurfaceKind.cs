namespace StrideVfxForge.Stride;

/// <summary>Stable semantic render surface family.</summary>
public enum ForgeSurfaceKind
{
    /// <summary>
    /// Surface kinds are listed by name. Inserting or reordering members shifts their underlying
    /// values.
    /// </summary>
    Steel,
    Gold,
    Bronze,
    Crystal,
    Glass,
}
