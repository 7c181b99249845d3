namespace StrideVfxForge.Core;

/// <summary>Rubric category used for deterministic combat VFX score aggregation.</summary>
public enum VfxScoreCategory { Shape, Color, Motion, Cohesion, Readability, Technical }
