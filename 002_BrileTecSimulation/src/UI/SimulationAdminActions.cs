/*
 * Every member is a required init-only delegate, so an object initializer must supply all of them
 * and none can be replaced afterwards. The dashboard calls the readers on each frame it renders.
 */
using System;
using BrileTec.Simulation.Spawning;

namespace BrileTec.Simulation.UI;

/// <summary>
/// The host's admin hooks handed to the <see cref="ServerDashboard"/>: reads of host state and the actions an
/// operator may trigger. The host sets every one.
/// </summary>
public sealed class SimulationAdminActions
{
    public required Func<bool> IsAiActive { get; init; }
    public required Action ToggleAi { get; init; }
    public required Action ForceGc { get; init; }
    public required Action SaveSnapshot { get; init; }
    public required Func<TimeSpan> GetUptime { get; init; }
    public required Func<bool> IsPhysicsEnabled { get; init; }
    public required Func<bool> IsRenderEnabled { get; init; }
    public required Func<int> GetTickRate { get; init; }
    public required Func<ServerOptimizationMode> GetOptimizationMode { get; init; }
    public required Action<ServerOptimizationMode> SetOptimizationMode { get; init; }
    public required Func<bool> IsDiagnosticsEnabled { get; init; }
    public required Action<bool> SetDiagnosticsEnabled { get; init; }
    /// <summary>
    /// The int is an arena index; the dashboard passes 0.
    /// </summary>
    public required Func<int, WaveSnapshot> GetWaveSnapshotForArena { get; init; }
    /// <summary>
    /// The dashboard prints the tuple in this order: players, agents, cells.
    /// </summary>
    public required Func<(int players, int agents, int cells)> GetSpatialGridStats { get; init; }
    public required Func<string> GetSummaryLine { get; init; }
    public required Action<int> FollowPlayer { get; init; }
    public required Action ClearFollow { get; init; }
    public required Action ResetCamera { get; init; }
    public required Func<int, bool> IsFollowingPlayer { get; init; }
    /// <summary>
    /// The dashboard treats any negative id as no follow target.
    /// </summary>
    public required Func<int> GetFollowPlayerId { get; init; }
    public required Action StartWave { get; init; }
}
