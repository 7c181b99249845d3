/*
 * Immutable data records for authored world objects: a definition holds an array of component
 * records, each with geometry index data, a collider shape, a pose and blocking flags, while a
 * placement positions an asset by string id within an arena. All properties are init-only, so
 * values are set once in object initializers, and record equality compares the array properties by
 * reference.
 */
using System;
using System.Numerics;

namespace BrileTec.Shared.WorldObjects;

public sealed record ObjectComponentDefinition
{
    public string Id { get; init; } = "";
    /// <summary>
    /// No default, so this stays null unless set, unlike Id, which starts empty.
    /// </summary>
    public string GeometryComponent { get; init; }
    public string GeometryHash { get; init; }
    public string[] MaterialReferences { get; init; } = Array.Empty<string>();
    public int FirstIndex { get; init; }
    public int IndexCount { get; init; }
    public ObjectGeometryIndexRange[] IndexRanges { get; init; } = Array.Empty<ObjectGeometryIndexRange>();
    public ObjectColliderShape Shape { get; init; }
    public Vector3 Position { get; init; }
    /// <summary>
    /// Identity and one defaults leave an unset component unrotated and at unit size rather than
    /// zero size.
    /// </summary>
    public Quaternion Rotation { get; init; } = Quaternion.Identity;
    public Vector3 Size { get; init; } = Vector3.One;
    public bool Solid { get; init; }
    public bool Jumpable { get; init; }
    public bool BlocksProjectiles { get; init; }
    public bool BlocksLineOfSight { get; init; }
}

public sealed record AuthoredObjectDefinition
{
    public string Id { get; init; } = "";
    public string AssetFamily { get; init; } = "";
    public int AssetKind { get; init; }
    public int AssetVariant { get; init; }
    public ObjectComponentDefinition[] Components { get; init; } = Array.Empty<ObjectComponentDefinition>();
    /// <summary>
    /// Shadow casting and inking start true and must be switched off explicitly.
    /// </summary>
    public bool CastsShadow { get; init; } = true;
    public bool Inked { get; init; } = true;
    public bool FollowsSlope { get; init; }
    public bool Canopy { get; init; }
    public bool Breakable { get; init; }
    public int MaxHealth { get; init; }
    public float FootprintHeight { get; init; }
    public Vector3 Extents { get; init; }
    public string GeometryHash { get; init; }
    public string[] MaterialReferences { get; init; } = Array.Empty<string>();
}

public sealed record AuthoredObjectPlacement
{
    public int Id { get; init; }
    public int ArenaIndex { get; init; }
    public string AssetId { get; init; } = "";
    public Vector3 Position { get; init; }
    public Quaternion Rotation { get; init; } = Quaternion.Identity;
    public Vector3 Scale { get; init; } = Vector3.One;
    public ObjectSlopePolicy SlopePolicy { get; init; }
}
