/*
 * Declares the three dispositions a simulation command can get for diagnostics: Refused, Ordinary
 * or PrivatePortable. The enum is int-backed, so Refused, its zero member, is the value of any
 * field that was never set.
 */
using System.Numerics;
using BrileTec.Shared.Chain;
using BrileTec.Shared.Diagnostics;
using BrileTec.Shared.Input;
using BrileTec.Shared.Items;
using BrileTec.Shared.Market;
using BrileTec.Shared.Radio;
using BrileTec.Shared.Spells;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Diagnostics;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Diplomatics;
using BrileTec.Simulation.Faction;
using BrileTec.Simulation.Identity;
using BrileTec.Simulation.Movement;
using BrileTec.Simulation.Portability;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Spells;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Input;

public enum SimulationCommandDiagnosticDisposition
{
    Refused,
    Ordinary,
    PrivatePortable
}
