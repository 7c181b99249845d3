/*
 * Builds one-line debug text for an arena layout. FormatArenaSummary writes the counts, the
 * movement and navigation bounds and the wall height, then appends samples from the two helpers
 * below, each capped at three items. Numbers are written with one decimal in the current culture's
 * format.
 */
using System;
using System.Text;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Utilities;

public static class ArenaFormattingUtility
{
	public static string FormatArenaSummary(ArenaLayout arena) =>
		new StringBuilder()
			.Append("walls=").Append(arena.Walls.Count)
			.Append(" decorWalls=").Append(arena.DecorativeWalls.Count)
			.Append(" covers=").Append(arena.CoverProps.Count)
			.Append(" spawns=").Append(arena.SpawnPoints.Count)
			.Append(" bounds=+/-")
			.Append(arena.MovementBounds.X.ToString("F1")).Append("x+/-")
			.Append(arena.MovementBounds.Y.ToString("F1"))
			.Append(" navBounds=+/-")
			.Append(arena.NavigationBounds.X.ToString("F1")).Append("x+/-")
			.Append(arena.NavigationBounds.Y.ToString("F1"))
			.Append(" wallHeight=").Append(arena.WallHeight.ToString("F1"))
			.Append(" sampleWalls=").Append(FormatWallSample(arena, 3))
			.Append(" sampleSpawns=").Append(FormatSpawnSample(arena, 3))
			.ToString();

	public static string FormatWallSample(ArenaLayout arena, int maxItems)
	{
		// An empty list returns "[]" at once, so the truncation marker further down only appears
		// when walls were actually cut.
		if (arena.Walls.Count == 0)
		{
			return "[]";
		}

		// For example, five walls with maxItems 3 give a count of 3: three entries joined by ", ",
		// then, because 5 > 3, a trailing ", ..." before the closing bracket.
		var count = Math.Min(maxItems, arena.Walls.Count);
		var summary = new StringBuilder();
		summary.Append('[');
		for (var i = 0; i < count; i++)
		{
			var wall = arena.Walls[i];
			summary.Append('(')
				.Append(wall.Center.X.ToString("F1")).Append(',')
				.Append(wall.Center.Y.ToString("F1")).Append(',')
				.Append(wall.Center.Z.ToString("F1")).Append(')')
				.Append(" size(")
				.Append(wall.Size.X.ToString("F1")).Append(',')
				.Append(wall.Size.Y.ToString("F1")).Append(',')
				.Append(wall.Size.Z.ToString("F1")).Append(')');
			// The separator goes only between entries, never after the last entry shown.
			if (i < count - 1)
			{
				summary.Append(", ");
			}
		}

		if (arena.Walls.Count > count)
		{
			summary.Append(", ...");
		}

		summary.Append(']');
		return summary.ToString();
	}

	public static string FormatSpawnSample(ArenaLayout arena, int maxItems)
	{
		if (arena.SpawnPoints.Count == 0)
		{
			return "[]";
		}

		// This follows the same layout as the wall sample, but each entry holds only the spawn's
		// X, Y and Z.
		var count = Math.Min(maxItems, arena.SpawnPoints.Count);
		var summary = new StringBuilder();
		summary.Append('[');
		for (var i = 0; i < count; i++)
		{
			var spawn = arena.SpawnPoints[i];
			summary.Append('(')
				.Append(spawn.X.ToString("F1")).Append(',')
				.Append(spawn.Y.ToString("F1")).Append(',')
				.Append(spawn.Z.ToString("F1")).Append(')');
			if (i < count - 1)
			{
				summary.Append(", ");
			}
		}

		if (arena.SpawnPoints.Count > count)
		{
			summary.Append(", ...");
		}

		summary.Append(']');
		return summary.ToString();
	}
}
