/*
 * Two IVfxAnchor implementations turn a Stride transform plus a local offset into a world position
 * and a normalized forward direction. The delegate anchor resolves its transform again on every
 * query and can fail, so it caches the last forward it saw. The entity anchor binds one transform
 * for good and always succeeds.
 */
using System;
using StrideVfxForge.Core;
using Stride.Core.Mathematics;
using Stride.Engine;

namespace StrideVfxForge.Stride;

public sealed class StrideDelegateAnchor(Func<TransformComponent?> resolve, Vector3 localOffset = default) : IVfxAnchor
{
    private readonly Func<TransformComponent?> _resolve = resolve ?? throw new ArgumentNullException(nameof(resolve));
    private readonly Vector3 _localOffset = localOffset;
    /// <summary>
    /// Defaults to +Z until the first successful query. It keeps the last resolved value while the
    /// callback returns null.
    /// </summary>
    private VfxVec3 _lastForward = new(0f, 0f, 1f);

    public VfxVec3 Forward => _lastForward;

    /// <summary>
    /// False while the callback finds no transform. Otherwise the offset is taken through the
    /// transform's world matrix, and the transform's forward becomes <see cref="Forward"/>.
    /// </summary>
    public bool TryGetWorldPosition(out VfxVec3 worldPosition)
    {
        if (_resolve() is not { } transform)
        {
            worldPosition = default;
            return false;
        }

        var world = transform.WorldMatrix;
        var forward = world.Forward;
        forward.Normalize();
        _lastForward = forward.ToVfx();
        worldPosition = Vector3.TransformCoordinate(_localOffset, world).ToVfx();
        return true;
    }
}

public sealed class StrideEntityAnchor : IVfxAnchor
{
    private readonly TransformComponent _transform;
    private readonly Vector3 _localOffset;

    /// <summary>
    /// The null check runs inline because .Transform is read before the other constructor runs.
    /// </summary>
    public StrideEntityAnchor(Entity entity, Vector3 localOffset = default)
        : this((entity ?? throw new ArgumentNullException(nameof(entity))).Transform, localOffset)
    {
    }

    public StrideEntityAnchor(TransformComponent transform, Vector3 localOffset = default)
    {
        _transform = transform ?? throw new ArgumentNullException(nameof(transform));
        _localOffset = localOffset;
    }

    public VfxVec3 Forward
    {
        get
        {
            // Read fresh on each call. Normalizing removes any scale carried in the world matrix.
            var f = _transform.WorldMatrix.Forward;
            f.Normalize();
            return f.ToVfx();
        }
    }

    /// <summary>The local offset taken through the transform's world matrix; always available.</summary>
    public bool TryGetWorldPosition(out VfxVec3 worldPosition)
    {
        worldPosition = Vector3.TransformCoordinate(_localOffset, _transform.WorldMatrix).ToVfx();
        return true;
    }
}
