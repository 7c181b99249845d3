/*
 * Tests for arena generation and the navigation grid. They check that generated arenas and the
 * multi-arena world have walls with matching roles, spawn points, teleport pads and findable
 * passage seams. They check that a path on a small walled square detours round the wall while a
 * goal inside the wall gives no path. They also check that a grid snapshot survives a trip through
 * bytes cell for cell.
 */
using System.Numerics;
using BrileTec.Shared.Navigation;
using BrileTec.Simulation.World;
using StrideVector2 = Stride.Core.Mathematics.Vector2;
using StrideVector3 = Stride.Core.Mathematics.Vector3;

namespace BrileTec.Simulation.Tests;

public class ArenaNavigationTests
{
    /// <summary>A 40 x 40 open square with a wall across x = 0 from z = -10 to z = 10.</summary>
    private static ArenaLayout WalledSquare()
    {
        var layout = new ArenaLayout
        {
            MovementBounds = new StrideVector2(20f, 20f),
            NavigationBounds = new StrideVector2(20f, 20f),
        };
        layout.Walls.Add(new WallSegment(new StrideVector3(0f, 2f, 0f), new StrideVector3(2f, 4f, 20f)));
        // Each wall gets one role, so Walls and WallRoles stay the same length, as the generator
        // test requires of generated arenas.
        layout.WallRoles.Add(ArenaWallRole.Structural);
        layout.SpawnPoints.Add(new StrideVector3(-10f, 0f, 0f));
        return layout;
    }

    [Fact]
    public void GeneratedWorldHasWallsSpawnPointsAndTeleportPadsInEveryArena()
    {
        var arena = new ArenaGenerator(new WorldGrid(2.5f)).GenerateArena(100f, 2.5f);
        Assert.NotEmpty(arena.Walls);
        Assert.Equal(arena.Walls.Count, arena.WallRoles.Count);
        Assert.NotEmpty(arena.SpawnPoints);

        var world = new ArenaGenerator(new WorldGrid(2.5f)).GenerateMultiArena(2.5f);
        // Every arena index below ArenaCount must be filled; teleport pads are checked only for
        // arenas 0 and 6.
        for (int i = 0; i < MultiArenaLayout.ArenaCount; i++)
        {
            Assert.NotNull(world.Arenas[i]);
            Assert.NotEmpty(world.Arenas[i].Walls);
            Assert.NotEmpty(world.Arenas[i].SpawnPoints);
        }
        Assert.Contains(world.TeleportPads, pad => pad.ArenaIndex == 0);
        Assert.Contains(world.TeleportPads, pad => pad.ArenaIndex == 6);
        // A point on a seam finds its passage, in every arena that a passage leaves.
        foreach (var passage in WorldPassageCatalog.All)
        {
            // The seam point is placed from the source arena's centre, so At is asked with that
            // same source index and must find a passage there.
            var seam = passage.SeamPoint(world.ArenaCenters[passage.Source]);
            Assert.NotNull(WorldPassageCatalog.At(world, passage.Source, seam.X, seam.Z));
        }
    }

    [Fact]
    public void PathGoesAroundTheWallAndABlockedGoalGivesNoPath()
    {
        var grid = new NavigationGrid(1f, WalledSquare());
        var start = new Vector3(-6f, 0f, 0f);
        var goal = new Vector3(6f, 0f, 0f);

        // Start and goal lie at x = -6 and x = 6, on opposite sides of the wall at x = 0, so no
        // straight route exists.
        var path = grid.FindPath(start, goal);
        Assert.NotEmpty(path);
        // The last point must be the goal itself, and every point on the path must be walkable.
        Assert.Equal(goal, path[^1]);
        Assert.All(path, point => Assert.True(grid.IsWalkable(point.X, point.Z)));
        // The wall spans z in [-10, 10], so the route must pass beyond one of its ends.
        Assert.Contains(path, point => MathF.Abs(point.Z) > 10f);

        Assert.False(grid.IsWalkable(0f, 0f));
        // The goal (0, 0, 5) lies inside the wall, and the result is an empty path rather than a
        // route to a nearby cell.
        Assert.Empty(grid.FindPath(start, new Vector3(0f, 0f, 5f)));
    }

    [Fact]
    public void SnapshotRoundTripsTheCells()
    {
        var grid = new NavigationGrid(1f, WalledSquare());
        var snapshot = NavigationGridSnapshot.FromBytes(grid.CreateSnapshot().ToBytes());

        Assert.Equal(grid.Width, snapshot.Width);
        Assert.Equal(grid.Height, snapshot.Height);
        Assert.Equal(grid.OriginX, snapshot.OriginX);
        var cells = snapshot.DecodeCells();
        for (int x = 0; x < grid.Width; x++)
            for (int z = 0; z < grid.Height; z++)
                Assert.Equal(grid.GetCell(x, z), cells[x, z]);
        // The world origin is inside the wall, so its cell must decode as Blocked; this shows the
        // round trip keeps blocked cells as well as open ones.
        var (wx, wz) = grid.WorldToGrid(0f, 0f);
        Assert.Equal(CellState.Blocked, cells[wx, wz]);
    }
}
