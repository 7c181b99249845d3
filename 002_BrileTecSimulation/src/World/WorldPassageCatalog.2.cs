/*
 * Holds a fixed, read-only table of directed passages between numbered arenas and looks them up.
 * Find matches an exact source and destination pair. At picks, among the passages leaving a given
 * arena, the one closest to a point on the X/Z plane, with each passage positioned relative to
 * that arena's center in the world layout.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.World;

public static class WorldPassageCatalog
{
	public static IReadOnlyList<WorldPassage> All { get; } = Array.AsReadOnly(new[]
	{
		new WorldPassage(0,4,ArenaEdge.PosX,75,0,false), new WorldPassage(4,0,ArenaEdge.NegX,-75,0,false),
		new WorldPassage(0,5,ArenaEdge.NegZ,0,-75,false), new WorldPassage(5,0,ArenaEdge.PosZ,0,75,false),
		new WorldPassage(4,1,ArenaEdge.PosX,75,0,false), new WorldPassage(1,4,ArenaEdge.NegX,-75,0,false),
		new WorldPassage(4,6,ArenaEdge.NegZ,0,-75,false), new WorldPassage(6,4,ArenaEdge.PosZ,0,75,false),
		new WorldPassage(5,6,ArenaEdge.PosX,75,0,false), new WorldPassage(6,5,ArenaEdge.NegX,-75,0,false),
		new WorldPassage(1,7,ArenaEdge.NegZ,0,-75,false), new WorldPassage(7,1,ArenaEdge.PosZ,0,75,false),
		new WorldPassage(6,7,ArenaEdge.PosX,75,0,false), new WorldPassage(7,6,ArenaEdge.NegX,-75,0,false),
		new WorldPassage(7,3,ArenaEdge.NegZ,0,-75,false), new WorldPassage(3,7,ArenaEdge.PosZ,0,75,false),
		new WorldPassage(0,8,ArenaEdge.NegZ,45,-55,true), new WorldPassage(8,0,ArenaEdge.NegX,-75,0,true),
		new WorldPassage(4,2,ArenaEdge.NegX,-15,-30,true), new WorldPassage(2,4,ArenaEdge.PosZ,0,60,true),
	});
	public static WorldPassage? Find(int source, int destination)
	{
		foreach (var passage in All)
			if (passage.Source == source && passage.Destination == destination) return passage;
		return null;
	}
	public static WorldPassage? At(MultiArenaLayout world, int arena, float x, float z, float radius = 7.5f)
	{
		// The unsigned cast turns a negative arena into a large value, so this one comparison
		// rejects anything outside 0 to 8.
		if ((uint)arena >= 9u) return null;
		// Distances are compared squared against the radius squared. The default 7.5 gives 56.25,
		// so a passage 5 units away (25) is taken and lowers the bar to 25.
		WorldPassage? found = null; float best = radius * radius;
		foreach (var passage in All) if (passage.Source == arena)
		{
			var p = passage.Position(world.ArenaCenters[arena]); float dx = x - p.X, dz = z - p.Z, d = dx * dx + dz * dz;
			// Because the test uses <=, a later passage at an equal distance replaces an earlier
			// one.
			if (d <= best) { found = passage; best = d; }
		}
		return found;
	}
	public static bool IsClosedRegion(int arena) => arena is 2 or 8;
}
