/*
 * Immutable record bundling one effect sample's identifier, level, quality tier, age and coverage.
 */
namespace StrideVfxForge.Core;

/// <summary>
/// Compiler-generated equality compares all five positional values, strings included.
/// </summary>
public sealed record VfxWarmupSample(string EffectId, int Level, VfxQualityTier Quality, float AgeSeconds, string Coverage);
