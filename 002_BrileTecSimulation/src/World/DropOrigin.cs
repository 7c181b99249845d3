using System.Runtime.CompilerServices;
using CombatCore;
using BrileTec.Shared.GameData;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.World;

/// <summary>
/// Why a runtime <see cref="GroundDrop"/> exists. Part of the runtime/save/wire
/// contract; discriminants are append only; never renumber or reuse a value.
/// </summary>
public enum DropOrigin : byte
{
    /// <summary>
    /// Add new values only at the end.
    /// </summary>
    Ambient = 0,
    CreatureLoot = 1,
    PlayerDrop = 2,
    MaterialAutoCredit = 3,
}
