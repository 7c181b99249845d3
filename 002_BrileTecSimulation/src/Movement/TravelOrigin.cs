/*
 * Declares a byte-backed enum of three travel origins: Terminal, Summoned and Scripted. Terminal
 * is the zero default.
 */
using System.Collections.Frozen;
using System.Numerics;
using BrileTec.Shared.Chain;
using BrileTec.Shared.Config;
using BrileTec.Shared.Transfers;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.World;
using CombatFacingGuard = BrileTec.Simulation.Combat.CombatFacingGuard;
using PlayerPresentationService = BrileTec.Simulation.Combat.PlayerPresentationService;

namespace BrileTec.Simulation.Movement;

public enum TravelOrigin : byte
{
    Terminal,
    Summoned,
    Scripted
}
