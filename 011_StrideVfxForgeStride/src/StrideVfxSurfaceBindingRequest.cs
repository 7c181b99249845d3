/*
 * Immutable record with value equality, grouping an owner, target tag, shader, priority and
 * parameter bindings.
 */
using StrideVfxForge.Core;

namespace StrideVfxForge.Stride;

public sealed record StrideVfxSurfaceBindingRequest(
    long OwnerId,
    string TargetTag,
    ShaderEffectSpec Shader,
    int Priority,
    VfxParameterBinding Parameters);
