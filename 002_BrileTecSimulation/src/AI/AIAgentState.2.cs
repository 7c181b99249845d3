/*
 * Declares two byte-backed enums for AI agents: a five-stage combat awareness state and an
 * internal three-phase courage state. Their zero members, Unaware and Calm, are the values any
 * unset field holds.
 */
using System.Numerics;
using BrileTec.Shared.Radio;
using BrileTec.Simulation.AI.Behaviors;
using BrileTec.Simulation.AI.BehaviorTree;
using BrileTec.Simulation.AI.BehaviorTree.Leaves;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Diplomatics;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Diagnostics;
using BrileTec.Simulation.Economy;
using BrileTec.Simulation.Effects;
using BrileTec.Simulation.Enemies;
using BrileTec.Simulation.Faction;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.AI;

public enum CombatAwareness : byte
{
    Unaware,
    Alerted,
    Engaged,
    Searching,
    Disengaged
}

internal enum CouragePhase : byte
{
    Calm,
    Scared,
    Brave
}
