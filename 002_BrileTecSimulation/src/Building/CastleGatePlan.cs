/*
 * Placement of one castle gate: its owner, arena, template, rotation, grid anchor, world position
 * and the grid cells it covers.
 */
using System.Numerics;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Building;

public readonly record struct CastleGatePlan(
    int OwnerPlayerId,
    int ArenaIndex,
    int TemplateId,
    int Rotation,
    int GridX,
    int GridZ,
    Vector3 Position,
    IReadOnlyList<(int X, int Z)> Cells);
