namespace BrileTec.Shared.Navigation;

/// <summary>
/// Per-cell navigation/footprint state. Byte-backed so it can be packed into
/// the existing terrain-cell byte stream without re-shaping the wire format.
/// </summary>
public enum CellState : byte
{
    /// <summary>Free for movement and where structures may be placed.</summary>
    Open = 0,

    /// <summary>Permanently unwalkable (cliff, water, kill-zone). Authored or generated.</summary>
    Blocked = 1,

    /// <summary>An entity footprint currently occupies this cell. Distinct from structures.</summary>
    Occupied = 2,

    /// <summary>Dynamic block (destroyable obstacle). Set/cleared by gameplay events.</summary>
    DynamicBlock = 3,

    /// <summary>Explicitly inaccessible (e.g. printed but not reachable on this map).</summary>
    Inaccessible = 4,

    /// <summary>Reserved for an ongoing construction (structure under build, no longer free).</summary>
    ConstructionReserved = 5,
}
