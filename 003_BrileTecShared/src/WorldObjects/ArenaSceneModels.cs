namespace BrileTec.Shared.WorldObjects;

/// <summary>
/// Wall box given by a position and a size. Size defaults to one on each axis, so a wall built
/// without it is a unit box rather than a zero-sized one.
/// </summary>
public sealed record ArenaSceneWall
{
    public System.Numerics.Vector3 Position { get; init; }

    public System.Numerics.Vector3 Size { get; init; } = System.Numerics.Vector3.One;

    public int Role { get; init; }
}

/// <summary>
/// Each collection defaults to an empty array, so readers can iterate it without a null check
/// unless a caller sets null explicitly. Record equality compares these arrays by reference, not by
/// their contents.
/// </summary>
public sealed record ArenaSceneDefinition
{
    public string Id { get; init; } = "";

    public int ArenaIndex { get; init; }

    public ArenaSceneWall[] Walls { get; init; } = new ArenaSceneWall[0];

    public System.Numerics.Vector3[] SpawnPoints { get; init; } = new System.Numerics.Vector3[0];

    public AuthoredObjectPlacement[] Placements { get; init; } = System.Array.Empty<AuthoredObjectPlacement>();
}

/// <summary>
/// Rotation defaults to identity and Size to one on each axis, so a collider built without them is
/// an unrotated unit shape. The four flags default to false, so it blocks nothing until they are
/// set.
/// </summary>
public sealed record ResolvedObjectCollider
{
    public string Id { get; init; } = "";

    public ObjectColliderShape Shape { get; init; }

    public System.Numerics.Vector3 Position { get; init; }

    public System.Numerics.Quaternion Rotation { get; init; } = System.Numerics.Quaternion.Identity;

    public System.Numerics.Vector3 Size { get; init; } = System.Numerics.Vector3.One;

    public bool Solid { get; init; }

    public bool Jumpable { get; init; }

    public bool BlocksProjectiles { get; init; }

    public bool BlocksLineOfSight { get; init; }
}

public sealed record ResolvedObjectPlacement
{
    public int Id { get; init; }

    public int ArenaIndex { get; init; }

    public string AssetId { get; init; } = "";

    public string AssetFamily { get; init; } = "";

    public int AssetKind { get; init; }

    public int AssetVariant { get; init; }

    public string GeometryHash { get; init; } = "";

    /// <summary>
    /// Unlike Breakable, these two flags default to true when left unset.
    /// </summary>
    public bool CastsShadow { get; init; } = true;

    public bool Inked { get; init; } = true;

    public bool Breakable { get; init; }

    public int MaxHealth { get; init; }

    public int Health { get; init; }

    public System.Numerics.Vector3 Position { get; init; }

    public System.Numerics.Quaternion Rotation { get; init; } = System.Numerics.Quaternion.Identity;

    public System.Numerics.Vector3 Scale { get; init; } = System.Numerics.Vector3.One;

    public ObjectIntactState State { get; init; }

    /// <summary>
    /// Record equality compares this array by reference, so two placements with equal colliders in
    /// separate arrays are not equal.
    /// </summary>
    public ResolvedObjectCollider[] Components { get; init; } = System.Array.Empty<ResolvedObjectCollider>();

    public string CanonicalHash { get; init; } = "";
}
