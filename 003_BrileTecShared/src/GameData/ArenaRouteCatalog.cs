using System.Text.Json;

namespace BrileTec.Shared.GameData;

/// <summary>Reads deterministic arena-to-arena routes from the validated catalog
/// snapshot.</summary>
public static class ArenaRouteCatalog
{
    /// <summary>Resolves every route in apply order across themes. The catalog snapshot
    /// when PostgreSQL-backed (or any test-injected) themes are present, otherwise the
    /// embedded defaults, beginning with the shared current road graph.</summary>
    public static IEnumerable<ArenaRouteDefinition> Resolve(GameDataCatalog? catalog = null)
    {
        // With no catalog given, the process-wide shared snapshot is used.
        catalog ??= GameDataCatalog.Shared;
        // Any present theme replaces the embedded routes entirely; the two are never merged. The
        // embedded list is built once, thread-safely, on first use.
        return catalog.ArenaThemes.Count > 0
            ? catalog.ArenaThemes.Values.SelectMany(t => t.Routes)
            : Embedded.Value;
    }

    /// <summary>The current embedded authored loop expressed as routes. Wilderness
    /// endpoints are explicit no-destination posts; no arena index is inferred from
    /// those coordinates.</summary>
    private static readonly Lazy<IReadOnlyList<ArenaRouteDefinition>> Embedded = new(() =>
        Array.AsReadOnly(GameDataDefaults.BuildArenaThemes().SelectMany(t => t.Routes).ToArray()));
}

public sealed class ArenaRoutePoint
{
    public float X { get; set; }
    public float Z { get; set; }
    public float? HalfWidth { get; set; }
    public int? PassageDestination { get; set; }
    /// <summary>Explicit curve direction where it cannot be derived from neighboring points.</summary>
    public float? IncomingX { get; set; }
    public float? IncomingZ { get; set; }
    public float? OutgoingX { get; set; }
    public float? OutgoingZ { get; set; }
    /// <summary>Stable connection identity of the crossing at this point, the same value
    /// written on both sides of a seam between two arenas. Empty where no stable identity
    /// is declared.</summary>
    public string ConnectionId { get; set; } = string.Empty;
}

public sealed class ArenaRouteDefinition
{
    public string Id { get; set; } = string.Empty;
    public int ArenaIndex { get; set; }
    public string Surface { get; set; } = "TroddenPath";
    /// <summary>
    /// When JSON omits these properties, deserialization leaves the initializer values in place,
    /// for example a half-width of 2.4 and a strength of 0.8.
    /// </summary>
    public float HalfWidth { get; set; } = 2.4f;
    public float Strength { get; set; } = 0.8f;
    /// <summary>Taper the ribbon to a point over the final stretch of the polyline so
    /// a road that ends mid-wilderness narrows into blended terrain rather than
    /// ending flat across its full width.</summary>
    public bool TaperEnds { get; set; }
    public List<ArenaRoutePoint> Points { get; set; } = new();
    /// <summary>Dirt-road class applied to every segment on blend. Only meaningful for
    /// TroddenPath surface; ignored on any other surface.</summary>
    public string RoadClass { get; set; } = "Trail";
    /// <summary>Whole-road fallback destination for roads with no per-point
    /// crossings; a per-point <see cref="ArenaRoutePoint.PassageDestination"/>
    /// takes precedence.</summary>
    public int? PassageDestination { get; set; }
}

public static class BuildPieceTemplateIds
{
    public const int GuardianEmitter = 3001;
    public const int SpikeTrap = 3002;
    public const int FieldFloor = 4001;
    public const int WoodenWall = 4002;
    public const int FieldDoor = 4003;
    public const int StoneWall = 4004;
    public const int StrengthenedWall = 4005;
    public const int SettlementGate = 4006;
    public const int CastleGate1x1 = 4101;
    public const int CastleGate2x1 = 4102;
    public const int CastleGate3x1 = 4103;

    /// <summary>
    /// This must list exactly the ids that IsWallVariant tests.
    /// </summary>
    public static readonly int[] WallVariants = { WoodenWall, StoneWall, StrengthenedWall };

    /// <summary>
    /// This range check relies on 4101 to 4103 being only castle gates, so any id added inside that
    /// range would count as a generated gate.
    /// </summary>
    public static bool IsGeneratedCastleGate(int templateId) =>
        templateId >= CastleGate1x1 && templateId <= CastleGate3x1;

    /// <summary>
    /// Wooden/stone/strengthened walls are one build kind. Polyline (runs and
    /// corner traces) match by the template id captured at placement.
    /// </summary>
    public static bool IsWallVariant(int templateId) =>
        templateId == WoodenWall || templateId == StoneWall || templateId == StrengthenedWall;

    /// <summary>
    /// Restores a piece's kind from the current catalog (tunable data is expected to
    /// move between versions), falling back to the kind persisted at placement so an
    /// orphaned template id can never widen a piece's witness-dependent semantics.
    /// Unknown fallbacks become the restrictive defensive kind.
    /// </summary>
    public static BuildPieceKind ResolveRestoredKind(byte persistedKind, BuildPieceDefinition? currentDefinition)
    {
        // The current definition always wins, and the persisted byte is consulted only when the
        // template id no longer resolves.
        if (currentDefinition is not null) return currentDefinition.Kind;
        var kind = (BuildPieceKind)persistedKind;
        // A persisted byte outside the enum falls back to DefensiveTower.
        return Enum.IsDefined(kind) ? kind : BuildPieceKind.DefensiveTower;
    }

    /// <summary>
    /// A width outside 1 to 3 yields 0, which is not a gate template; ResolveCastleGateWidthCells
    /// is its inverse over 1 to 3 and also returns 0 otherwise.
    /// </summary>
    public static int ResolveCastleGateTemplateId(int widthCells) => widthCells switch
    {
        1 => CastleGate1x1,
        2 => CastleGate2x1,
        3 => CastleGate3x1,
        _ => 0,
    };

    public static int ResolveCastleGateWidthCells(int templateId) => templateId switch
    {
        CastleGate1x1 => 1,
        CastleGate2x1 => 2,
        CastleGate3x1 => 3,
        _ => 0,
    };
}
