using System;
using System.Collections.Generic;
using BrileTec.Simulation.Core;

namespace BrileTec.Simulation;

/// <summary>
/// Resolves whether a player is entitled to bypass gameplay rules via /god.
/// Host operator, backend Admin, or backend Mod (staff role bits) — everyone else false.
/// </summary>
public static class GodModeBypass
{
    /// <summary>
    /// Entitlement requires a StaffRole of at least Mod (1), or host operator. Null yields false.
    /// </summary>
    public static bool IsEntitled(PlayerState player)
    {
        return player is not null && (player.StaffRole >= (byte)BrileTec.Shared.Identity.StaffRole.Moderator || player.IsHostOperator);
    }

    /// <summary>
    /// True when rule checks should be skipped: <see cref="PlayerState.GodModeActive"/> is on
    /// and the player is entitled.
    /// </summary>
    public static bool IsActive(PlayerState player)
    {
        // Toggling GodModeActive alone is not enough. Entitlement is rechecked on every call, so
        // losing the role disables the bypass.
        return player is not null && player.GodModeActive && IsEntitled(player);
    }
}

/// <summary>
/// Emits an info message when an active god bypasses a rule, at most once per cooldown
/// window per player per rule.
/// </summary>
public sealed class GodModeBypassNotifier
{
    /// <summary>
    /// At most one notice per player and rule within 75 ticks.
    /// </summary>
    private const int CooldownTicks = 75;

    private readonly SimulationContext _context;
    private readonly System.Action<BrileTec.Shared.Events.GameMessageEvent> _sink;
    private readonly Dictionary<(int PlayerId, string Rule), int> _lastNotifyTick = new();

    public GodModeBypassNotifier(SimulationContext context, System.Action<BrileTec.Shared.Events.GameMessageEvent> sink)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _sink = sink ?? throw new ArgumentNullException(nameof(sink));
    }

    public void NotifyBypass(PlayerState player, string ruleName)
    {
        int tick = _context.CurrentTick;
        var key = (player.PlayerId, ruleName);
        // The cooldown is keyed by player and rule name, so different rules notify independently.
        // A suppressed call does not refresh the stamp, so the window is measured from the last
        // emitted notice.
        if (_lastNotifyTick.TryGetValue(key, out int last) && tick - last < CooldownTicks)
        {
            return;
        }

        _lastNotifyTick[key] = tick;
        // An empty display name falls back to "Player {id}". The log line always uses the id.
        string name = string.IsNullOrEmpty(player.DisplayName) ? $"Player {player.PlayerId}" : player.DisplayName;
        BrileTec.Simulation.Logging.SimLogger.Info($"[GOD] player {player.PlayerId} bypassed: {ruleName}");
        // The info message is shown for 2.6 (units as GameMessageEvent.Info defines) and stamped
        // with the current tick.
        _sink(BrileTec.Shared.Events.GameMessageEvent.Info($"[GOD] {name} bypassed: {ruleName}", 2.6f, tick));
    }
}
