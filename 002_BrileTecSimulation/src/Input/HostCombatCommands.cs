/*
 * Turns host-issued, tick-stamped commands into simulation changes: queued damage, status effects,
 * attack timing overrides, and player seating or repositioning. Each command record has a handler
 * whose Apply checks the input and returns quietly on anything invalid, so a malformed command has
 * no effect instead of throwing. Handlers reach world state through the SimulationCommandContext,
 * and damage and status handlers also use injected systems. Player positions keep the world Z
 * coordinate in the player's Y field.
 */
using System;
using System.Numerics;
using CombatCore.Damage;
using CombatCore.Status;
using GameAgent.Abstractions;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Stream-ordered host damage command.
/// </summary>
public sealed record HostDamageCommand(
    int Tick,
    int TargetEntityId,
    int SourceEntityId,
    float Damage,
    DamageType DamageType = default,
    int CommandId = 0) : IOrderedCommand;

internal sealed class HostDamageCommandHandler(DamageSystem damage) : ISimulationCommandHandler<HostDamageCommand>
{
    public void Apply(HostDamageCommand command, SimulationCommandContext context)
    {
        // Drops NaN, infinite, zero or negative damage and any DamageType value outside the enum,
        // such as an arbitrary cast integer.
        if (!float.IsFinite(command.Damage) || command.Damage <= 0f || !Enum.IsDefined(command.DamageType))
            return;

        damage.QueueDamage(command.TargetEntityId, command.SourceEntityId, command.Damage, command.DamageType);
    }
}

/// <summary>Stream-ordered host status-effect command.</summary>
public sealed record HostStatusCommand(
    int Tick,
    int TargetEntityId,
    int SourceEntityId,
    StatusEffectType Effect,
    int DurationTicks,
    float Magnitude,
    int CommandId = 0) : IOrderedCommand;

internal sealed class HostStatusCommandHandler(StatusEffectSystem status) : ISimulationCommandHandler<HostStatusCommand>
{
    public void Apply(HostStatusCommand command, SimulationCommandContext context)
    {
        // Only the duration must be positive; a finite zero or negative magnitude still passes,
        // while None and undefined effects are dropped.
        if (!float.IsFinite(command.Magnitude) || command.DurationTicks <= 0 ||
            command.Effect == StatusEffectType.None || !Enum.IsDefined(command.Effect))
            return;

        // The application time is the context's current tick, not the command's own Tick.
        status.ApplyEffect(command.TargetEntityId, command.SourceEntityId, command.Effect, command.DurationTicks,
            command.Magnitude, context.CurrentTick);
    }
}

internal sealed class HostAttackTimingCommandHandler : ISimulationCommandHandler<HostAttackTimingCommand>
{
    public void Apply(HostAttackTimingCommand command, SimulationCommandContext context)
    {
        // Commands for entities without an agent are ignored.
        var agent = context.Context.GetAgentIfExists(command.EntityId);
        if (agent is null) return;
        var phase = agent.AttackPhase;
        // Each timing is floored at one tick, so a command value of 0 or -3 becomes 1.
        phase.WindupTicks = Math.Max(1, command.WindupTicks);
        phase.RecoveryTicks = Math.Max(1, command.RecoveryTicks);
        // The phase and agent state are read, changed and assigned back as whole values.
        agent.AttackPhase = phase;
        var state = agent.Agent;
        state.AttackCooldownTicks = Math.Max(1, command.CooldownTicks);
        agent.Agent = state;
    }
}

/// <summary>
/// Stream-ordered host command that registers a player and assigns it to an arena seat. The
/// seat position comes from the attached multi-arena layout.
/// </summary>
public sealed record HostSeatPlayerCommand(
    int Tick,
    int PlayerId,
    string Username,
    int ArenaIndex,
    int SeatOrdinal,
    int CommandId = 0) : IOrderedCommand
{
    public int SourceEntityId => 0;
}

internal sealed class HostSeatPlayerCommandHandler(System.Func<int, string, bool> ensurePlayer)
    : ISimulationCommandHandler<HostSeatPlayerCommand>
{
    public void Apply(HostSeatPlayerCommand command, SimulationCommandContext context)
    {
        var layout = context.Context.MultiArena;
        // Validation happens before ensurePlayer, so a bad arena index never registers a player.
        if (command.PlayerId < 0 || layout is null ||
            command.ArenaIndex < 0 || command.ArenaIndex >= layout.Arenas.Length) return;
        // The returned bool is ignored; the lookup below decides whether seating continues.
        ensurePlayer(command.PlayerId, command.Username);
        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (player is null) return;
        var spawns = layout.GetSpawnPointsForArena(command.ArenaIndex);
        // The seat ordinal wraps over the spawn list; widening to long first keeps Math.Abs from
        // overflowing on int.MinValue. For example, ordinal -5 with 3 spawns picks index 5 % 3 =
        // 2. An empty list falls back to the arena center.
        var spawn = spawns.Count > 0
            ? spawns[(int)(Math.Abs((long)command.SeatOrdinal) % spawns.Count)]
            : layout.GetArenaCenter(command.ArenaIndex);
        player.X = spawn.X;
        player.Y = spawn.Z;
        player.ArenaIndex = command.ArenaIndex;
    }
}

/// <summary>
/// Stream-ordered host command for moving an authoritative player to an explicit point
/// during play without returning them to the arena spawn setup.
/// </summary>
public sealed record HostRepositionPlayerCommand(
    int Tick,
    int PlayerId,
    float X,
    float Z,
    int CommandId = 0) : IOrderedCommand
{
    public int SourceEntityId => 0;
}

internal sealed class HostRepositionPlayerCommandHandler : ISimulationCommandHandler<HostRepositionPlayerCommand>
{
    public void Apply(HostRepositionPlayerCommand command, SimulationCommandContext context)
    {
        // Only non-finite coordinates are rejected; there is no bounds check and ArenaIndex stays
        // as it was.
        if (!float.IsFinite(command.X) || !float.IsFinite(command.Z)) return;

        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        if (player is null) return;
        player.X = command.X;
        player.Y = command.Z;
    }
}
