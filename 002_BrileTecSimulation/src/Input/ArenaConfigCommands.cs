/*
 * Defines three player-issued arena configuration commands: proposing a wave config, voting for a
 * proposal by id, and a staff action that carries an action type, a proposal id and a config. Each
 * command targets an arena by index and takes its tick, player id and command id from the shared
 * player command base.
 */
using System;
using System.Numerics;
using BrileTec.Shared.Identity;
using BrileTec.Shared.Wave;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.Input;

public sealed class ArenaConfigProposeInputCommand : PlayerOrderedInputCommand
{
    public int ArenaIndex { get; }
    public ArenaWaveConfig Config { get; }

    public ArenaConfigProposeInputCommand(int tick, int playerId, int arenaIndex, ArenaWaveConfig config, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        ArenaIndex = arenaIndex;
        // Clamping happens in the constructor, so any config a handler reads from this command has
        // already passed through ArenaWaveConfig.Clamp.
        Config = ArenaWaveConfig.Clamp(config);
    }
}

public sealed class ArenaConfigVoteInputCommand : PlayerOrderedInputCommand
{
    public int ArenaIndex { get; }
    public int ProposalId { get; }

    public ArenaConfigVoteInputCommand(int tick, int playerId, int arenaIndex, int proposalId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        ArenaIndex = arenaIndex;
        ProposalId = proposalId;
    }
}

public sealed class ArenaConfigStaffActionInputCommand : PlayerOrderedInputCommand
{
    public int ArenaIndex { get; }
    public ArenaConfigStaffActionType Action { get; }
    public int ProposalId { get; }
    public ArenaWaveConfig Config { get; }

    public ArenaConfigStaffActionInputCommand(
        int tick,
        int playerId,
        int arenaIndex,
        ArenaConfigStaffActionType action,
        int proposalId,
        ArenaWaveConfig config,
        int commandId = 0)
        : base(tick, playerId, commandId)
    {
        ArenaIndex = arenaIndex;
        Action = action;
        ProposalId = proposalId;
        // The config goes through the same clamp as in the propose command, whichever Action is
        // set.
        Config = ArenaWaveConfig.Clamp(config);
    }
}
