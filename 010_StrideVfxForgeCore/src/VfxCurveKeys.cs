namespace StrideVfxForge.Core;

/// <summary>One key of a scalar curve; Key is normalized time in 0..1.</summary>
public readonly record struct VfxFloatKey(float Key, float Value);

/// <summary>One stop of a colour ramp; Key is normalized time in 0..1.</summary>
public readonly record struct VfxColorStop(float Key, VfxColor Color);

/// <summary>One key of a vector curve; Key is normalized time in 0..1.</summary>
public readonly record struct VfxVectorKey(float Key, VfxVec3 Value);
