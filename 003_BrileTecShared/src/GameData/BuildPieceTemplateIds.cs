/*
 * Numeric template ids for placed build pieces, plus helpers that classify an id, map a castle
 * gate's width in cells to its id and back, and choose the kind to restore for a saved piece.
 */
namespace BrileTec.Shared.GameData;

/// <summary>
/// Stable placed-state references. Normal piece templates own dictionary IDs from 3001 upward;
/// generated gate alternatives live above 4100 so the normal wall variants keep their 4002/4004/4005 ids.
/// </summary>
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

    public static readonly int[] WallVariants =
    {
        WoodenWall,
        StoneWall,
        StrengthenedWall,
    };

    public static bool IsGeneratedCastleGate(int templateId) => templateId is CastleGate1x1 or CastleGate2x1 or CastleGate3x1;

    public static bool IsWallVariant(int templateId) => templateId == WoodenWall || templateId is StoneWall or StrengthenedWall;

    public static BuildPieceKind ResolveRestoredKind(byte persistedKind, BuildPieceDefinition currentDefinition)
    {
        // The current definition's kind takes precedence; the persisted byte is consulted only
        // when no definition is passed.
        if (currentDefinition != null)
        {
            return currentDefinition.Kind;
        }

        BuildPieceKind decoded = (BuildPieceKind)persistedKind;
        // A byte naming no enum member falls back to DefensiveTower rather than yielding an
        // undefined kind.
        return Enum.IsDefined(decoded) ? decoded : BuildPieceKind.DefensiveTower;
    }

    /// <summary>
    /// Inverse of ResolveCastleGateWidthCells for widths 1 to 3, e.g. 2 gives CastleGate2x1 and
    /// back again; any other width, including 0 or 4, gives 0.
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
