/*
 * Builds arena layouts on an integer cell grid. Wall cells are collected as (x, z) sets, either
 * from a fixed blueprint for arena indexes 0 to 8 or from a theme-driven builder for any other
 * index. A boundary ring is then added, an open centre and pad lanes are carved, lone cells are
 * repaired, and the cells are merged into rectangular WallSegments tagged with roles. Doors come
 * from blueprint gates, captured through a thread-static collector that is assigned only inside
 * GenerateArena, and from auto-gates recorded where a pad lane cuts interior walls. Spawn points
 * are resolved against a NavigationGrid built from the finished walls, at most one per navigation
 * cell. GenerateMultiArena runs GenerateArena per configured arena, shifts each result to its
 * world centre, clears pad surroundings, adds rock and scatter collision, applies fixed clearing
 * zones, and then rebuilds the combined wall lists and per-arena wall indexes.
 */
using BrileTec.Shared.Procedural;
using BrileTec.Simulation.Logging;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

public partial class ArenaGenerator
{
    /// <summary>
    /// While this stays false, GenerateArena never calls AddThemedCoverProps, so neither themed nor
    /// blueprint cover rectangles are added during single-arena generation.
    /// </summary>
    private static readonly bool ArenaCoverPropsEnabled = false;
    /// <summary>
    /// The matching switch for AddThemedPillars; while it is false, GenerateArena places no
    /// pillars.
    /// </summary>
    private static readonly bool ArenaPillarsEnabled = false;

    /// <summary>
    /// Used only to snap spawn candidates in TryAddSpawnPoint; the cell layout itself never reads
    /// it.
    /// </summary>
    private readonly WorldGrid _grid;
    /// <summary>
    /// Height of each themed cover prop in non-blueprint arenas; props rest on the floor with their
    /// centre at half this height.
    /// </summary>
    private const float DefaultCoverHeight = 1.6f;
    /// <summary>
    /// Y value given to every spawn candidate and forced onto every stored spawn point.
    /// </summary>
    private const float DefaultSpawnHeight = 0.3f;

    // Collects DoorDefinitions while the current arena blueprint carves its gates. Thread-static so concurrent
    // arena generations never share state; each thread sees its own collector. Only non-null while
    // GenerateArena is building an arena.
    [ThreadStatic]
    private static List<DoorDefinition>? _blueprintDoorCollector;

    /// <summary>
    /// Vertical size of every door slab. Blueprint doors are centred at 1.1, half of this value,
    /// and auto-gate doors compute DoorPanelHeight * 0.5 for the same floor-standing result.
    /// </summary>
    private const float DoorPanelHeight = 2.2f;
    /// <summary>
    /// Depth across the opening for blueprint doors only; auto-gate doors take their depth from the
    /// width of the carved cluster instead.
    /// </summary>
    private const float DoorSlabThickness = 1f;

    /// <summary>
    /// World-space XZ circles given as (X, Z, Radius, ClearWalls) and tested against every arena in
    /// the multi-arena world. ClearLegacyPhase1ContentZones removes pillars and low-jumpable covers
    /// inside them, and removes non-structural walls only for entries with ClearWalls set, which
    /// are the first four. AddBoulderCover also hands them to the boulder planner as clear zones.
    /// </summary>
    private static readonly LegacyContentClearZone[] LegacyPhase1ContentClearZones =
    {
        new(-157f, 160f, 12f, true),
        new(153f, 161f, 11f, true),
        new(-160f, -157f, 13f, true),
        new(168f, -168f, 9f, true),
        new(-175f, 178f, 12f),
        new(-135f, 135f, 11f),
        new(133f, 175f, 15f),
        new(178f, 138f, 13f),
        new(-167f, -167f, 10f),
        new(135f, -175f, 10f),
        new(-184f, 130f, 11f),
        new(-124f, 175f, 10f),
        new(133f, 133f, 10f),
        new(-173f, -173f, 14f),
        new(-127f, -130f, 12f),
        new(181f, -173f, 13f),
        new(-181f, 158f, 9f),
        new(-133f, 187f, 9f),
        new(178f, 178f, 10f),
        new(-187f, -127f, 10f),
        new(178f, -133f, 13f),
        new(130f, -187f, 11f),
        new(-135f, 181f, 9f),
        new(181f, 130f, 9f),
        new(130f, 181f, 9f),
        new(-181f, -181f, 9f),
        new(178f, -178f, 10f),
        new(-155f, 190f, 9f),
        new(-190f, 167f, 10f),
        new(-167f, -190f, 9f),
        new(190f, -155f, 10f),
        new(184f, 184f, 10f),
        new(153f, 190f, 9f),
        new(190f, 153f, 9f),
        new(153f, -184f, 10f),
        new(-190f, -170f, 10f),
        new(-184f, -141f, 9f),
        new(-141f, -190f, 9f),
        new(-170f, -190f, 10f),
        new(135f, 187f, 10f),
        new(164f, 190f, 9f),
        new(190f, 175f, 9f),
        new(173f, 144f, 10f),
        new(89f, -164f, 15f),
        new(155f, -235f, 14f),
        new(224f, -158f, 15f),
    };

    /// <summary>
    /// Running total of lane auto-gate doors recorded by every GenerateArena call on this instance.
    /// Nothing in the class resets it, so a multi-arena build accumulates the counts of all its
    /// arenas.
    /// </summary>
    internal int TotalLaneAutoGateCount { get; private set; }

    /// <summary>
    /// Bundles the counts that GenerateArena reports only in its final log line.
    /// </summary>
    private readonly struct WallBuildStats
    {
        public WallBuildStats(int motifCount, int singletonRepairs, int sourceCellCount)
        {
            MotifCount = motifCount;
            SingletonRepairs = singletonRepairs;
            SourceCellCount = sourceCellCount;
        }

        public int MotifCount { get; }
        public int SingletonRepairs { get; }
        public int SourceCellCount { get; }
    }

    /// <summary>
    /// The grid is kept for spawn snapping; every other generation step works on local cell sets.
    /// </summary>
    public ArenaGenerator(WorldGrid grid)
    {
        _grid = grid;
    }

    /// <summary>
    /// Builds one arena centred on the origin, in cell steps of wallThickness. Order matters: cells
    /// are gathered first, and the open centre and pad lanes are carved before singleton repair, so
    /// repairs see the final gaps. Roles are resolved before merging, and the NavigationGrid used
    /// for spawns is built from walls already in the layout. arenaIndex 0 to 8 selects a blueprint
    /// and pad lanes; any other value, including the default -1, uses the theme builder and skips
    /// lanes.
    /// </summary>
    public ArenaLayout GenerateArena(
        float size,
        float wallThickness,
        float wallHeight = 4f,
        ArenaTheme theme = ArenaTheme.Fortress,
        int arenaIndex = -1)
    {
        // All three dimensions are checked before any state changes, so a rejected call leaves the
        // door collector and TotalLaneAutoGateCount untouched.
        if (size <= 0f)
            throw new ArgumentOutOfRangeException(nameof(size), "Arena size must be positive");
        if (wallThickness <= 0f)
            throw new ArgumentOutOfRangeException(nameof(wallThickness), "Wall thickness must be positive");
        if (wallHeight <= 0f)
            throw new ArgumentOutOfRangeException(nameof(wallHeight), "Wall height must be positive");

        // Half the arena width in whole cells, rounded down and at least 1. Example: size 160 and
        // wallThickness 2.5 give floor(80 / 2.5) = 32, so the boundary ring runs along x or z =
        // ±32 and the interior covers -31..31.
        var halfCells = Math.Max(1, (int)MathF.Floor(size * 0.5f / wallThickness));

        // boundaryCells holds only the outer ring and wallCells holds interior structures. They
        // stay separate so role resolution can later tell ring cells from interior walls.
        var boundaryCells = new HashSet<(int x, int z)>();
        var wallCells = new HashSet<(int x, int z)>();

        AddRectOutline(boundaryCells, -halfCells, halfCells, -halfCells, halfCells);

        // When the blueprint path runs, TryBuildBlueprintInterior overwrites this through its out
        // parameter. On the fallback path it is reset to 0 first, and the theme builder then adds
        // to it.
        var motifCount = 0;
        // Receives blueprint gate doors through the thread-static collector and, later, lane
        // auto-gate doors from ReservePadLanes. It is copied into layout.Doors once the walls are
        // merged.
        List<DoorDefinition> laneGateDoors = new();

        // Must be assigned before the blueprint runs, because RecordBlueprintDoor records nothing
        // while the collector is null.
        _blueprintDoorCollector = laneGateDoors;
        // Blueprints exist only for arenaIndex 0 to 8. Any other index returns false here and
        // falls through to the theme switch below.
        if (!TryBuildBlueprintInterior(wallCells, halfCells, arenaIndex, theme, out motifCount))
        {
            // Combined themes share a builder. FortressForest uses the forest interior,
            // FortressIce and IceLava use the ice interior, and ForestLava uses the lava interior.
            // Any theme not listed, such as WaystoneNeutral, gets the fortress interior.
            switch (theme)
            {
                case ArenaTheme.Fortress:
                    motifCount += BuildFortressInterior(wallCells, halfCells);
                    break;
                case ArenaTheme.Forest:
                case ArenaTheme.FortressForest:
                    motifCount += BuildForestInterior(wallCells, halfCells);
                    break;
                case ArenaTheme.Ice:
                case ArenaTheme.FortressIce:
                case ArenaTheme.IceLava:
                    motifCount += BuildIceInterior(wallCells, halfCells);
                    break;
                case ArenaTheme.Lava:
                case ArenaTheme.ForestLava:
                    motifCount += BuildLavaInterior(wallCells, halfCells);
                    break;
                default:
                    motifCount += BuildFortressInterior(wallCells, halfCells); // fallback
                    break;
            }
        }

        AddRectOutline(boundaryCells, -halfCells, halfCells, -halfCells, halfCells);

        // The working set for all carving: boundary and interior cells combined. Later steps
        // remove from and add to this set only.
        var structuralCells = new HashSet<(int x, int z)>(boundaryCells);
        structuralCells.UnionWith(wallCells);
        // Arena 8 keeps its authored layout; every other arena reserves an open center.
        if (arenaIndex != 8)
        {
            ReserveOpenCenter(structuralCells, 2);
        }

        // Lanes are carved from structuralCells, but auto-gate doors are recorded only for removed
        // cells that were in wallCells. Cutting through boundary cells alone therefore never
        // records a door.
        TotalLaneAutoGateCount += ReservePadLanes(structuralCells, wallCells, laneGateDoors, halfCells, arenaIndex);

        // Shrinks both source sets to the cells that survived carving, so a carved cell no longer
        // counts as boundary or interior wall when roles are resolved.
        boundaryCells.IntersectWith(structuralCells);
        wallCells.IntersectWith(structuralCells);
        // Runs after carving, so a lane or open centre that leaves a lone cell gets that cell
        // joined to a neighbour. The cells it adds go into structuralCells only.
        var singletonRepairs = RepairSingletonCells(structuralCells, halfCells);

        // Note the argument order. structuralCells is the set whose cells receive roles, and
        // wallCells is passed as the third argument, so interior walls resolve to Structural and
        // ring cells to OuterBoundary.
        var wallRoles = ResolveWallCellRoles(structuralCells, boundaryCells, wallCells, halfCells);
        var buildStats = new WallBuildStats(motifCount, singletonRepairs, structuralCells.Count);

        // Example with halfCells 32 and thickness 2.5: reference size 80, snappedSize 160,
        // movement bounds ±80, and navigation bounds ±82.5, one wall thickness further out. The
        // requested size is only echoed in the log; all later geometry uses these snapped values.
        var arenaReferenceSize = halfCells * wallThickness;
        var snappedSize = arenaReferenceSize * 2f;
        var movementExtent = arenaReferenceSize;
        var navigationExtent = arenaReferenceSize + wallThickness;
        var layout = new ArenaLayout
        {
            MovementBounds = new Vector2(movementExtent, movementExtent),
            NavigationBounds = new Vector2(navigationExtent, navigationExtent),
            WallHeight = wallHeight,
            Theme = theme
        };

        // Walls and WallRoles are appended in step, so index i in one list always describes index
        // i in the other. The removal helpers and the multi-arena copy rely on this pairing.
        var mergedWalls = BuildMergedWalls(structuralCells, wallRoles, wallThickness, wallHeight);
        for (int i = 0; i < mergedWalls.Count; i++)
        {
            layout.Walls.Add(mergedWalls[i].Wall);
            layout.WallRoles.Add(mergedWalls[i].Role);
        }

        // Cleared before the doors are copied, so no later call on this thread can record into
        // this arena's list.
        _blueprintDoorCollector = null;
        layout.Doors.AddRange(laneGateDoors);

        // Furnish runs only for arena 8, after its walls and doors are in the layout and before
        // spawn generation.
        if (arenaIndex == 8)
        {
            UndercroftLayout.Furnish(layout);
        }

        if (ArenaCoverPropsEnabled)
        {
            AddThemedCoverProps(layout, halfCells, wallThickness, theme, arenaIndex);
        }

        if (ArenaPillarsEnabled)
        {
            AddThemedPillars(layout, halfCells, wallThickness, wallHeight, theme, arenaIndex);
        }

        // Arena 8 uses a fixed spawn point instead of generated spawn candidates.
        if (arenaIndex == 8)
        {
            layout.SpawnPoints.Add(new Vector3(-75f, 0f, 0f));
        }
        else
        {
            // Receives snappedSize, not the requested size, so spawn bounds match the merged
            // walls.
            GenerateSpawnPoints(layout, snappedSize, halfCells, wallThickness, arenaIndex);
        }

        // Built last, after every step that adds walls, so the index covers the final wall list.
        layout.BuildWallIndex(10f);
        SimLogger.WorldInfo(
            $"Generated {theme} arena: requestedSize={size:F1}, snappedSize={snappedSize:F1}, motifs={buildStats.MotifCount}, repairedSingletons={buildStats.SingletonRepairs}, sourceCells={buildStats.SourceCellCount}, mergedWalls={layout.Walls.Count}, covers={layout.CoverProps.Count}, pillars={layout.Pillars.Count}, spawns={layout.SpawnPoints.Count}");
        return layout;
    }

    /// <summary>
    /// Fills wallCells from the blueprint for arenaIndex and returns true. For indexes outside 0 to
    /// 8 it returns false with motifs 0, so the caller falls back to a theme. ValidateGridAligned
    /// then throws if any blueprint cell lies on or beyond the boundary ring, so halfCells must be
    /// large enough for the chosen blueprint.
    /// </summary>
    private static bool TryBuildBlueprintInterior(
        HashSet<(int x, int z)> wallCells,
        int halfCells,
        int arenaIndex,
        ArenaTheme theme,
        out int motifs)
    {
        motifs = 0;
        if (arenaIndex < 0 || arenaIndex >= 9)
            return false;

        var generatedMotifs = arenaIndex switch
        {
            0 => AddBlueprintStarterOutpost(wallCells),
            1 => AddBlueprintForestLake(wallCells),
            2 => AddBlueprintIceRamparts(wallCells),
            3 => AddBlueprintLavaThrone(wallCells),
            4 => AddBlueprintGreenBastion(wallCells),
            5 => AddBlueprintFrostholdVillage(wallCells),
            6 => AddBlueprintWaystoneCourt(wallCells),
            7 => AddBlueprintAshenHamlet(wallCells),
            8 => AddBlueprintObsidianDungeon(wallCells),
            _ => 0
        };

        motifs = generatedMotifs;
        ValidateGridAligned(wallCells, halfCells, $"arena {arenaIndex}");
        return true;
    }

    /// <summary>
    /// Blueprint coordinates are shifted by Cell (minus 40), so blueprint cell 40 is the arena
    /// centre. Gate spans are absolute blueprint coordinates on the named side and are
    /// end-exclusive: the south gate 16..19 of the first room opens blueprint x 16, 17 and 18 on
    /// its row z = 53. Each AddRectWall returns 1, and the fixed +2 at the end brings the total to
    /// 4.
    /// </summary>
    private static int AddBlueprintStarterOutpost(HashSet<(int x, int z)> cells)
    {
        var motifs = 0;
        motifs += AddRectWall(cells, 14, 53, 8, 7, Gate(BlueprintGateSide.South, 16, 19));
        motifs += AddRectWall(cells, 55, 19, 12, 7, Gate(BlueprintGateSide.North, 57, 60), Gate(BlueprintGateSide.North, 63, 66));
        AddV(cells, 61, 20, 25);
        AddH(cells, 32, 55, 63);
        AddCellRect(cells, 63, 31, 3, 3);
        motifs += 2;
        return motifs;
    }

    /// <summary>
    /// Five AddRectWall calls each count one motif and the four 4 x 4 corner blocks count none, so
    /// the method returns 5.
    /// </summary>
    private static int AddBlueprintGreenBastion(HashSet<(int x, int z)> cells)
    {
        var motifs = 0;
        // The gates at 38..43 remove blueprint cells 38 to 42, which is five cells centred on
        // blueprint 40, the arena's centre line once shifted.
        motifs += AddRectWall(cells, 25, 23, 30, 30, Gate(BlueprintGateSide.West, 38, 43), Gate(BlueprintGateSide.East, 38, 43), Gate(BlueprintGateSide.South, 38, 43));
        motifs += AddRectWall(cells, 34, 46, 12, 7, Gate(BlueprintGateSide.South, 37, 42));
        motifs += AddRectWall(cells, 46, 47, 8, 5, Gate(BlueprintGateSide.South, 48, 51));
        motifs += AddRectWall(cells, 30, 24, 8, 4, Gate(BlueprintGateSide.North, 32, 35));
        AddCellRect(cells, 24, 22, 4, 4);
        AddCellRect(cells, 51, 22, 4, 4);
        AddCellRect(cells, 24, 50, 4, 4);
        AddCellRect(cells, 51, 50, 4, 4);
        motifs += AddRectWall(cells, 36, 9, 8, 8, Gate(BlueprintGateSide.North, 38, 43), Gate(BlueprintGateSide.South, 38, 43));
        return motifs;
    }

    /// <summary>
    /// One gated room plus three loose lines; the room counts 1 and the fixed +2 gives 3.
    /// </summary>
    private static int AddBlueprintForestLake(HashSet<(int x, int z)> cells)
    {
        var motifs = 0;
        motifs += AddRectWall(cells, 54, 20, 8, 7, Gate(BlueprintGateSide.North, 56, 59));
        AddH(cells, 59, 19, 27);
        AddV(cells, 19, 54, 60);
        AddH(cells, 14, 16, 24);
        motifs += 2;
        return motifs;
    }

    /// <summary>
    /// Three gated rooms and two one-cell-deep strips; the total is 3 + 2 = 5.
    /// </summary>
    private static int AddBlueprintFrostholdVillage(HashSet<(int x, int z)> cells)
    {
        var motifs = 0;
        motifs += AddRectWall(cells, 14, 54, 8, 7, Gate(BlueprintGateSide.South, 17, 20));
        motifs += AddRectWall(cells, 15, 14, 9, 7, Gate(BlueprintGateSide.North, 18, 21));
        motifs += AddRectWall(cells, 55, 16, 10, 8, Gate(BlueprintGateSide.North, 59, 62));
        AddCellRect(cells, 54, 53, 8, 1);
        AddCellRect(cells, 16, 24, 7, 1);
        motifs += 2;
        return motifs;
    }

    /// <summary>
    /// The outer court is gated on all four sides at 38..43, so each opening is five cells centred
    /// on an arena axis. The total is 1 for the court, 1 for the southern room and 4 added at the
    /// end, which makes 6.
    /// </summary>
    private static int AddBlueprintWaystoneCourt(HashSet<(int x, int z)> cells)
    {
        var motifs = AddRectWall(cells, 25, 25, 30, 30, Gate(BlueprintGateSide.North, 38, 43), Gate(BlueprintGateSide.South, 38, 43), Gate(BlueprintGateSide.West, 38, 43), Gate(BlueprintGateSide.East, 38, 43));
        AddCellRect(cells, 26, 26, 3, 3);
        AddCellRect(cells, 51, 26, 3, 3);
        AddCellRect(cells, 26, 51, 3, 3);
        AddCellRect(cells, 51, 51, 3, 3);
        motifs += AddRectWall(cells, 34, 9, 12, 4, Gate(BlueprintGateSide.North, 38, 43), Gate(BlueprintGateSide.South, 38, 43));
        return motifs + 4;
    }

    /// <summary>
    /// Two gated rooms plus two rows and one column; the total is 2 + 3 = 5.
    /// </summary>
    private static int AddBlueprintAshenHamlet(HashSet<(int x, int z)> cells)
    {
        var motifs = 0;
        motifs += AddRectWall(cells, 17, 54, 8, 7, Gate(BlueprintGateSide.South, 19, 22));
        motifs += AddRectWall(cells, 55, 17, 9, 8, Gate(BlueprintGateSide.West, 19, 22));
        AddH(cells, 49, 13, 21);
        AddH(cells, 34, 59, 67);
        AddV(cells, 56, 28, 34);
        motifs += 3;
        return motifs;
    }

    /// <summary>
    /// Two gated rooms, two small blocks next to the second room, and a 2 x 16 column with three
    /// stubs on its west side; the total is 2 + 3 = 5.
    /// </summary>
    private static int AddBlueprintIceRamparts(HashSet<(int x, int z)> cells)
    {
        var motifs = 0;
        motifs += AddRectWall(cells, 52, 12, 10, 10, Gate(BlueprintGateSide.North, 55, 59));
        motifs += AddRectWall(cells, 15, 50, 9, 9, Gate(BlueprintGateSide.East, 53, 56));
        AddCellRect(cells, 23, 48, 3, 3);
        AddCellRect(cells, 23, 58, 3, 3);
        AddCellRect(cells, 17, 17, 2, 16);
        AddCellRect(cells, 15, 17, 4, 3);
        AddCellRect(cells, 15, 23, 4, 3);
        AddCellRect(cells, 15, 29, 4, 4);
        motifs += 3;
        return motifs;
    }

    /// <summary>
    /// The cells come from UndercroftLayout.Excavate, and the motif count is its room count.
    /// </summary>
    private static int AddBlueprintObsidianDungeon(HashSet<(int x, int z)> cells)
    {
        UndercroftLayout.Excavate(cells);
        return UndercroftLayout.Rooms.Length;
    }

    /// <summary>
    /// Rooms are drawn in order, and each one removes only its own gate cells. A later room can
    /// therefore refill an opening left by an earlier one, so the order of these calls is part of
    /// the layout. There are seven AddRectWall calls, so the method returns 7.
    /// </summary>
    private static int AddBlueprintLavaThrone(HashSet<(int x, int z)> cells)
    {
        var motifs = 0;
        motifs += AddRectWall(cells, 25, 23, 30, 34, Gate(BlueprintGateSide.North, 38, 43), Gate(BlueprintGateSide.West, 38, 43));
        motifs += AddRectWall(cells, 29, 51, 8, 5, Gate(BlueprintGateSide.South, 32, 35));
        motifs += AddRectWall(cells, 29, 25, 8, 4, Gate(BlueprintGateSide.North, 31, 34));
        AddCellRect(cells, 24, 23, 4, 4);
        AddCellRect(cells, 51, 23, 4, 4);
        motifs += AddRectWall(cells, 43, 34, 12, 12, Gate(BlueprintGateSide.West, 38, 43), Gate(BlueprintGateSide.South, 46, 49), Gate(BlueprintGateSide.North, 46, 49));
        motifs += AddRectWall(cells, 43, 23, 12, 12, Gate(BlueprintGateSide.West, 27, 30), Gate(BlueprintGateSide.North, 46, 49));
        motifs += AddRectWall(cells, 43, 45, 12, 12, Gate(BlueprintGateSide.West, 48, 51), Gate(BlueprintGateSide.South, 46, 49));
        motifs += AddRectWall(cells, 25, 35, 8, 11, Gate(BlueprintGateSide.West, 38, 43), Gate(BlueprintGateSide.East, 38, 43), Gate(BlueprintGateSide.North, 27, 30));
        return motifs;
    }

    /// <summary>
    /// Shorthand that keeps the blueprint tables on one line per room.
    /// </summary>
    private static BlueprintGate Gate(BlueprintGateSide side, int start, int endExclusive)
        => new(side, start, endExclusive);

    /// <summary>
    /// Draws a hollow width x depth rectangle whose lower-left blueprint cell is (x, z): full rows
    /// at z and z + depth - 1, side columns between them, then each gate's cells are removed.
    /// Example: width 8 and depth 7 at (14, 53) give rows x 14..21 at z 53 and 59 and columns at x
    /// 14 and 21 for z 54..58. Always returns one motif.
    /// </summary>
    private static int AddRectWall(HashSet<(int x, int z)> cells, int x, int z, int width, int depth, params BlueprintGate[] gates)
    {
        AddH(cells, z, x, x + width);
        AddH(cells, z + depth - 1, x, x + width);
        AddV(cells, x, z + 1, z + depth - 1);
        AddV(cells, x + width - 1, z + 1, z + depth - 1);

        for (int i = 0; i < gates.Length; i++)
            RemoveGate(cells, x, z, width, depth, gates[i]);

        return 1;
    }

    /// <summary>
    /// Start and end are ordered first, so a gate given with reversed ends opens the same span.
    /// North removes cells from row z + depth - 1, South from row z, East from column x + width -
    /// 1, and West from column x. HashSet.Remove simply skips cells that are absent, and the door
    /// is recorded even when nothing was removed.
    /// </summary>
    private static void RemoveGate(HashSet<(int x, int z)> cells, int x, int z, int width, int depth, BlueprintGate gate)
    {
        var start = Math.Min(gate.Start, gate.EndExclusive);
        var end = Math.Max(gate.Start, gate.EndExclusive);
        for (int value = start; value < end; value++)
        {
            switch (gate.Side)
            {
                case BlueprintGateSide.North:
                    cells.Remove((Cell(value), Cell(z + depth - 1)));
                    break;
                case BlueprintGateSide.South:
                    cells.Remove((Cell(value), Cell(z)));
                    break;
                case BlueprintGateSide.East:
                    cells.Remove((Cell(x + width - 1), Cell(value)));
                    break;
                case BlueprintGateSide.West:
                    cells.Remove((Cell(x), Cell(value)));
                    break;
            }
        }

        RecordBlueprintDoor(x, z, width, depth, gate, start, end);
    }

    // Converts a removed gate span into a door definition on the gate's side of the room.
    // Door centers are computed straight from cell coordinates (center = (min+max-1)*0.5 - 40, then * 2.5)
    // so the DoorDefinition carries world floats. A null collector means no arena is being generated and
    // the method does nothing.
    private static void RecordBlueprintDoor(
        int x,
        int z,
        int width,
        int depth,
        BlueprintGate gate,
        int min,
        int max)
    {
        // An empty span never yields a door, even while a collector is active.
        if (_blueprintDoorCollector is null || max <= min)
            return;

        // Worked example: the south gate 16..19 of a room at z 53 gives runCenterCell (16 + 19 -
        // 1) * 0.5 - 40 = -23, which is -57.5 in world units; a 3-cell run is 7.5 long, and
        // fixedWorld is (53 - 40) * 2.5 = 32.5. The scale here is 2.5 per cell whatever
        // wallThickness GenerateArena received.
        var runCenterCell = (min + max - 1) * 0.5f - 40f;
        var runLengthWorld = (max - min) * 2.5f;

        // North and South doors run along X and are thin along Z; East and West doors are the
        // reverse.
        bool northSouth;
        float fixedCenterCell;
        switch (gate.Side)
        {
            case BlueprintGateSide.North:
                northSouth = true;
                fixedCenterCell = z + depth - 1 - 40f;
                break;
            case BlueprintGateSide.South:
                northSouth = true;
                fixedCenterCell = z - 40f;
                break;
            case BlueprintGateSide.East:
                northSouth = false;
                fixedCenterCell = x + width - 1 - 40f;
                break;
            default:
                northSouth = false;
                fixedCenterCell = x - 40f;
                break;
        }

        var fixedWorld = fixedCenterCell * 2.5f;
        // Y is 1.1, half of DoorPanelHeight, so the slab's base sits on the floor.
        var center = northSouth
            ? new Vector3(runCenterCell * 2.5f, 1.1f, fixedWorld)
            : new Vector3(fixedWorld, 1.1f, runCenterCell * 2.5f);

        var slabSize = northSouth
            ? new Vector3(runLengthWorld, DoorPanelHeight, DoorSlabThickness)
            : new Vector3(DoorSlabThickness, DoorPanelHeight, runLengthWorld);

        // Skip a door that has already been recorded for the same opening.
        var door = new DoorDefinition(center, slabSize, northSouth);
        if (!_blueprintDoorCollector.Contains(door))
            _blueprintDoorCollector.Add(door);
    }

    /// <summary>
    /// Adds blueprint cells from x0 up to but not including x1 on row z, with the ends accepted in
    /// either order; equal ends add nothing. AddCellRect applies the shift to centred coordinates.
    /// </summary>
    private static void AddH(HashSet<(int x, int z)> cells, int z, int x0, int x1)
    {
        if (x0 == x1)
            return;

        var min = Math.Min(x0, x1);
        var max = Math.Max(x0, x1);
        AddCellRect(cells, min, z, max - min, 1);
    }

    /// <summary>
    /// Column counterpart of AddH: cells from z0 up to but not including z1 in column x.
    /// </summary>
    private static void AddV(HashSet<(int x, int z)> cells, int x, int z0, int z1)
    {
        if (z0 == z1)
            return;

        var min = Math.Min(z0, z1);
        var max = Math.Max(z0, z1);
        AddCellRect(cells, x, min, 1, max - min);
    }

    /// <summary>
    /// Turns a blueprint rectangle, given as lower-left cell plus size, into inclusive centred
    /// bounds. Example: AddCellRect(63, 31, 3, 3) fills centred x 23..25 and z -9..-7. A width or
    /// depth of zero or less adds nothing.
    /// </summary>
    private static void AddCellRect(HashSet<(int x, int z)> cells, int x, int z, int width, int depth)
    {
        if (width <= 0 || depth <= 0)
            return;

        AddWallRect(cells, Cell(x), Cell(x + width - 1), Cell(z), Cell(z + depth - 1));
    }

    /// <summary>
    /// Removes a single blueprint cell after the same shift by Cell.
    /// </summary>
    private static void RemoveCell(HashSet<(int x, int z)> cells, int x, int z)
    {
        cells.Remove((Cell(x), Cell(z)));
    }

    /// <summary>
    /// Maps blueprint coordinates to centred cell coordinates: 40 becomes 0 and 14 becomes -26.
    /// </summary>
    private static int Cell(int coordinate) => coordinate - 40;

    /// <summary>
    /// A fancy castle centred at (0, 7) with only a south gate, three gated rooms at the same z,
    /// and four solid blocks, all in centred coordinates rather than blueprint ones. The castle
    /// counts 5, the rooms 1 each, and the fixed +4 gives 12.
    /// </summary>
    private static int AddTopCastle(HashSet<(int x, int z)> cells, int halfCells)
    {
        var motifs = 0;
        motifs += AddCastle(cells, 0, 7, 30, 22, hasNorthGate: false, hasSouthGate: true, hasEastGate: false, hasWestGate: false, fancy: true);
        motifs += AddGatedRoom(cells, 0, 7, 12, 8, hasNorthGate: true, hasSouthGate: true, hasEastGate: false, hasWestGate: false);
        motifs += AddGatedRoom(cells, -10, 7, 8, 8, hasNorthGate: false, hasSouthGate: false, hasEastGate: true, hasWestGate: false);
        motifs += AddGatedRoom(cells, 9, 7, 8, 8, hasNorthGate: false, hasSouthGate: false, hasEastGate: false, hasWestGate: true);
        AddWallRect(cells, -7, -5, -14, -8);
        AddWallRect(cells, 4, 6, -14, -8);
        AddWallRect(cells, -13, -10, 13, 15);
        AddWallRect(cells, 9, 12, 13, 15);
        return motifs + 4;
    }

    /// <summary>
    /// A 22 x 18 castle centred on the origin with a gate on every side; it returns 1.
    /// </summary>
    private static int AddCentralCastle(HashSet<(int x, int z)> cells)
    {
        return AddCastle(cells, 0, 0, 22, 18, hasNorthGate: true, hasSouthGate: true, hasEastGate: true, hasWestGate: true);
    }

    /// <summary>
    /// Places a castle near the corner given by the signs of outerX and outerZ, at least 8 cells
    /// out on each axis. Example: halfCells 32 with outerX 1 and outerZ -1 gives centre (22, -23).
    /// The castle's east gate opens when outerX &lt; 0, west when outerX &gt; 0, north when outerZ
    /// &lt; 0 and south when outerZ &gt; 0, so every gate faces the centre. A smaller room at
    /// (-outerX * 12, outerZ * 3) opens toward the origin.
    /// </summary>
    private static int AddCornerCastle(HashSet<(int x, int z)> cells, int halfCells, int outerX, int outerZ)
    {
        var edgeOffsetX = outerX * Math.Max(8, halfCells - 10);
        var edgeOffsetZ = outerZ * Math.Max(8, halfCells - 9);
        var hasNorthGate = outerX < 0;
        var hasSouthGate = outerX > 0;
        var hasEastGate = outerZ < 0;
        var hasWestGate = outerZ > 0;
        var motifs = AddCastle(cells, edgeOffsetX, edgeOffsetZ, 18, 16,
            hasNorthGate: hasEastGate, hasSouthGate: hasWestGate, hasEastGate: hasNorthGate, hasWestGate: hasSouthGate);
        var innerDirectionX = -outerX;
        motifs += AddGatedRoomFacingCenter(cells, innerDirectionX * 12, outerZ * 3, 8, 7);
        return motifs;
    }

    /// <summary>
    /// Three houses, each with a single gate, given in the order north, south, east, west; it
    /// returns 3.
    /// </summary>
    private static int AddFrostHouseCluster(HashSet<(int x, int z)> cells)
    {
        var motifs = 0;
        motifs += AddGatedRoom(cells, -11, 10, 8, 7, false, false, true, false);
        motifs += AddGatedRoom(cells, 12, 8, 8, 7, false, false, false, true);
        motifs += AddGatedRoom(cells, 0, -13, 8, 7, true, false, false, false);
        return motifs;
    }

    /// <summary>
    /// Two houses with two gates each; it returns 2.
    /// </summary>
    private static int AddScorchedHouseCluster(HashSet<(int x, int z)> cells)
    {
        var motifs = 0;
        motifs += AddGatedRoom(cells, -12, 10, 9, 8, false, true, true, false);
        motifs += AddGatedRoom(cells, 10, -11, 9, 8, true, false, false, true);
        return motifs;
    }

    /// <summary>
    /// A castle is a 2-cell-thick gated outline with 3-cell openings plus solid corner towers of 3
    /// x 3, or 4 x 4 when fancy. The bounds come from integer halving, so width 22 centred at 0
    /// spans x -11..10 and even widths extend one cell further on the negative side. It returns 5
    /// when fancy, else 1.
    /// </summary>
    private static int AddCastle(
        HashSet<(int x, int z)> cells,
        int centerX,
        int centerZ,
        int widthCells,
        int depthCells,
        bool hasNorthGate,
        bool hasSouthGate,
        bool hasEastGate,
        bool hasWestGate,
        bool fancy = false)
    {
        var minX = centerX - widthCells / 2;
        var maxX = minX + widthCells - 1;
        var minZ = centerZ - depthCells / 2;
        var maxZ = minZ + depthCells - 1;
        AddGatedOutline(cells, minX, maxX, minZ, maxZ,
            gateHalfWidth: 1,
            hasNorthGate: hasNorthGate,
            hasSouthGate: hasSouthGate,
            hasEastGate: hasEastGate,
            hasWestGate: hasWestGate,
            wallThickness: 2);

        var cornerSize = fancy ? 4 : 3;
        AddWallRect(cells, minX, minX + cornerSize - 1, minZ, minZ + cornerSize - 1);
        AddWallRect(cells, maxX - cornerSize + 1, maxX, minZ, minZ + cornerSize - 1);
        AddWallRect(cells, minX, minX + cornerSize - 1, maxZ - cornerSize + 1, maxZ);
        AddWallRect(cells, maxX - cornerSize + 1, maxX, maxZ - cornerSize + 1, maxZ);
        if (fancy)
        {
            return 5;
        }

        return 1;
    }

    /// <summary>
    /// Like a castle but without towers and with single-cell walls; each requested gate is a 3-cell
    /// gap at the middle of its side. It returns 1.
    /// </summary>
    private static int AddGatedRoom(
        HashSet<(int x, int z)> cells,
        int centerX,
        int centerZ,
        int widthCells,
        int depthCells,
        bool hasNorthGate,
        bool hasSouthGate,
        bool hasEastGate,
        bool hasWestGate)
    {
        var minX = centerX - widthCells / 2;
        var maxX = minX + widthCells - 1;
        var minZ = centerZ - depthCells / 2;
        var maxZ = minZ + depthCells - 1;
        AddGatedOutline(cells, minX, maxX, minZ, maxZ,
            gateHalfWidth: 1,
            hasNorthGate: hasNorthGate,
            hasSouthGate: hasSouthGate,
            hasEastGate: hasEastGate,
            hasWestGate: hasWestGate,
            wallThickness: 1);
        return 1;
    }

    /// <summary>
    /// Opens one gate toward the origin along the dominant axis, and ties go to the X axis.
    /// Example: (12, 3) has |12| &gt;= |3| and centerX &gt; 0, so only the west gate opens. A room
    /// exactly at the origin gets no gate.
    /// </summary>
    private static int AddGatedRoomFacingCenter(HashSet<(int x, int z)> cells, int centerX, int centerZ, int widthCells, int depthCells)
    {
        var horizontalLane = Math.Abs(centerX) >= Math.Abs(centerZ);
        return AddGatedRoom(
            cells,
            centerX,
            centerZ,
            widthCells,
            depthCells,
            hasNorthGate: !horizontalLane && centerZ < 0,
            hasSouthGate: !horizontalLane && centerZ > 0,
            hasEastGate: horizontalLane && centerX < 0,
            hasWestGate: horizontalLane && centerX > 0);
    }

    /// <summary>
    /// Accepts its corners in either order and then fills inclusively, unlike AddSolidRect, which
    /// adds nothing when a minimum exceeds its maximum.
    /// </summary>
    private static void AddWallRect(HashSet<(int x, int z)> cells, int minX, int maxX, int minZ, int maxZ)
    {
        if (minX > maxX) (minX, maxX) = (maxX, minX);
        if (minZ > maxZ) (minZ, maxZ) = (maxZ, minZ);
        AddSolidRect(cells, minX, maxX, minZ, maxZ);
    }

    /// <summary>
    /// Blueprint cells must lie strictly inside the boundary ring. Any |x| or |z| of halfCells or
    /// more throws, naming the blueprint label and the cell. For halfCells 32 the allowed centred
    /// range is -31..31, which is blueprint 9..71.
    /// </summary>
    private static void ValidateGridAligned(HashSet<(int x, int z)> cells, int halfCells, string label)
    {
        foreach (var (x, z) in cells)
        {
            if (Math.Abs(x) >= halfCells || Math.Abs(z) >= halfCells)
                throw new InvalidOperationException($"Blueprint {label} placed structural cell ({x},{z}) outside the arena interior.");
        }
    }

    /// <summary>
    /// Carves one lane for each active pad edge reported by MultiArenaLayout and returns the total
    /// number of auto-gate doors recorded. The caller passes its combined structural set as cells
    /// and its interior wall set as structuralCells.
    /// </summary>
    private static int ReservePadLanes(
        HashSet<(int x, int z)> cells,
        HashSet<(int x, int z)> structuralCells,
        List<DoorDefinition> doors,
        int halfCells,
        int arenaIndex)
    {
        // Solo and out-of-range arenas never reserve lanes.
        if (arenaIndex < 0 || arenaIndex >= 9)
            return 0;

        var laneGatesRecorded = 0;
        foreach (var edge in MultiArenaLayout.GetActivePadEdges(arenaIndex))
            laneGatesRecorded += ReservePadLane(cells, structuralCells, doors, halfCells, edge, arenaIndex);

        return laneGatesRecorded;
    }

    /// <summary>
    /// Removes a 5-cell-wide strip (-2..2 across) from the arena centre toward the given edge,
    /// ending interiorLimit cells out. Example: halfCells 32 with PosX gives x 0..28 and z -2..2.
    /// When any removed cell was an interior wall, the carved cells become auto-gate doors and a
    /// log line asks for an authored gate; otherwise the method returns 0 and logs nothing.
    /// </summary>
    internal static int ReservePadLane(
        HashSet<(int x, int z)> cells,
        HashSet<(int x, int z)> structuralCells,
        List<DoorDefinition> doors,
        int halfCells,
        ArenaEdge edge,
        int arenaIndex)
    {
        // The lane stops four cells short of the boundary ring, but it always runs at least four
        // cells from the centre.
        var interiorLimit = Math.Max(4, halfCells - 4);
        var removedStructural = new List<(int x, int z)>();

        switch (edge)
        {
            case ArenaEdge.PosX:
            case ArenaEdge.NegX:
            {
                var direction = edge == ArenaEdge.PosX ? 1 : -1;
                var start = Math.Min(0, direction * interiorLimit);
                var end = Math.Max(0, direction * interiorLimit);
                for (var x = start; x <= end; x++)
                {
                    for (var z = -2; z <= 2; z++)
                    {
                        RemoveLaneCell(cells, structuralCells, removedStructural, x, z);
                    }
                }

                break;
            }

            case ArenaEdge.PosZ:
            case ArenaEdge.NegZ:
            {
                var direction = edge == ArenaEdge.PosZ ? 1 : -1;
                var start = Math.Min(0, direction * interiorLimit);
                var end = Math.Max(0, direction * interiorLimit);
                for (var z = start; z <= end; z++)
                {
                    for (var x = -2; x <= 2; x++)
                    {
                        RemoveLaneCell(cells, structuralCells, removedStructural, x, z);
                    }
                }

                break;
            }
        }

        if (removedStructural.Count == 0)
            return 0;

        var laneAlongX = edge == ArenaEdge.PosX || edge == ArenaEdge.NegX;
        var autoGatesRecorded = RecordLaneAutoGateDoors(doors, removedStructural, laneAlongX);
        SimLogger.WorldInfo(
            $"Lane auto-gate: arena={arenaIndex} edge={edge} carved {removedStructural.Count} structural cell(s) without an authored gate; recorded {autoGatesRecorded} auto-gate door(s). Author a blueprint gate on this lane crossing.");
        return autoGatesRecorded;
    }

    /// <summary>
    /// A cell is recorded only if it was actually removed from cells and also belongs to the second
    /// set. With the caller's arguments, that means only interior wall cells lead to auto-gates,
    /// never boundary cells.
    /// </summary>
    private static void RemoveLaneCell(
        HashSet<(int x, int z)> cells,
        HashSet<(int x, int z)> structuralCells,
        List<(int x, int z)> removedStructural,
        int x,
        int z)
    {
        if (cells.Remove((x, z)) && structuralCells.Contains((x, z)))
            removedStructural.Add((x, z));
    }

    /// <summary>
    /// Splits the removed cells into 4-connected clusters using a flood fill on an explicit stack.
    /// remaining tracks cells not yet claimed, so each cell joins exactly one cluster and seeds
    /// that are already claimed are skipped. Each cluster's bounding box picks the axis of the door
    /// run: the longer extent wins, and when the extents are equal the run is along Z for a lane
    /// along X and along X for a lane along Z.
    /// </summary>
    private static int RecordLaneAutoGateDoors(
        List<DoorDefinition> doors,
        List<(int x, int z)> removedStructural,
        bool laneAlongX)
    {
        var remaining = new HashSet<(int x, int z)>(removedStructural);
        var flood = new Stack<(int x, int z)>();
        var cluster = new List<(int x, int z)>();
        var recorded = 0;

        for (var i = 0; i < removedStructural.Count; i++)
        {
            var seed = removedStructural[i];
            if (!remaining.Remove(seed))
                continue;

            cluster.Clear();
            flood.Push(seed);
            while (flood.Count > 0)
            {
                var (x, z) = flood.Pop();
                cluster.Add((x, z));
                if (remaining.Remove((x + 1, z))) flood.Push((x + 1, z));
                if (remaining.Remove((x - 1, z))) flood.Push((x - 1, z));
                if (remaining.Remove((x, z + 1))) flood.Push((x, z + 1));
                if (remaining.Remove((x, z - 1))) flood.Push((x, z - 1));
            }

            var minX = int.MaxValue;
            var maxX = int.MinValue;
            var minZ = int.MaxValue;
            var maxZ = int.MinValue;
            for (var c = 0; c < cluster.Count; c++)
            {
                var (x, z) = cluster[c];
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (z < minZ) minZ = z;
                if (z > maxZ) maxZ = z;
            }

            // Example: a wall column at x = 10 crossed by a lane along X loses cells (10,
            // -2)..(10, 2). The z extent 4 is greater than the x extent 0, so runAlongZ is true
            // and the door spans across the lane.
            var runAlongZ = (maxZ - minZ) != (maxX - minX) ? (maxZ - minZ) > (maxX - minX) : laneAlongX;
            recorded += RecordClusterAutoGateDoors(doors, cluster, runAlongZ);
        }

        return recorded;
    }

    private static int RecordClusterAutoGateDoors(
        List<DoorDefinition> doors,
        List<(int x, int z)> cluster,
        bool runAlongZ)
    {
        // Group cells by the axis across the gap (fixed coordinate); each group then collapses the
        // continuous run of run-axis coordinates into one door span.
        var byFixed = new Dictionary<int, List<int>>();
        for (var i = 0; i < cluster.Count; i++)
        {
            var (x, z) = cluster[i];
            var fixedCoordinate = runAlongZ ? x : z;
            var runCoordinate = runAlongZ ? z : x;
            if (!byFixed.TryGetValue(fixedCoordinate, out var run))
            {
                run = new List<int>();
                byFixed[fixedCoordinate] = run;
            }

            run.Add(runCoordinate);
        }

        // Next, runs with the same (runMin, runMax) at consecutive fixed coordinates are merged,
        // so a solid block of carved cells becomes one door rather than one door per row. Example:
        // cells x 10..11 and z -2..2 with runAlongZ give byFixed {10: [-2..2], 11: [-2..2]}, then
        // spans {(-2, 2): [10, 11]}, then a single door.
        var spans = new Dictionary<(int runMin, int runMax), List<int>>();
        foreach (var kvp in byFixed.OrderBy(k => k.Key))
        {
            var fixedCoordinate = kvp.Key;
            var run = kvp.Value;
            run.Sort();
            var runStart = run[0];
            var runEnd = run[0];
            // The loop runs one step past the end, so the last run is flushed at i == run.Count
            // without extra code after the loop.
            for (var i = 1; i <= run.Count; i++)
            {
                if (i < run.Count && run[i] == runEnd + 1)
                {
                    runEnd = run[i];
                    continue;
                }

                var spanKey = (runStart, runEnd);
                if (!spans.TryGetValue(spanKey, out var fixedList))
                {
                    fixedList = new List<int>();
                    spans[spanKey] = fixedList;
                }

                fixedList.Add(fixedCoordinate);
                if (i < run.Count)
                {
                    runStart = run[i];
                    runEnd = run[i];
                }
            }
        }

        var count = 0;
        // Spans are visited in runMin order, then runMax order, so the doors are appended in a
        // fixed order that does not depend on dictionary enumeration.
        foreach (var spanKvp in spans.OrderBy(s => s.Key.runMin).ThenBy(s => s.Key.runMax))
        {
            var (runMin, runMax) = spanKvp.Key;
            var fixedList = spanKvp.Value;
            fixedList.Sort();

            var fixedStart = fixedList[0];
            var fixedEnd = fixedList[0];
            // The same flush-at-end pattern: consecutive fixed coordinates sharing a span collapse
            // into one door, and a gap starts a new door.
            for (var i = 1; i <= fixedList.Count; i++)
            {
                if (i < fixedList.Count && fixedList[i] == fixedEnd + 1)
                {
                    fixedEnd = fixedList[i];
                    continue;
                }

                doors.Add(CreateLaneAutoGateDoor(fixedStart, fixedEnd, runMin, runMax, runAlongZ));
                count++;
                if (i < fixedList.Count)
                {
                    fixedStart = fixedList[i];
                    fixedEnd = fixedList[i];
                }
            }
        }

        return count;
    }

    /// <summary>
    /// Cell coordinates here are already centred, so no 40 offset is subtracted, and each cell is
    /// scaled to 2.5 world units. Continuing the example with fixed 10..11 and run -2..2 along Z:
    /// centre (26.25, 1.1, 0) and size (5, 2.2, 12.5). The slab depth is the cluster's width, not
    /// DoorSlabThickness.
    /// </summary>
    private static DoorDefinition CreateLaneAutoGateDoor(
        int fixedMin,
        int fixedMax,
        int runMin,
        int runMax,
        bool runAlongZ)
    {
        var runCenterCell = (runMin + runMax) * 0.5f;
        var runLengthCells = runMax - runMin + 1;
        var fixedCenterCell = (fixedMin + fixedMax) * 0.5f;
        var fixedLengthCells = fixedMax - fixedMin + 1;

        var runCenterWorld = runCenterCell * 2.5f;
        var runLengthWorld = runLengthCells * 2.5f;
        var fixedCenterWorld = fixedCenterCell * 2.5f;
        var fixedLengthWorld = fixedLengthCells * 2.5f;

        // runAlongZ places the door's run along Z; otherwise the run lies along X.
        var northSouth = !runAlongZ;
        var center = northSouth
            ? new Vector3(runCenterWorld, DoorPanelHeight * 0.5f, fixedCenterWorld)
            : new Vector3(fixedCenterWorld, DoorPanelHeight * 0.5f, runCenterWorld);

        var slabSize = northSouth
            ? new Vector3(runLengthWorld, DoorPanelHeight, fixedLengthWorld)
            : new Vector3(fixedLengthWorld, DoorPanelHeight, runLengthWorld);

        return new DoorDefinition(center, slabSize, northSouth);
    }

    /// <summary>
    /// Fortress theme: a square ring with 3-cell gates on all sides, four 3-wide spokes on the axes
    /// outside the ring, four corner blocks near the boundary, and four keep blocks inside the
    /// ring's quadrants. Example with halfCells 32: ring ±14, spokes 17..23, corner blocks 28..30
    /// and keeps 8..11, for 13 motifs. The spokes are skipped when no room is left between the ring
    /// and the boundary.
    /// </summary>
    private int BuildFortressInterior(HashSet<(int x, int z)> wallCells, int halfCells)
    {
        var motifs = 0;
        // The ring's half-size is halfCells / 2 - 2, clamped to [max(4, halfCells / 4), max(4,
        // halfCells - 6)]. Both bounds are at least 4, so small arenas still get a ring of
        // half-size 4.
        var ringHalfCells = Math.Clamp(halfCells / 2 - 2, Math.Max(4, halfCells / 4), Math.Max(4, halfCells - 6));
        AddGatedOutline(wallCells, -ringHalfCells, ringHalfCells, -ringHalfCells, ringHalfCells,
            gateHalfWidth: 1,
            hasNorthGate: true,
            hasSouthGate: true,
            hasEastGate: true,
            hasWestGate: true,
            wallThickness: 2);
        motifs++;

        var innerMin = ringHalfCells + 3;
        var innerMax = Math.Min(halfCells - 3, innerMin + 6);
        if (innerMax > innerMin)
        {
            AddSolidRect(wallCells, -1, 1, innerMin, innerMax);
            AddSolidRect(wallCells, -1, 1, -innerMax, -innerMin);
            AddSolidRect(wallCells, innerMin, innerMax, -1, 1);
            AddSolidRect(wallCells, -innerMax, -innerMin, -1, 1);
            motifs += 4;
        }

        // Corner blocks span from halfCells - cornerInset to halfCells - 2, which leaves one free
        // cell between each block and the boundary ring.
        var cornerInset = Math.Max(3, halfCells / 7);
        AddSolidRect(wallCells, halfCells - cornerInset, halfCells - 2, halfCells - cornerInset, halfCells - 2);
        AddSolidRect(wallCells, -(halfCells - 2), -(halfCells - cornerInset), halfCells - cornerInset, halfCells - 2);
        AddSolidRect(wallCells, halfCells - cornerInset, halfCells - 2, -(halfCells - 2), -(halfCells - cornerInset));
        AddSolidRect(wallCells, -(halfCells - 2), -(halfCells - cornerInset), -(halfCells - 2), -(halfCells - cornerInset));
        motifs += 4;

        var outerKeepDistance = Math.Max(3, ringHalfCells / 5);
        var outerOffset = Math.Max(5, ringHalfCells - outerKeepDistance - 3);
        AddSolidRect(wallCells, outerOffset, outerOffset + outerKeepDistance, outerOffset, outerOffset + outerKeepDistance);
        AddSolidRect(wallCells, -outerOffset - outerKeepDistance, -outerOffset, outerOffset, outerOffset + outerKeepDistance);
        AddSolidRect(wallCells, outerOffset, outerOffset + outerKeepDistance, -outerOffset - outerKeepDistance, -outerOffset);
        AddSolidRect(wallCells, -outerOffset - outerKeepDistance, -outerOffset, -outerOffset - outerKeepDistance, -outerOffset);
        motifs += 4;

        return motifs;
    }

    /// <summary>
    /// Forest theme: a ring with wider 5-cell gates, four 2-cell-thick thickets placed as
    /// point-symmetric pairs just off the axes, four corner blocks, and two L-shaped groves in
    /// opposite quadrants. Example with halfCells 32: ring ±14, thickets from 7 to 10, corner
    /// blocks 28..30, and grove arms 5..9 meeting at cells 9..10; the total is 13 motifs.
    /// </summary>
    private int BuildForestInterior(HashSet<(int x, int z)> wallCells, int halfCells)
    {
        var motifs = 0;
        var ringHalfCells = Math.Clamp(halfCells / 2 - 2, Math.Max(4, halfCells / 4), Math.Max(4, halfCells - 6));
        AddGatedOutline(wallCells, -ringHalfCells, ringHalfCells, -ringHalfCells, ringHalfCells,
            gateHalfWidth: 2,
            hasNorthGate: true,
            hasSouthGate: true,
            hasEastGate: true,
            hasWestGate: true,
            wallThickness: 2);
        motifs++;

        var thicketSize = Math.Max(2, ringHalfCells / 4);
        var thicketOffset = Math.Max(3, ringHalfCells / 2);
        AddSolidRect(wallCells, thicketOffset, thicketOffset + thicketSize, 1, 2);
        AddSolidRect(wallCells, -(thicketOffset + thicketSize), -thicketOffset, -2, -1);
        AddSolidRect(wallCells, 1, 2, thicketOffset, thicketOffset + thicketSize);
        AddSolidRect(wallCells, -2, -1, -(thicketOffset + thicketSize), -thicketOffset);
        motifs += 4;

        var cornerInset = Math.Max(4, halfCells / 8);
        AddSolidRect(wallCells, halfCells - cornerInset, halfCells - 2, halfCells - cornerInset, halfCells - 2);
        AddSolidRect(wallCells, -(halfCells - 2), -(halfCells - cornerInset), halfCells - cornerInset, halfCells - 2);
        AddSolidRect(wallCells, halfCells - cornerInset, halfCells - 2, -(halfCells - 2), -(halfCells - cornerInset));
        AddSolidRect(wallCells, -(halfCells - 2), -(halfCells - cornerInset), -(halfCells - 2), -(halfCells - cornerInset));
        motifs += 4;

        // outer is at least 5 and grove at least 4, so each L arm is five cells long and two cells
        // thick.
        var outer = Math.Max(5, ringHalfCells - 5);
        var grove = Math.Max(4, ringHalfCells / 3);
        AddSolidRect(wallCells, outer - grove, outer, outer, outer + 2 - 1);
        AddSolidRect(wallCells, outer, outer + 2 - 1, outer - grove, outer);
        AddSolidRect(wallCells, -outer, -outer + grove, -outer - 2 + 1, -outer);
        AddSolidRect(wallCells, -outer - 2 + 1, -outer, -outer, -outer + grove);
        motifs += 4;

        return motifs;
    }

    /// <summary>
    /// Ice theme: a ring with 3-cell gates, four 2-deep bars on rows ±starterRoute that leave a gap
    /// at x -1..1, four corner pockets, and two short vertical bars. Example with halfCells 32:
    /// ring ±14, bars at z 4..5 and -5..-4 for x -11..-2 and 2..11, pockets 28..30, and vertical
    /// bars at x 8..9 and -9..-8 for z -1..1. The total is 11 motifs.
    /// </summary>
    private int BuildIceInterior(HashSet<(int x, int z)> wallCells, int halfCells)
    {
        var motifs = 0;
        var ringHalfCells = Math.Clamp(halfCells / 2 - 2, Math.Max(4, halfCells / 4), Math.Max(4, halfCells - 6));
        AddGatedOutline(wallCells, -ringHalfCells, ringHalfCells, -ringHalfCells, ringHalfCells,
            gateHalfWidth: 1,
            hasNorthGate: true,
            hasSouthGate: true,
            hasEastGate: true,
            hasWestGate: true,
            wallThickness: 2);
        motifs++;

        var starterRoute = Math.Max(3, ringHalfCells / 3);
        var starterX = -(ringHalfCells - 3);
        var opensideX = ringHalfCells - 3;
        var centerGap = 2;
        AddSolidRect(wallCells, starterX, -centerGap, starterRoute, starterRoute + 2 - 1);
        AddSolidRect(wallCells, centerGap, opensideX, starterRoute, starterRoute + 2 - 1);
        AddSolidRect(wallCells, starterX, -centerGap, -(starterRoute + 2 - 1), -starterRoute);
        AddSolidRect(wallCells, centerGap, opensideX, -(starterRoute + 2 - 1), -starterRoute);
        motifs += 4;

        var edgePocket = Math.Max(4, halfCells / 9);
        AddSolidRect(wallCells, halfCells - edgePocket, halfCells - 2, halfCells - edgePocket, halfCells - 2);
        AddSolidRect(wallCells, -(halfCells - 2), -(halfCells - edgePocket), halfCells - edgePocket, halfCells - 2);
        AddSolidRect(wallCells, halfCells - edgePocket, halfCells - 2, -(halfCells - 2), -(halfCells - edgePocket));
        AddSolidRect(wallCells, -(halfCells - 2), -(halfCells - edgePocket), -(halfCells - 2), -(halfCells - edgePocket));
        motifs += 4;

        var knownRouteOffset = Math.Max(starterRoute + 4, ringHalfCells - 6);
        var knownRouteWidth = 3;
        // When starterRoute is 3 the z range collapses to the single row 0. It can never be empty,
        // because starterRoute is at least 3.
        AddSolidRect(wallCells, knownRouteOffset, knownRouteOffset + 2 - 1, -(starterRoute - knownRouteWidth), starterRoute - knownRouteWidth);
        AddSolidRect(wallCells, -knownRouteOffset - 2 + 1, -knownRouteOffset, -(starterRoute - knownRouteWidth), starterRoute - knownRouteWidth);
        motifs += 2;

        return motifs;
    }

    /// <summary>
    /// Lava theme: a ring of half-size max(6, halfCells / 3) with 5-cell gates, four 3-wide spokes
    /// from ringHalfCells + 3 outward, four corner blocks around volcanicCoreRadius, and nine fixed
    /// rectangles in centred cells that do not scale with halfCells. Example with halfCells 32:
    /// ring ±10, spokes 13..26, corner blocks 16..21, for 18 motifs.
    /// </summary>
    private int BuildLavaInterior(HashSet<(int x, int z)> wallCells, int halfCells)
    {
        var motifs = 0;
        var ringHalfCells = Math.Max(6, halfCells / 3);

        AddGatedOutline(wallCells, -ringHalfCells, ringHalfCells, -ringHalfCells, ringHalfCells,
            gateHalfWidth: 2,
            hasNorthGate: true,
            hasSouthGate: true,
            hasEastGate: true,
            hasWestGate: true,
            wallThickness: 2);
        motifs++;

        var innerGap = ringHalfCells + 3;
        // outerGap is at least innerGap + 2, so each spoke is at least three cells long even in
        // small arenas.
        var outerGap = Math.Max(innerGap + 2, halfCells - 6);
        AddSolidRect(wallCells, -1, 1, innerGap, outerGap);
        AddSolidRect(wallCells, -1, 1, -outerGap, -innerGap);
        AddSolidRect(wallCells, innerGap, outerGap, -1, 1);
        AddSolidRect(wallCells, -outerGap, -innerGap, -1, 1);
        motifs += 4;

        var volcanicCoreRadius = Math.Max(ringHalfCells + 4, halfCells - 12);
        var cornerSpan = Math.Max(4, halfCells / 8);
        AddSolidRect(wallCells,
            volcanicCoreRadius - cornerSpan,
            volcanicCoreRadius + 1,
            volcanicCoreRadius - cornerSpan,
            volcanicCoreRadius + 1);
        AddSolidRect(wallCells,
            -(volcanicCoreRadius + 1),
            -(volcanicCoreRadius - cornerSpan),
            volcanicCoreRadius - cornerSpan,
            volcanicCoreRadius + 1);
        AddSolidRect(wallCells,
            volcanicCoreRadius - cornerSpan,
            volcanicCoreRadius + 1,
            -(volcanicCoreRadius + 1),
            -(volcanicCoreRadius - cornerSpan));
        AddSolidRect(wallCells,
            -(volcanicCoreRadius + 1),
            -(volcanicCoreRadius - cornerSpan),
            -(volcanicCoreRadius + 1),
            -(volcanicCoreRadius - cornerSpan));
        motifs += 4;

        AddSolidRect(wallCells, -15, -14, -9, 5);
        AddSolidRect(wallCells, -25, -15, -9, -8);
        AddSolidRect(wallCells, -25, -15, 4, 5);
        AddSolidRect(wallCells, 14, 15, -8, 6);
        AddSolidRect(wallCells, 15, 25, -8, -7);
        AddSolidRect(wallCells, 15, 25, 5, 6);
        AddSolidRect(wallCells, -8, 8, -16, -15);
        AddSolidRect(wallCells, -8, -7, -26, -16);
        AddSolidRect(wallCells, 7, 8, -26, -16);
        motifs += 9;

        return motifs;
    }

    /// <summary>
    /// Builds every arena from its default config, moves it to its world centre, and assembles the
    /// shared lists. The per-arena passes run in a fixed order: pad clearing, the A2 cover removal,
    /// rock and scatter collision for open regions, and then the clearing zones. Because the
    /// clearing zones come last, they can also remove rocks and scatter added just before them.
    /// </summary>
    public MultiArenaLayout GenerateMultiArena(
        float wallThickness,
        float wallHeight = 4f)
    {
        var multiArena = new MultiArenaLayout();

        for (int i = 0; i < MultiArenaLayout.ArenaCount; i++)
        {
            // The config is looked up by arena index, so DefaultArenaConfigs must hold at least
            // ArenaCount entries.
            var config = MultiArenaMetadata.DefaultArenaConfigs[i];
            var size = config.Size;
            var theme = config.Theme;
            var center = config.Center;

            var arenaLayout = GenerateArena(size, wallThickness, wallHeight, theme, i);
            // The offset is applied before the copy, so the walls, spawns and doors copied below
            // are already in world space.
            OffsetLayout(arenaLayout, center);

            // The arena's snapped width; movement bounds of ±80, for example, give 160.
            var worldArenaSize = arenaLayout.MovementBounds.X * 2f;
            // A fresh layout is built so that ArenaIndex and Offset are set. The wall index built
            // inside GenerateArena stays with arenaLayout, which is why the indexes are rebuilt
            // after the loop.
            var arena = new ArenaLayout
            {
                MovementBounds = arenaLayout.MovementBounds,
                NavigationBounds = arenaLayout.NavigationBounds,
                WallHeight = arenaLayout.WallHeight,
                ArenaIndex = i,
                Offset = center,
                Theme = theme
            };
            arena.Walls.AddRange(arenaLayout.Walls);
            arena.WallRoles.AddRange(arenaLayout.WallRoles);
            arena.CoverProps.AddRange(arenaLayout.CoverProps);
            arena.Pillars.AddRange(arenaLayout.Pillars);
            arena.SpawnPoints.AddRange(arenaLayout.SpawnPoints);
            arena.Doors.AddRange(arenaLayout.Doors);

            // The per-index arrays keep each arena's layout, centre, snapped width and theme side
            // by side.
            multiArena.Arenas[i] = arena;
            multiArena.ArenaCenters[i] = center;
            multiArena.ArenaSizes[i] = worldArenaSize;
            multiArena.ArenaThemes[i] = theme;

            // These combined lists are filled here and rebuilt after the loop, because the later
            // passes in this iteration change the arena's walls after this copy.
            multiArena.AllWalls.AddRange(arena.Walls);
            multiArena.AllWallRoles.AddRange(arena.WallRoles);
            multiArena.AllSpawnPoints.AddRange(arena.SpawnPoints);

            // Create this arena's teleport pads.
            var pads = MultiArenaLayout.CreateTeleportPads(center, worldArenaSize, i);
            multiArena.TeleportPads.AddRange(pads);

            // Clear walls, cover props, and pillars near all teleport pads so teleportation is clear
            float padClearRadius = 7.5f;
            foreach (var pad in pads)
            {
                var padPos = pad.Position;
                // Each test widens the object's half-size by padClearRadius on both axes. For
                // example, a wall 10 units wide whose centre is 10 units from a pad along X is
                // removed, since 10 < 5 + 7.5. Structural walls survive whatever the distance.
                RemoveNonStructuralWallsWhere(arena, wall =>
                    Math.Abs(wall.Center.X - padPos.X) < (wall.Size.X * 0.5f + padClearRadius) &&
                    Math.Abs(wall.Center.Z - padPos.Z) < (wall.Size.Z * 0.5f + padClearRadius));
                // Covers and pillars use the same widened box test but are removed regardless of
                // any role.
                arena.CoverProps.RemoveAll(c =>
                    Math.Abs(c.Center.X - padPos.X) < (c.Size.X * 0.5f + padClearRadius) &&
                    Math.Abs(c.Center.Z - padPos.Z) < (c.Size.Z * 0.5f + padClearRadius));
                arena.Pillars.RemoveAll(p =>
                    Math.Abs(p.Center.X - padPos.X) < (p.Size.X * 0.5f + padClearRadius) &&
                    Math.Abs(p.Center.Z - padPos.Z) < (p.Size.Z * 0.5f + padClearRadius));
            }

            // Clear all cover props in A2 (no firewood logs for road section)
            if (i == 1 && arena.CoverProps.Count > 0)
            {
                var coverCount = arena.CoverProps.Count;
                arena.CoverProps.Clear();
                SimLogger.WorldInfo($"  Arena {i} cover cleanup: removed {coverCount} cover props (A2 override)");
            }

            // Closed regions keep their authored layout; all other arenas get rock cover and scatter collision.
            if (!WorldPassageCatalog.IsClosedRegion(i))
            {
                AddBoulderCover(arena, center, worldArenaSize, pads, multiArena);
                AddScatterCollision(arena, center, worldArenaSize, pads, multiArena);
            }

            // Runs last for each arena, so the zones also apply to the rocks and scatter collision
            // added just above.
            ClearLegacyPhase1ContentZones(arena);
        }

        // Reset and repopulate the global wall cache after the wall clearings above.
        multiArena.AllWalls.Clear();
        multiArena.AllWallRoles.Clear();
        for (int i = 0; i < MultiArenaLayout.ArenaCount; i++)
        {
            multiArena.AllWalls.AddRange(multiArena.Arenas[i].Walls);
            multiArena.AllWallRoles.AddRange(multiArena.Arenas[i].WallRoles);
        }

        // Build per-arena wall indices for efficient collision queries
        for (int i = 0; i < MultiArenaLayout.ArenaCount; i++)
        {
            multiArena.Arenas[i].BuildWallIndex(10f);
            SimLogger.WorldInfo($"  Arena {i} wall index: {multiArena.Arenas[i].WallIndex?.WallCount ?? 0} walls, grid {multiArena.Arenas[i].WallIndex?.GridWidth ?? 0}x{multiArena.Arenas[i].WallIndex?.GridHeight ?? 0}");
        }

        // The largest distance from the world origin to any arena edge on either axis. Example: an
        // arena centred at X = 300 with size 160 gives 380, so movement bounds become ±390 and
        // navigation bounds ±(390 + 2 * wallThickness).
        var overallCoreExtent = 0f;
        for (int i = 0; i < MultiArenaLayout.ArenaCount; i++)
        {
            var halfSize = multiArena.ArenaSizes[i] * 0.5f;
            overallCoreExtent = Math.Max(overallCoreExtent, Math.Abs(multiArena.ArenaCenters[i].X) + halfSize);
            overallCoreExtent = Math.Max(overallCoreExtent, Math.Abs(multiArena.ArenaCenters[i].Z) + halfSize);
        }

        multiArena.WorldMovementBounds = new Vector2(overallCoreExtent + 10f, overallCoreExtent + 10f);
        multiArena.WorldNavigationBounds = new Vector2(
            overallCoreExtent + wallThickness * 2f + 10f,
            overallCoreExtent + wallThickness * 2f + 10f);

        foreach (var pad in multiArena.TeleportPads)
        {
            SimLogger.WorldInfo($"  TeleportPad arena={pad.ArenaIndex}: pos=({pad.Position.X:F1}, {pad.Position.Z:F1}), radius={pad.Radius:F1}");
        }

        for (int i = 0; i < MultiArenaLayout.ArenaCount; i++)
        {
            var arena = multiArena.Arenas[i];
            SimLogger.WorldInfo($"  Arena {i} ({multiArena.ArenaThemes[i]}): center=({multiArena.ArenaCenters[i].X:F0},{multiArena.ArenaCenters[i].Z:F0}), size={multiArena.ArenaSizes[i]:F0}, walls={arena.Walls.Count}, covers={arena.CoverProps.Count}, spawns={arena.SpawnPoints.Count}");
        }

        SimLogger.WorldInfo(
            $"Generated multi-arena: {multiArena.AllWalls.Count} total walls, {multiArena.TeleportPads.Count} teleport pads, worldBounds=+/-{multiArena.WorldMovementBounds.X:F0}");

        return multiArena;
    }

    /// <summary>
    /// Turns planned rocks and trees into low-jumpable cover props and skips every other scatter
    /// kind. A placement is dropped if it is suppressed near a pad or the lake, too close to a
    /// spawn, on a wall, or inside an enclosed blueprint room. The stored collision box comes from
    /// the planner's rock or trunk resolver, not from the footprint used for those checks. The
    /// method does nothing while loose rock scatter is switched off.
    /// </summary>
    private static void AddScatterCollision(ArenaLayout layout, Vector3 center, float arenaSize, IReadOnlyList<TeleportPad> pads, MultiArenaLayout multiArena)
    {
        if (!EnvironmentScatterPlanner.IsLooseRockScatterEnabled)
        {
            return;
        }

        // The returned bool tells whether this arena has a lake; it is passed to the suppression
        // test as hasLake.
        var lakeHeading = WaterTerrainPlanner.TryResolveLakeForArena(multiArena, layout.ArenaIndex, out var lake);
        var density = ScatterThemeProfiles.Get(layout.Theme);
        var scatter = EnvironmentScatterPlanner.Plan(center.X, center.Z, arenaSize, density);
        var rocksAdded = 0;
        var treesAdded = 0;

        foreach (var placement in scatter)
        {
            var isRock = placement.Kind == ScatterKind.Rock;
            var isTree = placement.Kind == ScatterKind.Tree;
            if (!isRock && !isTree)
            {
                continue;
            }

            var footprint = isRock
                ? EnvironmentScatterPlanner.RockCollisionFootprint(placement.Scale)
                : EnvironmentScatterPlanner.TreeFootprint(placement.Scale);

            if (IsRockSuppressedByAnyPad(placement.X, placement.Z, footprint, pads,
                    lakeHeading, lake.Center.X, lake.Center.Z, lake.RadiusX, lake.RadiusZ))
            {
                continue;
            }

            // Spawn points are already in world space here, because OffsetLayout ran before this
            // pass.
            if (IsRockNearAnySpawn(placement.X, placement.Z, footprint, layout.SpawnPoints))
            {
                continue;
            }

            if (WallCollisionHelper.IsScatterOnAnyWall(layout.Walls, placement.X, placement.Z, footprint))
            {
                continue;
            }

            // Skip scatter that lands inside an enclosed blueprint room.
            if (ArenaBlueprintCatalog.IsScatterInsideEnclosedRoom(layout.ArenaIndex, center.X, center.Z,
                    placement.X, placement.Z, footprint))
            {
                continue;
            }

            // Checks use the rough footprint, but the stored box comes from these resolvers, so
            // the collider can differ in size from the area that was tested.
            var collisionFootprint = isRock
                ? EnvironmentScatterPlanner.ResolveRockCollisionBox(placement.X, placement.Z, placement.Scale)
                : EnvironmentScatterPlanner.ResolveTreeTrunkCollisionBox(placement.X, placement.Z, placement.Scale);

            var collisionSize = new Vector3(collisionFootprint.SizeX, collisionFootprint.SizeY, collisionFootprint.SizeZ);
            var collisionCenter = new Vector3(collisionFootprint.CenterX, collisionFootprint.CenterY, collisionFootprint.CenterZ);

            // IsLowJumpable also makes these props removable by ClearLegacyPhase1ContentZones,
            // which strips only low-jumpable covers.
            layout.CoverProps.Add(new CoverProp(collisionCenter, collisionSize) { IsLowJumpable = true });

            if (isRock)
            {
                rocksAdded++;
            }
            else
            {
                treesAdded++;
            }
        }

        if (rocksAdded > 0 || treesAdded > 0)
        {
            SimLogger.WorldInfo(
                $"  Arena {layout.ArenaIndex} scatter collision: {rocksAdded} rocks, {treesAdded} tree trunks");
        }
    }

    /// <summary>
    /// Adds boulders and crags as walls, not cover props, with the roles Boulder or Crag. Because
    /// those roles are not Structural, wall-clearing zones applied afterwards can remove them. The
    /// method returns early when the theme profile has neither boulders nor crags.
    /// </summary>
    private static void AddBoulderCover(ArenaLayout layout, Vector3 center, float arenaSize, IReadOnlyList<TeleportPad> pads, MultiArenaLayout multiArena)
    {
        var density = ScatterThemeProfiles.Get(layout.Theme);
        if (density.BouldersAt140 <= 0 && density.CragsAt140 <= 0)
        {
            return;
        }

        var features = ArenaTerrainFeaturePlanner.Plan(multiArena);

        // The fixed clearing zones are reduced to (X, Z, Radius) tuples for the planner; the
        // ClearWalls flag is not passed on.
        var clearZones = new List<(float X, float Z, float Radius)>(LegacyPhase1ContentClearZones.Length);
        foreach (var zone in LegacyPhase1ContentClearZones)
        {
            clearZones.Add((zone.X, zone.Z, zone.Radius));
        }

        var plan = BoulderCoverPlanner.Plan(layout, center, arenaSize, pads, multiArena, density, features, clearZones);

        var addedBoulders = 0;
        var addedCrags = 0;
        foreach (var placement in plan)
        {
            // Each wall and its role are appended together, keeping the two lists index-aligned.
            layout.Walls.Add(new WallSegment(placement.Center, placement.Size));
            var isCrag = placement.Class == RockCoverClass.Crag;
            layout.WallRoles.Add(isCrag ? ArenaWallRole.Crag : ArenaWallRole.Boulder);
            if (isCrag)
            {
                addedCrags++;
            }
            else
            {
                addedBoulders++;
            }
        }

        if (plan.Count > 0)
        {
            SimLogger.WorldInfo(
                $"  Arena {layout.ArenaIndex} rock cover: {addedBoulders} boulders, {addedCrags} crags");
        }
    }

    /// <summary>
    /// Runs the lake test once with no pad, then each pad once with no lake, and returns true at
    /// the first check that suppresses. With an empty pad list, only the lake test runs.
    /// </summary>
    internal static bool IsRockSuppressedByAnyPad(
        float rockX,
        float rockZ,
        float footprint,
        IReadOnlyList<TeleportPad> pads,
        bool hasLake,
        float lakeCenterX,
        float lakeCenterZ,
        float lakeRadiusX,
        float lakeRadiusZ)
    {
        if (EnvironmentScatterPlanner.IsRockSuppressed(
                rockX,
                rockZ,
                footprint,
                hasPad: false,
                padX: 0f,
                padZ: 0f,
                hasLake,
                lakeCenterX,
                lakeCenterZ,
                lakeRadiusX,
                lakeRadiusZ))
        {
            return true;
        }

        for (var i = 0; i < pads.Count; i++)
        {
            var pad = pads[i].Position;
            if (EnvironmentScatterPlanner.IsRockSuppressed(
                    rockX,
                    rockZ,
                    footprint,
                    hasPad: true,
                    pad.X,
                    pad.Z,
                    hasLake: false,
                    lakeCenterX: 0f,
                    lakeCenterZ: 0f,
                    lakeRadiusX: 0f,
                    lakeRadiusZ: 0f))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A square clearance test: a rock is rejected when both |dx| and |dz| to any spawn are under
    /// footprint / 2 + 3.5. Example: footprint 2 gives a clearance of 4.5, so a rock at offset (4,
    /// 4) is rejected and one at (5, 0) is kept.
    /// </summary>
    internal static bool IsRockNearAnySpawn(float rockX, float rockZ, float footprint, IReadOnlyList<Vector3> spawnPoints)
    {
        var edgeClearance = footprint * 0.5f + 3.5f;
        for (var i = 0; i < spawnPoints.Count; i++)
        {
            var spawn = spawnPoints[i];
            if (MathF.Abs(rockX - spawn.X) < edgeClearance &&
                MathF.Abs(rockZ - spawn.Z) < edgeClearance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Moves every piece of a layout generated around the origin onto its arena centre in the
    /// world.
    /// </summary>
    private static void OffsetLayout(ArenaLayout layout, Vector3 center)
    {
        for (int i = 0; i < layout.Walls.Count; i++)
            layout.Walls[i] = new WallSegment(layout.Walls[i].Center + center, layout.Walls[i].Size);
        for (int i = 0; i < layout.DecorativeWalls.Count; i++)
            layout.DecorativeWalls[i] = new WallSegment(layout.DecorativeWalls[i].Center + center, layout.DecorativeWalls[i].Size);
        // Each element is read, shifted and stored back, so the change reaches the list even when
        // the element type is a struct.
        for (int i = 0; i < layout.CoverProps.Count; i++)
        {
            var cover = layout.CoverProps[i];
            cover.Center += center;
            layout.CoverProps[i] = cover;
        }
        for (int i = 0; i < layout.Pillars.Count; i++)
        {
            var pillar = layout.Pillars[i];
            pillar.Center += center;
            layout.Pillars[i] = pillar;
        }
        for (int i = 0; i < layout.SpawnPoints.Count; i++)
            layout.SpawnPoints[i] += center;
        // Doors are shifted with a with expression, which leaves every other door field as it was.
        for (int i = 0; i < layout.Doors.Count; i++)
            layout.Doors[i] = layout.Doors[i] with { Center = layout.Doors[i].Center + center };
    }

    /// <summary>
    /// For each zone that can reach this arena, removes the pillars and low-jumpable covers that
    /// intersect it, and also non-structural walls when the zone's ClearWalls flag is set. The
    /// zones are in world space, so this must run after OffsetLayout; the totals are logged only
    /// when something was removed.
    /// </summary>
    private static void ClearLegacyPhase1ContentZones(ArenaLayout layout)
    {
        var clearedWalls = 0;
        var clearedCovers = 0;
        var clearedPillars = 0;

        foreach (var zone in LegacyPhase1ContentClearZones)
        {
            if (!IsZoneInsideArena(layout, zone))
            {
                continue;
            }

            if (zone.ClearWalls)
            {
                // Structural walls are kept even when they overlap a clearing zone.
                clearedWalls += RemoveNonStructuralWallsWhereWithCount(layout, wall => IntersectsZone(wall.Center, wall.Size, zone));
            }

            clearedCovers += layout.CoverProps.RemoveAll(cover => cover.IsLowJumpable && IntersectsZone(cover.Center, cover.Size, zone));
            clearedPillars += layout.Pillars.RemoveAll(pillar => IntersectsZone(pillar.Center, pillar.Size, zone));
        }

        if (clearedWalls + clearedCovers + clearedPillars > 0)
        {
            SimLogger.WorldInfo($"  Arena {layout.ArenaIndex} legacy Phase1 content clearings: walls={clearedWalls}, covers={clearedCovers}, pillars={clearedPillars}");
        }
    }

    /// <summary>
    /// A coarse box test: the zone centre must lie inside the arena's movement box widened by the
    /// zone radius on every side. Example: an arena at offset (150, 150) with movement half-size 80
    /// accepts zone (153, 161, 11), because 59 &lt;= 153 &lt;= 241 and 59 &lt;= 161 &lt;= 241.
    /// </summary>
    private static bool IsZoneInsideArena(ArenaLayout layout, LegacyContentClearZone zone)
    {
        var movementHalfX = layout.MovementBounds.X;
        var movementHalfZ = layout.MovementBounds.Y;

        return zone.X >= layout.Offset.X - movementHalfX - zone.Radius &&
               zone.X <= layout.Offset.X + movementHalfX + zone.Radius &&
               zone.Z >= layout.Offset.Z - movementHalfZ - zone.Radius &&
               zone.Z <= layout.Offset.Z + movementHalfZ + zone.Radius;
    }

    /// <summary>
    /// Walks backwards, so RemoveAt never shifts an index that is still to be visited. A wall whose
    /// role lookup fails is treated as removable, and the role at the same index is removed when it
    /// exists.
    /// </summary>
    private static int RemoveNonStructuralWallsWhereWithCount(ArenaLayout layout, Predicate<WallSegment> predicate)
    {
        var removed = 0;
        for (var i = layout.Walls.Count - 1; i >= 0; i--)
        {
            if (layout.TryGetWallRole(i, out var role) && role == ArenaWallRole.Structural)
            {
                continue;
            }

            if (!predicate(layout.Walls[i]))
            {
                continue;
            }

            layout.Walls.RemoveAt(i);
            if (layout.WallRoles.Count > i)
            {
                layout.WallRoles.RemoveAt(i);
            }
            removed++;
        }

        return removed;
    }

    /// <summary>
    /// Compares the squared distance from the zone centre to the nearest point of the object's XZ
    /// box with the squared radius; dx or dz is zero when the centre lies within the box along that
    /// axis. Example: a box centred at (10, 0) with width 4 and zone (0, 0, 9) give dx = 8 and dz =
    /// 0, and 64 &lt;= 81, so they intersect. Negative sizes are used by magnitude.
    /// </summary>
    private static bool IntersectsZone(Vector3 center, Vector3 size, LegacyContentClearZone zone)
    {
        var dx = MathF.Max(MathF.Abs(center.X - zone.X) - MathF.Abs(size.X) * 0.5f, 0f);
        var dz = MathF.Max(MathF.Abs(center.Z - zone.Z) - MathF.Abs(size.Z) * 0.5f, 0f);
        return dx * dx + dz * dz <= zone.Radius * zone.Radius;
    }

    /// <summary>
    /// The same backwards removal as the counting version, but it reads WallRoles directly, so a
    /// wall with no role entry at its index counts as non-structural.
    /// </summary>
    private static void RemoveNonStructuralWallsWhere(ArenaLayout layout, Predicate<WallSegment> predicate)
    {
        for (var i = layout.Walls.Count - 1; i >= 0; i--)
        {
            if (layout.WallRoles.Count > i && layout.WallRoles[i] == ArenaWallRole.Structural)
            {
                continue;
            }

            if (!predicate(layout.Walls[i]))
            {
                continue;
            }

            layout.Walls.RemoveAt(i);
            if (layout.WallRoles.Count > i)
            {
                layout.WallRoles.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Builds a channel around a pad: two side walls along the pad-to-centre direction, a back wall
    /// behind the pad that reaches the outer faces of both side walls, and two taller posts at the
    /// far end. The axis follows whichever of dx or dz has the larger magnitude, and ties use the Z
    /// branch. Nothing is added when the pad is within 0.01 of the arena centre.
    /// </summary>
    private static void AddTeleportFrameWalls(
        List<WallSegment> walls,
        Vector3 padPos,
        Vector3 arenaCenter,
        float cellSize,
        float wallHeight)
    {
        // Direction from pad to arena center
        var dirX = arenaCenter.X - padPos.X;
        var dirZ = arenaCenter.Z - padPos.Z;
        var dirLen = MathF.Sqrt(dirX * dirX + dirZ * dirZ);
        if (dirLen < 0.01f) return;

        var wallThickness = cellSize * 1.5f;
        var wallLength = 14f; // length of each channel wall
        var lateralOffset = 9.5f; // side offset for channel walls
        // Together with wallLength, this puts each side wall from 9 units behind the pad to 5
        // units ahead of it along the path: its centre is at -9 + 7 = -2, with a half-length of 7.
        var gateInterior = -9f; // position along interior direction

        // Direction along the player's path: pad → arena (interior direction)
        var playerDirX = dirX;
        var playerDirZ = dirZ;
        bool isHorizontal = MathF.Abs(playerDirX) > MathF.Abs(playerDirZ);

        var halfDepth = wallHeight * 0.5f;

        if (isHorizontal)
        {
            // Player goes along X axis.
            var dxSign = MathF.Sign(playerDirX);

            walls.Add(new WallSegment(new Vector3(padPos.X + dxSign * (gateInterior + wallLength * 0.5f),
                halfDepth, padPos.Z + lateralOffset), new Vector3(wallLength, wallHeight, wallThickness)));

            walls.Add(new WallSegment(new Vector3(padPos.X + dxSign * (gateInterior + wallLength * 0.5f),
                halfDepth, padPos.Z - lateralOffset), new Vector3(wallLength, wallHeight, wallThickness)));

            // Back wall at pad
            walls.Add(new WallSegment(new Vector3(padPos.X - dxSign * 6f,
                halfDepth, padPos.Z), new Vector3(wallThickness, wallHeight, lateralOffset * 2f + wallThickness)));

            // Corner posts at far end
            var postH = wallHeight * 1.3f;
            var postS = cellSize * 2.5f;

            // The posts are 1.3 times the wall height and stand at -9 + 14 = 5 units along the
            // path, at each side wall's far end.
            walls.Add(new WallSegment(new Vector3(padPos.X + dxSign * (gateInterior + wallLength),
                postH * 0.5f, padPos.Z + lateralOffset), new Vector3(postS, postH, postS)));
            walls.Add(new WallSegment(new Vector3(padPos.X + dxSign * (gateInterior + wallLength),
                postH * 0.5f, padPos.Z - lateralOffset), new Vector3(postS, postH, postS)));
        }
        else
        {
            // Player goes along Z axis.
            var dzSign = MathF.Sign(playerDirZ);

            walls.Add(new WallSegment(new Vector3(padPos.X + lateralOffset,
                halfDepth, padPos.Z + dzSign * (gateInterior + wallLength * 0.5f)), new Vector3(wallThickness, wallHeight, wallLength)));

            walls.Add(new WallSegment(new Vector3(padPos.X - lateralOffset,
                halfDepth, padPos.Z + dzSign * (gateInterior + wallLength * 0.5f)), new Vector3(wallThickness, wallHeight, wallLength)));

            walls.Add(new WallSegment(new Vector3(padPos.X,
                halfDepth, padPos.Z - dzSign * 6f), new Vector3(lateralOffset * 2f + wallThickness, wallHeight, wallThickness)));

            var postH = wallHeight * 1.3f;
            var postS = cellSize * 2.5f;

            walls.Add(new WallSegment(new Vector3(padPos.X + lateralOffset,
                postH * 0.5f, padPos.Z + dzSign * (gateInterior + wallLength)), new Vector3(postS, postH, postS)));
            walls.Add(new WallSegment(new Vector3(padPos.X - lateralOffset,
                postH * 0.5f, padPos.Z + dzSign * (gateInterior + wallLength)), new Vector3(postS, postH, postS)));
        }
    }

    /// <summary>
    /// Adds each outline cell once: full rows at minZ and maxZ, then the side columns without their
    /// corners. For halfCells 32 that is 2 * 65 + 2 * 63 = 256 cells.
    /// </summary>
    private static void AddRectOutline(HashSet<(int x, int z)> cells, int minX, int maxX, int minZ, int maxZ)
    {
        for (var x = minX; x <= maxX; x++)
        {
            cells.Add((x, minZ));
            cells.Add((x, maxZ));
        }

        for (var z = minZ + 1; z < maxZ; z++)
        {
            cells.Add((minX, z));
            cells.Add((maxX, z));
        }
    }

    /// <summary>
    /// Removes the (2r + 1) x (2r + 1) square around the origin, with r at least 1; radius 2 clears
    /// the 25 cells from -2 to 2 on both axes. Only structuralCells is passed here, so the source
    /// sets lose these cells later through IntersectWith.
    /// </summary>
    private static void ReserveOpenCenter(HashSet<(int x, int z)> cells, int radius)
    {
        var safeRadius = Math.Max(1, radius);
        for (var x = -safeRadius; x <= safeRadius; x++)
        {
            for (var z = -safeRadius; z <= safeRadius; z++)
            {
                cells.Remove((x, z));
            }
        }
    }

    /// <summary>
    /// Draws concentric rectangle layers, each one cell further in. Rows at minZ + offset (south)
    /// and maxZ - offset (north) skip the 2 * gateHalfWidth + 1 cells around gateCenterX when that
    /// side is gated, and columns do the same around gateCenterZ while leaving out the row cells.
    /// Example: an outline of -14..14 with gateHalfWidth 1 has gaps at -1..1 on each gated side,
    /// two layers deep.
    /// </summary>
    private static void AddGatedOutline(
        HashSet<(int x, int z)> cells,
        int minX,
        int maxX,
        int minZ,
        int maxZ,
        int gateHalfWidth,
        bool hasNorthGate = false,
        bool hasSouthGate = false,
        bool hasEastGate = false,
        bool hasWestGate = false,
        int wallThickness = 2)
    {
        // An integer midpoint using C# truncation toward zero: -14..14 gives 0, and -11..10 also
        // gives 0.
        var gateCenterX = (minX + maxX) / 2;
        var gateCenterZ = (minZ + maxZ) / 2;
        var halfWidth = (maxX - minX + 1) / 2;
        var halfDepth = (maxZ - minZ + 1) / 2;
        // The thickness is at least 1 and never more than half the smaller side, so layers cannot
        // run past the rectangle's middle.
        var thickness = Math.Max(1, Math.Min(wallThickness, Math.Min(halfWidth, halfDepth)));

        for (var offset = 0; offset < thickness; offset++)
        {
            var outerZ = minZ + offset;
            var innerZ = maxZ - offset;
            var outerX = minX + offset;
            var innerX = maxX - offset;

            for (var x = outerX; x <= innerX; x++)
            {
                var southSegmentBlocked = hasSouthGate &&
                    x >= gateCenterX - gateHalfWidth &&
                    x <= gateCenterX + gateHalfWidth;
                if (!southSegmentBlocked)
                {
                    cells.Add((x, outerZ));
                }

                var northSegmentBlocked = hasNorthGate &&
                    x >= gateCenterX - gateHalfWidth &&
                    x <= gateCenterX + gateHalfWidth;
                if (!northSegmentBlocked)
                {
                    cells.Add((x, innerZ));
                }
            }

            for (var z = outerZ + 1; z < innerZ; z++)
            {
                var westSegmentBlocked = hasWestGate &&
                    z >= gateCenterZ - gateHalfWidth &&
                    z <= gateCenterZ + gateHalfWidth;
                if (!westSegmentBlocked)
                {
                    cells.Add((outerX, z));
                }

                var eastSegmentBlocked = hasEastGate &&
                    z >= gateCenterZ - gateHalfWidth &&
                    z <= gateCenterZ + gateHalfWidth;
                if (!eastSegmentBlocked)
                {
                    cells.Add((innerX, z));
                }
            }
        }
    }

    /// <summary>
    /// Fills inclusively and adds nothing when a minimum exceeds its maximum, so callers must pass
    /// ordered bounds.
    /// </summary>
    private static void AddSolidRect(HashSet<(int x, int z)> cells, int minX, int maxX, int minZ, int maxZ)
    {
        for (var x = minX; x <= maxX; x++)
        {
            for (var z = minZ; z <= maxZ; z++)
            {
                cells.Add((x, z));
            }
        }
    }

    /// <summary>
    /// Works over a snapshot array, so cells added during repair are never visited themselves. Each
    /// cell with no 4-neighbour gets one added by TryAttachNeighbor, while a cell already given a
    /// neighbour earlier in the loop is skipped when reached. Returns how many cells were added.
    /// </summary>
    private int RepairSingletonCells(HashSet<(int x, int z)> cells, int halfCells)
    {
        var originalCells = cells.ToArray();
        var repairCount = 0;

        foreach (var (x, z) in originalCells)
        {
            if (HasCardinalNeighbor(cells, x, z))
            {
                continue;
            }

            if (TryAttachNeighbor(cells, x, z, halfCells))
            {
                repairCount++;
            }
        }

        return repairCount;
    }

    private static bool HasCardinalNeighbor(HashSet<(int x, int z)> cells, int x, int z)
    {
        return cells.Contains((x + 1, z)) ||
            cells.Contains((x - 1, z)) ||
            cells.Contains((x, z + 1)) ||
            cells.Contains((x, z - 1));
    }

    /// <summary>
    /// Tries to grow toward the arena centre first: inward on X, then inward on Z, then the same
    /// moves with 0 replaced by +1, then the outward moves. Example: cell (5, -3) tries (4, -3) and
    /// (5, -2), then repeats of those, then (6, -3) and (5, -4). The first target not already in
    /// the set and within ±halfCells is added. A zero offset on an axis line targets the cell
    /// itself, which Add rejects.
    /// </summary>
    private static bool TryAttachNeighbor(HashSet<(int x, int z)> cells, int x, int z, int halfCells)
    {
        var inwardX = x > 0 ? -1 : x < 0 ? 1 : 0;
        var inwardZ = z > 0 ? -1 : z < 0 ? 1 : 0;

        var offsets = new[]
        {
            (inwardX, 0),
            (0, inwardZ),
            (inwardX == 0 ? 1 : inwardX, 0),
            (0, inwardZ == 0 ? 1 : inwardZ),
            (inwardX == 0 ? -1 : -inwardX, 0),
            (0, inwardZ == 0 ? -1 : -inwardZ)
        };

        foreach (var (dx, dz) in offsets)
        {
            var nextX = x + dx;
            var nextZ = z + dz;
            if (Math.Abs(nextX) > halfCells || Math.Abs(nextZ) > halfCells)
            {
                continue;
            }

            if (cells.Add((nextX, nextZ)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Assigns a role to every cell of the first set. A cell found in the third set is Structural.
    /// Otherwise it is OuterBoundary when it is in boundaryCells or at or beyond ±halfCells, and
    /// Structural when neither holds. With GenerateArena's arguments, interior walls are
    /// Structural, the ring is OuterBoundary, and repair-added cells become OuterBoundary only on
    /// the ring line.
    /// </summary>
    private static Dictionary<(int x, int z), ArenaWallRole> ResolveWallCellRoles(
        HashSet<(int x, int z)> wallCells,
        HashSet<(int x, int z)> boundaryCells,
        HashSet<(int x, int z)> structuralCells,
        int halfCells)
    {
        var roles = new Dictionary<(int x, int z), ArenaWallRole>(wallCells.Count);

        foreach (var cell in wallCells)
        {
            var isOriginalBoundary = boundaryCells.Contains(cell);
            var isStructural = structuralCells.Contains(cell);
            var isOutsideBoundary = IsOuterBoundaryCell(cell, halfCells);
            var role = isStructural
                ? ArenaWallRole.Structural
                : isOriginalBoundary || isOutsideBoundary
                    ? ArenaWallRole.OuterBoundary
                    : ArenaWallRole.Structural;
            roles[cell] = role;
        }

        return roles;
    }

    private static bool IsOuterBoundaryCell((int x, int z) cell, int halfCells)
    {
        return Math.Abs(cell.x) >= halfCells || Math.Abs(cell.z) >= halfCells;
    }

    /// <summary>
    /// A greedy rectangle merge. Cells are visited in z order, then x order; from each unvisited
    /// cell the rectangle grows along +x while cells share its role, then row by row along +z while
    /// a whole row of that width qualifies. Merged cells are marked visited, so each cell ends up
    /// in exactly one wall. Cell (i, j) is centred at (i * thickness, j * thickness): a 4 x 2 block
    /// starting at (3, 5) with thickness 2.5 gives centre (11.25, 13.75) and size 10 x 5.
    /// </summary>
    private List<MergedWallSegment> BuildMergedWalls(
        HashSet<(int x, int z)> cells,
        Dictionary<(int x, int z), ArenaWallRole> roles,
        float thickness,
        float height)
    {
        var walls = new List<MergedWallSegment>();
        var visited = new HashSet<(int x, int z)>();
        var orderedCells = cells
            .OrderBy(c => c.z)
            .ThenBy(c => c.x)
            .ToList();

        foreach (var start in orderedCells)
        {
            if (visited.Contains(start))
            {
                continue;
            }

            // A start cell with no role entry is treated as Structural, the same default
            // CanMergeCell applies to candidates.
            var role = roles.TryGetValue(start, out var resolvedRole)
                ? resolvedRole
                : ArenaWallRole.Structural;

            var width = 1;
            while (CanMergeCell((start.x + width, start.z), role, cells, visited, roles))
            {
                width++;
            }

            var height2 = 1;
            var expanding = true;
            while (expanding)
            {
                for (int x = 0; x < width; x++)
                {
                    var sample = (start.x + x, start.z + height2);
                    if (!CanMergeCell(sample, role, cells, visited, roles))
                    {
                        expanding = false;
                        break;
                    }
                }

                if (expanding)
                {
                    height2++;
                }
            }

            for (int zOffset = 0; zOffset < height2; zOffset++)
            {
                for (int xOffset = 0; xOffset < width; xOffset++)
                {
                    visited.Add((start.x + xOffset, start.z + zOffset));
                }
            }

            var sizeX = width * thickness;
            var sizeZ = height2 * thickness;
            var centerX = (start.x + (width * 0.5f) - 0.5f) * thickness;
            var centerZ = (start.z + (height2 * 0.5f) - 0.5f) * thickness;

            walls.Add(new MergedWallSegment(
                new WallSegment(new Vector3(centerX, height * 0.5f, centerZ), new Vector3(sizeX, height, sizeZ)),
                role));
        }

        return walls;
    }

    /// <summary>
    /// A candidate merges only if it is in the set, not yet claimed by an earlier wall, and has the
    /// same role. Cells without a role join only Structural rectangles.
    /// </summary>
    private static bool CanMergeCell(
        (int x, int z) cell,
        ArenaWallRole role,
        HashSet<(int x, int z)> cells,
        HashSet<(int x, int z)> visited,
        Dictionary<(int x, int z), ArenaWallRole> roles)
    {
        if (!cells.Contains(cell) || visited.Contains(cell))
        {
            return false;
        }

        if (!roles.TryGetValue(cell, out var candidateRole))
        {
            return role == ArenaWallRole.Structural;
        }

        return candidateRole == role;
    }

    /// <summary>
    /// Pairs a merged wall with its role, so both can be appended to the layout together.
    /// </summary>
    private readonly record struct MergedWallSegment(WallSegment Wall, ArenaWallRole Role);
    /// <summary>
    /// ClearWalls defaults to false, so a zone leaves walls alone unless it asks otherwise.
    /// </summary>
    private readonly record struct LegacyContentClearZone(float X, float Z, float Radius, bool ClearWalls = false);

    /// <summary>
    /// EndExclusive is not part of the span; RemoveGate orders Start and EndExclusive before using
    /// them.
    /// </summary>
    private readonly record struct BlueprintGate(
        BlueprintGateSide Side,
        int Start,
        int EndExclusive);

    private enum BlueprintGateSide
    {
        North,
        South,
        East,
        West
    }

    /// <summary>
    /// Blueprint arenas (arenaIndex &gt;= 0) hand off to AddBlueprintCoverProps and skip the theme
    /// switch. Other arenas get mirrored props around the origin. Example with halfCells 32 and
    /// thickness 2.5: the Fortress ring of 14, ramp distance 4 and rampOuter 9 give four 5 x 1.6 x
    /// 5 props at (±22.5, 0.8, ±22.5). Lava themes and themes not listed get none.
    /// </summary>
    private void AddThemedCoverProps(ArenaLayout layout, int halfCells, float thickness, ArenaTheme theme, int arenaIndex = -1)
    {
        if (arenaIndex >= 0)
        {
            AddBlueprintCoverProps(layout, thickness, arenaIndex);
            return;
        }

        var height = DefaultCoverHeight;
        var footprint = 2f * thickness;
        var halfHeight = height * 0.5f;
        switch (theme)
        {
            case ArenaTheme.Fortress:
                var outerDistance = Math.Max(4, halfCells / 4);
                var fortressMinCells = Math.Max(outerDistance, halfCells - 6);
                var ringHalfCells = Math.Clamp(halfCells / 2 - 2, outerDistance, fortressMinCells);
                var rampDistance = Math.Max(3, ringHalfCells / 3);
                var rampOuter = Math.Max(rampDistance + 2, (rampDistance + ringHalfCells) / 2);
                var rampCoord = rampOuter * thickness;
                layout.CoverProps.Add(new CoverProp(new Vector3(rampCoord, halfHeight, rampCoord),
                    new Vector3(footprint, height, footprint)));
                layout.CoverProps.Add(new CoverProp(new Vector3(-rampCoord, halfHeight, rampCoord),
                    new Vector3(footprint, height, footprint)));
                layout.CoverProps.Add(new CoverProp(new Vector3(rampCoord, halfHeight, -rampCoord),
                    new Vector3(footprint, height, footprint)));
                layout.CoverProps.Add(new CoverProp(new Vector3(-rampCoord, halfHeight, -rampCoord),
                    new Vector3(footprint, height, footprint)));
                break;
            case ArenaTheme.Forest:
            case ArenaTheme.FortressForest:
                var largeFootprint = 1.5f * thickness;
                var treeOuterDistance = Math.Max(4, halfCells / 4);
                var treeMinCells = Math.Max(treeOuterDistance, halfCells - 6);
                var treeRingHalfCells = Math.Clamp(halfCells / 2 - 2, treeOuterDistance, treeMinCells);

                // Continuing with halfCells 32 and thickness 2.5: peripheral 21, corner 57.5 and
                // centre diamond 10.5 world units, for twelve props with a footprint of 3.75.
                var grovePeripheral = treeRingHalfCells * thickness * 0.6f;
                var groveCorner = (treeRingHalfCells + halfCells) * 0.5f * thickness;

                // Peripheral grove
                layout.CoverProps.Add(new CoverProp(new Vector3(grovePeripheral, halfHeight, 0f),
                    new Vector3(largeFootprint, height, largeFootprint)));
                layout.CoverProps.Add(new CoverProp(new Vector3(-grovePeripheral, halfHeight, 0f),
                    new Vector3(largeFootprint, height, largeFootprint)));
                layout.CoverProps.Add(new CoverProp(new Vector3(0f, halfHeight, grovePeripheral),
                    new Vector3(largeFootprint, height, largeFootprint)));
                layout.CoverProps.Add(new CoverProp(new Vector3(0f, halfHeight, -grovePeripheral),
                    new Vector3(largeFootprint, height, largeFootprint)));

                // Corner groves
                layout.CoverProps.Add(new CoverProp(new Vector3(groveCorner, halfHeight, groveCorner),
                    new Vector3(largeFootprint, height, largeFootprint)));
                layout.CoverProps.Add(new CoverProp(new Vector3(-groveCorner, halfHeight, groveCorner),
                    new Vector3(largeFootprint, height, largeFootprint)));
                layout.CoverProps.Add(new CoverProp(new Vector3(groveCorner, halfHeight, -groveCorner),
                    new Vector3(largeFootprint, height, largeFootprint)));
                layout.CoverProps.Add(new CoverProp(new Vector3(-groveCorner, halfHeight, -groveCorner),
                    new Vector3(largeFootprint, height, largeFootprint)));

                // Center diamond
                var centerDiamond = grovePeripheral * 0.5f;
                layout.CoverProps.Add(new CoverProp(new Vector3(centerDiamond, halfHeight, centerDiamond),
                    new Vector3(largeFootprint, height, largeFootprint)));
                layout.CoverProps.Add(new CoverProp(new Vector3(-centerDiamond, halfHeight, centerDiamond),
                    new Vector3(largeFootprint, height, largeFootprint)));
                layout.CoverProps.Add(new CoverProp(new Vector3(centerDiamond, halfHeight, -centerDiamond),
                    new Vector3(largeFootprint, height, largeFootprint)));
                layout.CoverProps.Add(new CoverProp(new Vector3(-centerDiamond, halfHeight, -centerDiamond),
                    new Vector3(largeFootprint, height, largeFootprint)));
                break;
            // With halfCells 32 and thickness 2.5, the two columns stand at ±24 on X.
            case ArenaTheme.Ice:
            case ArenaTheme.FortressIce:
                // Ice: column pairs along central axis
                var colCoord = halfCells * thickness * 0.3f;
                layout.CoverProps.Add(new CoverProp(new Vector3(colCoord, halfHeight, 0f),
                    new Vector3(footprint, height, footprint)));
                layout.CoverProps.Add(new CoverProp(new Vector3(-colCoord, halfHeight, 0f),
                    new Vector3(footprint, height, footprint)));
                break;
            case ArenaTheme.WaystoneNeutral:
                var waystoneCoord = halfCells * thickness * 0.25f;
                layout.CoverProps.Add(new CoverProp(new Vector3(waystoneCoord, halfHeight, waystoneCoord),
                    new Vector3(footprint, height, footprint)));
                layout.CoverProps.Add(new CoverProp(new Vector3(-waystoneCoord, halfHeight, -waystoneCoord),
                    new Vector3(footprint, height, footprint)));
                break;
            case ArenaTheme.Lava:
            case ArenaTheme.ForestLava:
            case ArenaTheme.IceLava:
                break;
        }
    }

    /// <summary>
    /// Places cover rectangles in blueprint cell coordinates for arenas 0 to 8; arena 6 and any
    /// other index get none. The last argument is the prop height, which differs between arenas.
    /// </summary>
    private static void AddBlueprintCoverProps(ArenaLayout layout, float thickness, int arenaIndex)
    {
        switch (arenaIndex)
        {
            case 0:
                AddCoverRect(layout, thickness, 20, 29, 2, 2, 1.25f);
                AddCoverRect(layout, thickness, 27, 19, 2, 2, 1.25f);
                break;
            case 1:
                AddCoverRect(layout, thickness, 20, 18, 2, 2, 1.25f);
                AddCoverRect(layout, thickness, 14, 8, 2, 2, 1.2f);
                AddCoverRect(layout, thickness, 24, 35, 2, 3, 1.2f);
                break;
            case 2:
                AddCoverRect(layout, thickness, 9, 12, 2, 3, 1.2f);
                AddCoverRect(layout, thickness, 38, 10, 2, 2, 1.2f);
                AddCoverRect(layout, thickness, 24, 18, 2, 2, 1.2f);
                AddCoverRect(layout, thickness, 16, 36, 2, 2, 1.2f);
                break;
            case 3:
                AddCoverRect(layout, thickness, 13, 17, 2, 2, 1.25f);
                AddCoverRect(layout, thickness, 33, 22, 2, 2, 1.25f);
                AddCoverRect(layout, thickness, 19, 28, 3, 2, 1.25f);
                break;
            case 4:
                AddCoverRect(layout, thickness, 12, 20, 2, 2, 1.15f);
                AddCoverRect(layout, thickness, 35, 20, 2, 2, 1.15f);
                AddCoverRect(layout, thickness, 20, 38, 2, 2, 1.15f);
                AddCoverRect(layout, thickness, 27, 38, 2, 2, 1.15f);
                break;
            case 5:
                AddCoverRect(layout, thickness, 12, 29, 2, 2, 1.15f);
                AddCoverRect(layout, thickness, 32, 15, 2, 2, 1.15f);
                AddCoverRect(layout, thickness, 35, 27, 2, 3, 1.15f);
                AddCoverRect(layout, thickness, 10, 18, 3, 2, 1.1f);
                break;
            case 6:
                break;
            case 7:
                AddCoverRect(layout, thickness, 12, 29, 2, 2, 1.25f);
                AddCoverRect(layout, thickness, 35, 29, 3, 2, 1.25f);
                AddCoverRect(layout, thickness, 28, 12, 2, 3, 1.2f);
                AddCoverRect(layout, thickness, 9, 17, 2, 2, 1.2f);
                break;
            case 8:
                AddCoverRect(layout, thickness, 11, 11, 2, 2, 1.15f);
                AddCoverRect(layout, thickness, 38, 28, 2, 2, 1.25f);
                break;
        }
    }

    /// <summary>
    /// Converts a blueprint rectangle to centred cells. Example: AddCoverRect(20, 29, 2, 2, 1.25)
    /// with thickness 2.5 covers cells x -20..-19 and z -11..-10, giving a 5 x 1.25 x 5 prop
    /// centred at (-48.75, 0.625, -26.25).
    /// </summary>
    private static void AddCoverRect(ArenaLayout layout, float thickness, int x, int z, int width, int depth, float height)
    {
        AddCoverPropCells(layout, thickness, Cell(x), Cell(x + width - 1), Cell(z), Cell(z + depth - 1), height);
    }

    /// <summary>
    /// Cell i is centred at i * thickness, so the prop spans its cells completely and rests on the
    /// floor with its centre at half height.
    /// </summary>
    private static void AddCoverPropCells(ArenaLayout layout, float thickness, int minX, int maxX, int minZ, int maxZ, float height)
    {
        if (minX > maxX) (minX, maxX) = (maxX, minX);
        if (minZ > maxZ) (minZ, maxZ) = (maxZ, minZ);

        var cellsWide = maxX - minX + 1;
        var cellsDeep = maxZ - minZ + 1;
        var center = new Vector3((minX + cellsWide * 0.5f - 0.5f) * thickness, height * 0.5f,
            (minZ + cellsDeep * 0.5f - 0.5f) * thickness);
        var size = new Vector3(cellsWide * thickness, height, cellsDeep * thickness);
        layout.CoverProps.Add(new CoverProp(center, size));
    }

    /// <summary>
    /// Skips blueprint arenas entirely. Other themes get mirrored full-height pillars 1.5 cells
    /// wide, at distances derived from the same ring size as the cover props. Example with
    /// halfCells 32 and thickness 2.5: Fortress puts four at 22.75 on the axes, Ice two at ±10 on
    /// Z, and Lava four at (±19.25, ±19.25). Themes not listed get none.
    /// </summary>
    private void AddThemedPillars(ArenaLayout layout, int halfCells, float thickness, float wallHeight, ArenaTheme theme, int arenaIndex = -1)
    {
        if (arenaIndex >= 0)
        {
            return;
        }

        var pillarFootprint = 1.5f * thickness;
        var halfWallHeight = wallHeight * 0.5f;
        var pillarSize = new Vector3(pillarFootprint, wallHeight, pillarFootprint);
        var pillarOuterDistance = Math.Max(4, halfCells / 4);
        var pillarMinCells = Math.Max(pillarOuterDistance, halfCells - 6);
        var pillarRingHalfCells = Math.Clamp(halfCells / 2 - 2, pillarOuterDistance, pillarMinCells);

        switch (theme)
        {
            case ArenaTheme.Fortress:
                var pillarOffset = pillarRingHalfCells * thickness * 0.65f;
                layout.Pillars.Add(new CoverProp(new Vector3(pillarOffset, halfWallHeight, 0f), pillarSize));
                layout.Pillars.Add(new CoverProp(new Vector3(-pillarOffset, halfWallHeight, 0f), pillarSize));
                layout.Pillars.Add(new CoverProp(new Vector3(0f, halfWallHeight, pillarOffset), pillarSize));
                layout.Pillars.Add(new CoverProp(new Vector3(0f, halfWallHeight, -pillarOffset), pillarSize));
                break;
            case ArenaTheme.Forest:
            case ArenaTheme.FortressForest:
                var grovePillarInner = pillarRingHalfCells * thickness * 0.45f;
                var grovePillarCenter = pillarRingHalfCells * thickness * 0.8f;
                layout.Pillars.Add(new CoverProp(new Vector3(grovePillarInner, halfWallHeight, grovePillarInner), pillarSize));
                layout.Pillars.Add(new CoverProp(new Vector3(-grovePillarInner, halfWallHeight, -grovePillarInner), pillarSize));
                layout.Pillars.Add(new CoverProp(new Vector3(grovePillarCenter, halfWallHeight, 0f), pillarSize));
                layout.Pillars.Add(new CoverProp(new Vector3(-grovePillarCenter, halfWallHeight, 0f), pillarSize));
                layout.Pillars.Add(new CoverProp(new Vector3(0f, halfWallHeight, grovePillarCenter), pillarSize));
                layout.Pillars.Add(new CoverProp(new Vector3(0f, halfWallHeight, -grovePillarCenter), pillarSize));
                break;
            case ArenaTheme.Ice:
            case ArenaTheme.FortressIce:
                // Ice: 2 aligned pillars on the north/south axis
                var pillarColCoord = Math.Max(3, pillarRingHalfCells / 3) * thickness;
                layout.Pillars.Add(new CoverProp(new Vector3(0f, halfWallHeight, pillarColCoord), pillarSize));
                layout.Pillars.Add(new CoverProp(new Vector3(0f, halfWallHeight, -pillarColCoord), pillarSize));
                break;
            case ArenaTheme.Lava:
            case ArenaTheme.ForestLava:
            case ArenaTheme.IceLava:
                var lavaVolcanoDistance = pillarRingHalfCells * thickness * 0.55f;
                layout.Pillars.Add(new CoverProp(new Vector3(lavaVolcanoDistance, halfWallHeight, lavaVolcanoDistance), pillarSize));
                layout.Pillars.Add(new CoverProp(new Vector3(-lavaVolcanoDistance, halfWallHeight, lavaVolcanoDistance), pillarSize));
                layout.Pillars.Add(new CoverProp(new Vector3(lavaVolcanoDistance, halfWallHeight, -lavaVolcanoDistance), pillarSize));
                layout.Pillars.Add(new CoverProp(new Vector3(-lavaVolcanoDistance, halfWallHeight, -lavaVolcanoDistance), pillarSize));
                break;
            case ArenaTheme.WaystoneNeutral:
                var attunePillar = pillarRingHalfCells * thickness * 0.48f;
                layout.Pillars.Add(new CoverProp(new Vector3(attunePillar, halfWallHeight, 0f), pillarSize));
                layout.Pillars.Add(new CoverProp(new Vector3(-attunePillar, halfWallHeight, 0f), pillarSize));
                break;
        }
    }

    /// <summary>
    /// Collects up to eight spawn points. Authored blueprint cells come first for arenas 0 to 8,
    /// then three rings in eight directions, then shrinking fallback rings, and finally a point
    /// near the origin if the list is still empty. Every candidate goes through TryAddSpawnPoint,
    /// which rejects a second spawn in the same navigation cell.
    /// </summary>
    private void GenerateSpawnPoints(ArenaLayout layout, float innerSize, int halfCells, float thickness, int arenaIndex = -1)
    {
        // Keeps spawns three wall thicknesses inside the boundary. Example: innerSize 160 and
        // thickness 2.5 give max(7.5, 80 - 7.5) = 72.5.
        var maxSafeOffset = Math.Max(thickness * 3f, innerSize * 0.5f - thickness * 3f);

        // Get actual grid boundaries for proper collision validation
        var navGrid = new NavigationGrid(thickness, layout, 0f, null);

        // Track used spawn cells to enforce unique spawning per player
        var usedSpawnCells = new HashSet<(int cellX, int cellZ)>();

        if (arenaIndex >= 0)
        {
            AddBlueprintSpawnPoints(layout.SpawnPoints, usedSpawnCells, navGrid, arenaIndex, thickness, maxSafeOffset);
        }

        var directions = new (float dx, float dz)[]
        {
            (-1f, -1f), (1f, 1f), (-1f, 1f), (1f, -1f),
            (0f, -1f), (0f, 1f), (-1f, 0f), (1f, 0f)
        };

        // Primary ring positions are safety-clamped so spawns remain inside fences.
        var ringFactors = new[] { 0.78f, 0.66f, 0.54f };
        // Example with maxSafeOffset 72.5: rings at 56.55, 47.85 and 39.15 units, and the first
        // diagonal candidate is at (-56.55, 0.3, -56.55). The break leaves only the inner loop, so
        // once eight spawns exist each later ring stops at its first check.
        foreach (var factor in ringFactors)
        {
            var candidateOffset = maxSafeOffset * factor;
            foreach (var (dx, dz) in directions)
            {
                if (layout.SpawnPoints.Count >= 8) break;
                var candidate = new Vector3(dx * candidateOffset, DefaultSpawnHeight, dz * candidateOffset);
                TryAddSpawnPoint(layout.SpawnPoints, usedSpawnCells, navGrid, candidate, maxSafeOffset);
            }
        }

        // Fallback: progressively smaller rings until 8 spawn points are found
        for (var ringOffset = Math.Max(6, halfCells - 4); ringOffset >= 4 && layout.SpawnPoints.Count < 8; ringOffset -= 2)
        {
            // These rings are measured in cells: halfCells 32 gives 28, 26 and so on down to 4
            // cells, which is 70 down to 10 world units before clamping to maxSafeOffset.
            var candidateOffset = ringOffset * thickness;
            foreach (var (dx, dz) in directions)
            {
                if (layout.SpawnPoints.Count >= 8) break;
                var candidate = new Vector3(dx * candidateOffset, DefaultSpawnHeight, dz * candidateOffset);
                TryAddSpawnPoint(layout.SpawnPoints, usedSpawnCells, navGrid, candidate, maxSafeOffset);
            }
        }

        if (layout.SpawnPoints.Count == 0)
        {
            layout.SpawnPoints.Add(ResolveSafeSpawnCell(navGrid, new Vector3(0f, DefaultSpawnHeight, 0f), 0, 32));
        }
    }

    /// <summary>
    /// Converts each authored blueprint cell into a world candidate at the cell's centre. Example:
    /// arena 0's (17, 47) with thickness 2.5 gives (-57.5, 0.3, 17.5) before clamping and snapping.
    /// Stops once eight spawns exist.
    /// </summary>
    private void AddBlueprintSpawnPoints(
        List<Vector3> spawnPoints,
        HashSet<(int cellX, int cellZ)> usedCells,
        NavigationGrid navGrid,
        int arenaIndex,
        float thickness,
        float maxSafeOffset)
    {
        foreach (var (x, z) in GetBlueprintSpawnCells(arenaIndex))
        {
            if (spawnPoints.Count >= 8)
            {
                break;
            }

            TryAddSpawnPoint(
                spawnPoints,
                usedCells,
                navGrid,
                new Vector3(Cell(x) * thickness, DefaultSpawnHeight, Cell(z) * thickness),
                maxSafeOffset);
        }
    }

    /// <summary>
    /// Authored spawn cells for each blueprint arena, in blueprint coordinates and in priority
    /// order; any other index yields an empty list.
    /// </summary>
    private static IReadOnlyList<(int X, int Z)> GetBlueprintSpawnCells(int arenaIndex)
    {
        return arenaIndex switch
        {
            0 => new[] { (17, 47), (58, 27), (26, 27), (54, 50) },
            1 => new[] { (26, 31), (57, 31), (21, 59), (57, 27) },
            2 => new[] { (40, 63), (63, 40), (20, 20), (24, 56), (56, 25) },
            3 => new[] { (40, 55), (25, 40), (40, 31), (29, 41), (50, 41) },
            4 => new[] { (25, 39), (54, 39), (40, 25), (29, 41), (50, 41) },
            5 => new[] { (40, 63), (61, 56), (19, 19), (63, 40), (40, 34) },
            6 => new[] { (40, 52), (40, 28), (28, 40), (52, 40) },
            7 => new[] { (40, 63), (20, 57), (17, 40), (40, 19), (59, 21) },
            8 => new[] { (21, 39), (59, 39), (40, 63), (23, 23), (58, 58) },
            _ => Array.Empty<(int X, int Z)>()
        };
    }

    /// <summary>
    /// Clamps, snaps and resolves each candidate, then clamps and snaps again, and if the snapped
    /// point is not a valid spawn, resolves once more without clearance. Returns false and leaves
    /// the list unchanged when the final position falls in a navigation cell already used.
    /// </summary>
    private bool TryAddSpawnPoint(
        List<Vector3> spawnPoints,
        HashSet<(int cellX, int cellZ)> usedCells,
        NavigationGrid navGrid,
        Vector3 candidate,
        float maxSafeOffset)
    {
        // First: ensure candidate is within safe bounds, then snap to grid
        var xClamped = Math.Clamp(candidate.X, -maxSafeOffset, maxSafeOffset);
        var zClamped = Math.Clamp(candidate.Z, -maxSafeOffset, maxSafeOffset);
        var clamped = _grid.Snap(new Vector3(xClamped, candidate.Y, zClamped));
        // The first search asks for a valid cell whose one-step diamond of neighbours is also
        // valid, within 30 cells.
        var safeSpawn = ResolveSafeSpawnCell(navGrid, clamped, 1, 30);

        // Ensure spawn position is strictly within safe bounds
        safeSpawn.X = Math.Clamp(safeSpawn.X, -maxSafeOffset, maxSafeOffset);
        safeSpawn.Z = Math.Clamp(safeSpawn.Z, -maxSafeOffset, maxSafeOffset);

        // Apply grid snap AFTER bounds clamping to ensure alignment
        safeSpawn = _grid.Snap(safeSpawn);

        // Re-validate after snapping
        if (!navGrid.IsValidSpawnPosition(safeSpawn.X, safeSpawn.Z))
        {
            // The second search drops the clearance requirement, so a position that the clamp and
            // snap pushed off a valid cell still lands on one.
            safeSpawn = ResolveSafeSpawnCell(navGrid, safeSpawn, 0, 30);
        }

        // Convert spawn position to grid cell for uniqueness check
        var (cellX, cellZ) = navGrid.WorldToGrid(safeSpawn.X, safeSpawn.Z);

        // Only add if cell is not already used
        if (!usedCells.Add((cellX, cellZ)))
        {
            return false; // Cell already used
        }

        // Y is forced back to DefaultSpawnHeight whatever snapping did to it, so every stored
        // spawn has the same height.
        safeSpawn.Y = DefaultSpawnHeight;
        spawnPoints.Add(safeSpawn);
        return true;
    }

    /// <summary>
    /// A three-tier fallback: first the nearest cell with the requested clearance found by ring
    /// search, then NavigationGrid.FindNearestValidCell within the same radius, then the grid's
    /// centre cell. The desired Y is kept in every case.
    /// </summary>
    private Vector3 ResolveSafeSpawnCell(NavigationGrid navGrid, Vector3 desired, int minClearanceCells, int maxSearchRadius)
    {
        var (startX, startZ) = navGrid.WorldToGrid(desired.X, desired.Z);
        if (TryResolveCellWithClearance(navGrid, startX, startZ, minClearanceCells, maxSearchRadius, out var resolvedCell))
        {
            var (worldX, worldZ) = navGrid.GridToWorld(resolvedCell.X, resolvedCell.Z);
            return new Vector3(worldX, desired.Y, worldZ);
        }

        var fallback = navGrid.FindNearestValidCell(desired.X, desired.Z, maxSearchRadius);
        if (fallback.HasValue)
        {
            return new Vector3(fallback.Value.Item1, desired.Y, fallback.Value.Item2);
        }

        // As a last resort, center of the grid
        var (cx, cz) = navGrid.GridToWorld(navGrid.Width / 2, navGrid.Height / 2);
        return new Vector3(cx, desired.Y, cz);
    }

    /// <summary>
    /// Checks the start cell, then square rings of radius 1 up to maxSearchRadius. For each x along
    /// a ring it tests the bottom cell and then the top cell, and afterwards the side columns
    /// without their corners. Ring r holds 8r cells, and the first match in this scan order wins,
    /// so the result is fixed for a given grid. Returns false with a default cell when no ring has
    /// a match.
    /// </summary>
    private static bool TryResolveCellWithClearance(
        NavigationGrid navGrid,
        int startX,
        int startZ,
        int minClearanceCells,
        int maxSearchRadius,
        out (int X, int Z) resolvedCell)
    {
        if (HasSpawnClearance(navGrid, startX, startZ, minClearanceCells))
        {
            resolvedCell = (startX, startZ);
            return true;
        }

        for (int radius = 1; radius <= maxSearchRadius; radius++)
        {
            var minX = startX - radius;
            var maxX = startX + radius;
            var minZ = startZ - radius;
            var maxZ = startZ + radius;

            for (int x = minX; x <= maxX; x++)
            {
                if (HasSpawnClearance(navGrid, x, minZ, minClearanceCells))
                {
                    resolvedCell = (x, minZ);
                    return true;
                }

                if (HasSpawnClearance(navGrid, x, maxZ, minClearanceCells))
                {
                    resolvedCell = (x, maxZ);
                    return true;
                }
            }

            for (int z = minZ + 1; z < maxZ; z++)
            {
                if (HasSpawnClearance(navGrid, minX, z, minClearanceCells))
                {
                    resolvedCell = (minX, z);
                    return true;
                }

                if (HasSpawnClearance(navGrid, maxX, z, minClearanceCells))
                {
                    resolvedCell = (maxX, z);
                    return true;
                }
            }
        }

        resolvedCell = default;
        return false;
    }

    /// <summary>
    /// A cell qualifies when it is a valid spawn and, for a clearance c greater than 0, every cell
    /// within Manhattan distance c is valid too. Example: c = 1 checks the cell and its four edge
    /// neighbours; diagonal neighbours are not required.
    /// </summary>
    private static bool HasSpawnClearance(NavigationGrid navGrid, int cellX, int cellZ, int clearanceCells)
    {
        var (worldX, worldZ) = navGrid.GridToWorld(cellX, cellZ);
        if (!navGrid.IsValidSpawnPosition(worldX, worldZ))
        {
            return false;
        }

        if (clearanceCells <= 0)
        {
            return true;
        }

        for (int dx = -clearanceCells; dx <= clearanceCells; dx++)
        {
            for (int dz = -clearanceCells; dz <= clearanceCells; dz++)
            {
                if (Math.Abs(dx) + Math.Abs(dz) > clearanceCells)
                {
                    continue;
                }

                var (x, z) = navGrid.GridToWorld(cellX + dx, cellZ + dz);
                if (!navGrid.IsValidSpawnPosition(x, z))
                {
                    return false;
                }
            }
        }

        return true;
    }
}
