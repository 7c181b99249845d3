/*
 * Value types for one footprint cell with its grid index and world position, and for a placed
 * tower with its kind and alive flag.
 */
using BrileTec.Shared.GameData;

namespace BrileTec.Shared.Building;

public readonly record struct BuildPlacementFootprintCell(int GridX, int GridZ, float WorldX, float WorldZ);
public readonly record struct BuildPlacementTower(float WorldX, float WorldZ, BuildPieceKind Kind, bool IsAlive = true);
