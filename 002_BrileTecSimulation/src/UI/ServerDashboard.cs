/*
 * Render draws one ImGui window per frame while the dashboard is open, filling it in a fixed
 * order: status lines, then action buttons, then the player list. Every value is read again each
 * frame through the context and the action delegates; the only cached data is the list of
 * optimization modes. Buttons run their action in the same frame they are clicked.
 */
using System;
using System.Numerics;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Core;
using Hexa.NET.ImGui;

namespace BrileTec.Simulation.UI;

/// <summary>
/// The operator dashboard of the server window (F1): host status, wave and spatial-grid readouts, the player list with
/// camera follow, and the admin actions. It reads the simulation and acts only through <see cref="SimulationAdminActions"/>.
/// </summary>
public sealed class ServerDashboard
{
    /// <summary>
    /// Filled once from the enum, so each declared mode gets a button in declaration order.
    /// </summary>
    private static readonly ServerOptimizationMode[] OptimizationModes = Enum.GetValues<ServerOptimizationMode>();
    private readonly SimulationContext _context;
    private readonly SimulationAdminActions _actions;

    public ServerDashboard(SimulationContext context, SimulationAdminActions actions)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _actions = actions ?? throw new ArgumentNullException(nameof(actions));
    }

    public bool IsOpen { get; private set; }

    public void Toggle() => IsOpen = !IsOpen;

    public void Render()
    {
        if (!IsOpen)
        {
            return;
        }

        // ImGuiCond.Always pins the window to the corner every frame, so it cannot be dragged
        // away.
        ImGui.SetNextWindowPos(new Vector2(10f, 10f), ImGuiCond.Always);
        ImGui.PushStyleColor(ImGuiCol.WindowBg, UITheme.Colors.ChildBackground);
        ImGui.PushStyleColor(ImGuiCol.Border, UITheme.Colors.Border);
        ImGui.PushStyleVar(ImGuiStyleVar.WindowPadding, UITheme.Sizes.WindowPadding);
        if (ImGui.Begin("Server Dashboard##server", ImGuiWindowFlags.NoCollapse | ImGuiWindowFlags.AlwaysAutoResize | ImGuiWindowFlags.NoSavedSettings))
        {
            RenderStatus();
            RenderActions();
            RenderPlayers();
        }

        // End runs whether or not Begin returned true, which ImGui requires.
        ImGui.End();
        ImGui.PopStyleVar();
        // The count 2 matches the two PushStyleColor calls above; changing one without the other
        // unbalances ImGui's style stack.
        ImGui.PopStyleColor(2);
    }

    private void RenderStatus()
    {
        var uptime = _actions.GetUptime();
        // "hh" is the hours component only, so an uptime of 1 day 2 hours shows as 02:00:00.
        ImGui.TextColored(UITheme.Colors.AccentCyan, $"SERVER | Tick {_context.CurrentTick} @ {_actions.GetTickRate()} Hz | Uptime {uptime:hh\\:mm\\:ss}");
        ImGui.TextUnformatted($"Physics {(_actions.IsPhysicsEnabled() ? "ON" : "kinematic")} | Render {(_actions.IsRenderEnabled() ? "ON" : "OFF")} | AI {(_actions.IsAiActive() ? "ACTIVE" : "PAUSED")}");
        ImGui.TextUnformatted($"Mode {_actions.GetOptimizationMode()} | Diagnostics {(_actions.IsDiagnosticsEnabled() ? "ON" : "OFF")}");
        // Only arena 0's wave is shown.
        var wave = _actions.GetWaveSnapshotForArena(0);
        ImGui.TextUnformatted($"Wave {wave.WaveNumber} {wave.State} | enemies {wave.EnemiesRemaining}/{wave.TotalEnemies} | to spawn {wave.EnemiesToSpawn}");
        var (players, agents, cells) = _actions.GetSpatialGridStats();
        ImGui.TextUnformatted($"Spatial grid: players {players} agents {agents} cells {cells}");
        ImGui.TextColored(UITheme.Colors.TextMuted, _actions.GetSummaryLine());
    }

    private void RenderActions()
    {
        // The text after "##" is hidden and only makes the ImGui ID unique.
        if (UITheme.Button("Start Wave##dash", UIButtonTone.Accent, Vector2.Zero)) _actions.StartWave();
        ImGui.SameLine();
        // The label is chosen from the AI state read in this frame, so it flips one frame after a
        // click.
        if (UITheme.Button((_actions.IsAiActive() ? "Pause AI" : "Resume AI") + "##dash", UIButtonTone.Neutral, Vector2.Zero)) _actions.ToggleAi();
        ImGui.SameLine();
        if (UITheme.Button("Save Snapshot##dash", UIButtonTone.Neutral, Vector2.Zero)) _actions.SaveSnapshot();
        ImGui.SameLine();
        if (UITheme.Button("Force GC##dash", UIButtonTone.Warning, Vector2.Zero)) _actions.ForceGc();

        var current = _actions.GetOptimizationMode();
        // SameLine follows every mode button, including the last, so the diagnostics button shares
        // their row.
        foreach (var mode in OptimizationModes)
        {
            if (UITheme.Button($"{mode}##mode", mode == current ? UIButtonTone.Accent : UIButtonTone.Subtle, Vector2.Zero)) _actions.SetOptimizationMode(mode);
            ImGui.SameLine();
        }

        var diagnostics = _actions.IsDiagnosticsEnabled();
        // The new state is the negation of the value read just before the button.
        if (UITheme.Button((diagnostics ? "Diagnostics OFF" : "Diagnostics ON") + "##dash", UIButtonTone.Subtle, Vector2.Zero)) _actions.SetDiagnosticsEnabled(!diagnostics);
    }

    private void RenderPlayers()
    {
        var players = _context.GetAllPlayers();
        ImGui.TextColored(UITheme.Colors.TextHeader, $"Players ({players.Count})");
        foreach (var player in players)
        {
            var following = _actions.IsFollowingPlayer(player.PlayerId);
            ImGui.TextUnformatted($"#{player.PlayerId} {player.DisplayName} arena {player.ArenaIndex} ({player.X:F1}, {player.Y:F1}) {(player.IsAlive ? "alive" : "dead")}");
            ImGui.SameLine();
            // The player id in the ID keeps rows apart even when two players share a display name.
            if (UITheme.Button((following ? "Unfollow" : "Follow") + $"##follow{player.PlayerId}", following ? UIButtonTone.Accent : UIButtonTone.Subtle, Vector2.Zero))
            {
                if (following) _actions.ClearFollow();
                else _actions.FollowPlayer(player.PlayerId);
            }
        }

        // The && short-circuits, so Clear Follow is drawn only while some player is followed.
        if (_actions.GetFollowPlayerId() >= 0 && UITheme.Button("Clear Follow##dash", UIButtonTone.Subtle, Vector2.Zero)) _actions.ClearFollow();
        if (UITheme.Button("Reset Camera##dash", UIButtonTone.Subtle, Vector2.Zero)) _actions.ResetCamera();
    }
}
