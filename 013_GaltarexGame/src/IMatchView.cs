using System.Collections.Generic;
using BrileTec.Simulation;
using BrileTec.Simulation.Snapshot;
using BrileTec.Simulation.World;
using Galtarex.Contracts;
using Galtarex.Match;
using Galtarex.Net;

namespace Galtarex.Game;

/// <summary>
/// The view-layer contract for a running Galtarex match, so the renderer,
/// HUD, and verbs never branch on where the sim runs.
/// </summary>
public interface IMatchView
{
    // --- Presentation state ---
    WorldStateSnapshot Snapshot { get; }
    ArenaGeometry Arena { get; }
    ArenaLayout ArenaLayout { get; }
    int CurrentTick { get; }
    bool IsFinished { get; }
    MatchOutcome Outcome { get; }
    string? Failure { get; }
    /// <summary>
    /// Settable so the HUD can clear a shown rejection message.
    /// </summary>
    string? LastRejection { get; set; }
    (float X, float Z) Cursor { get; set; }

    // --- Derived HUD state ---
    string ScenarioName { get; }
    int WaveIndex { get; }
    int WaveCount { get; }
    string WaveStateText { get; }
    int MasterUnits { get; }
    int LiveChallengers { get; }
    int LiveBudget { get; }
    IReadOnlyList<TrapView> Traps { get; }
    int MaxLiveTraps { get; }
    /// <summary>
    /// Identifies the creature the master currently controls.
    /// </summary>
    int PossessedEntityId { get; }
    /// <summary>
    /// Remaining ticks before the master can possess again.
    /// </summary>
    int PossessionCooldownTicks { get; }
    IReadOnlyList<string> CreatorSlots { get; }
    string SeatClassId { get; }
    string Banner { get; }
    int LiveBossCreatureId { get; }
    /// <summary>The trap ghost ring readout radius (m).</summary>
    float TrapGhostRadius { get; }
    /// <summary>
    /// One composed status line for the match, printed verbatim by renderers.
    /// </summary>
    string StatusLine { get; }
    /// <summary>
    /// Null while the match is still running.
    /// </summary>
    MatchEnded? Result { get; }
}
