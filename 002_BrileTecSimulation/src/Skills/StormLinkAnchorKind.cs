using System.Numerics;
using BrileTec.Shared.Models;
using BrileTec.Shared.Talents;
using BrileTec.Shared.Spells;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Encounters;
using BrileTec.Simulation.Enemies;
using BrileTec.Simulation.Faction;

namespace BrileTec.Simulation.Skills;

/// <summary>
/// What a storm link is anchored to. None, 0, means no anchor.
/// </summary>
internal enum StormLinkAnchorKind : byte
{
    None,
    Entity,
    Point
}
