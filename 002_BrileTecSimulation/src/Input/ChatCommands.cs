/*
 * Defines the input commands a player can issue: class selection, party actions, quest claims,
 * crafting, diplomacy, targeting, chat, and companion and squad orders. Each is a sealed subclass
 * of PlayerOrderedInputCommand. Each constructor passes the tick, the issuing player id and an
 * optional command id (default 0) to the base constructor, then stores its own payload in get-only
 * properties, so an instance cannot change after it is built. The types hold data only. Apart from
 * turning null strings into empty ones, nothing here checks ids, quantities or coordinates.
 */
using System.Diagnostics.CodeAnalysis;
using BrileTec.Shared.Commands;
using BrileTec.Shared.Diplomacy;
using BrileTec.Shared.Events;
using BrileTec.Shared.AI;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Picks a character class and optionally names the character.
/// </summary>
public sealed class SelectClassInputCommand : PlayerOrderedInputCommand
{
    public SelectClassInputCommand(int tick, int playerId, string classId, int commandId = 0, string? characterName = null)
        : base(tick, playerId, commandId)
    {
        // A null class id becomes an empty string, so readers never see null. An empty or unknown
        // id is not rejected here.
        ClassId = classId ?? string.Empty;
        CharacterName = characterName ?? string.Empty;
    }

    public string ClassId { get; }

    /// <summary>Optional display name; empty when none was given.</summary>
    public string CharacterName { get; }
}

/// <summary>
/// Invites another player by their player id. Compare accept and decline, which name a party by its
/// long id instead.
/// </summary>
public sealed class PartyInviteInputCommand : PlayerOrderedInputCommand
{
    public PartyInviteInputCommand(int tick, int playerId, int targetPlayerId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        TargetPlayerId = targetPlayerId;
    }

    public int TargetPlayerId { get; }
}

/// <summary>
/// Accepts a pending invitation, naming the party by its 64-bit party id rather than by the
/// inviting player.
/// </summary>
public sealed class PartyAcceptInputCommand : PlayerOrderedInputCommand
{
    public PartyAcceptInputCommand(int tick, int playerId, long partyId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        PartyId = partyId;
    }

    public long PartyId { get; }
}

/// <summary>
/// Declines an invitation, using the same party id as the accept command.
/// </summary>
public sealed class PartyDeclineInputCommand : PlayerOrderedInputCommand
{
    public PartyDeclineInputCommand(int tick, int playerId, long partyId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        PartyId = partyId;
    }

    public long PartyId { get; }
}

/// <summary>
/// Removes another player from a party, naming them by player id.
/// </summary>
public sealed class PartyKickInputCommand : PlayerOrderedInputCommand
{
    public PartyKickInputCommand(int tick, int playerId, int targetPlayerId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        TargetPlayerId = targetPlayerId;
    }

    public int TargetPlayerId { get; }
}

/// <summary>The player leaves the party they are in; it carries no party id.</summary>
public sealed class PartyLeaveInputCommand : PlayerOrderedInputCommand
{
    public PartyLeaveInputCommand(int tick, int playerId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
    }
}

/// <summary>
/// Claims a quest from a given NPC. Both the NPC id and the quest id are carried.
/// </summary>
public sealed class QuestClaimInputCommand : PlayerOrderedInputCommand
{
    public QuestClaimInputCommand(int tick, int playerId, int npcId, int questId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        NpcId = npcId;
        QuestId = questId;
    }

    public int NpcId { get; }

    public int QuestId { get; }
}

/// <summary>Request to craft a recipe at an NPC.</summary>
public sealed class CraftRecipeInputCommand : PlayerOrderedInputCommand
{
    /// <summary>
    /// Quantity is stored as given. Zero or negative values are not refused at this point.
    /// </summary>
    public CraftRecipeInputCommand(int tick, int playerId, int npcId, int recipeId, int quantity, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        NpcId = npcId;
        RecipeId = recipeId;
        Quantity = quantity;
    }

    public int NpcId { get; }

    public int RecipeId { get; }

    public int Quantity { get; }
}

/// <summary>
/// Sets the player's engagement stance toward one diplomacy team. Each command carries a single
/// team and stance pair.
/// </summary>
public sealed class SetDiplomacyInputCommand : PlayerOrderedInputCommand
{
    public SetDiplomacyInputCommand(int tick, int playerId, DiplomacyTeam team, EngagementStance stance, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        Team = team;
        Stance = stance;
    }

    public DiplomacyTeam Team { get; }

    public EngagementStance Stance { get; }
}

public sealed class SelectTargetInputCommand : PlayerOrderedInputCommand
{
    /// <summary>
    /// Selects a target by entity id. No lookup or range check happens when the command is built.
    /// </summary>
    public SelectTargetInputCommand(int tick, int playerId, int targetId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        TargetId = targetId;
    }

    public int TargetId { get; }
}

public sealed class ChatMessageInputCommand : PlayerOrderedInputCommand
{
    /// <summary>
    /// A null message becomes an empty string. interpretCommands defaults to true, so callers that
    /// want the text sent literally must pass false.
    /// </summary>
    public ChatMessageInputCommand(int tick, int playerId, ChatChannel channel, string message, int commandId = 0, bool interpretCommands = true)
        : base(tick, playerId, commandId)
    {
        Channel = channel;
        Message = message ?? string.Empty;
        InterpretCommands = interpretCommands;
    }

    public ChatChannel Channel { get; }

    public string Message { get; }

    /// <summary>True (the default for typed chat) lets slash commands such as /party act instead of being sent.</summary>
    public bool InterpretCommands { get; }
}

public sealed class CompanionControlInputCommand : PlayerOrderedInputCommand
{
    /// <summary>
    /// Stores mode, destination (X and Z only), target entity id and duration in ticks all
    /// together, whatever the mode. Nothing here checks that the fields suit the chosen mode.
    /// </summary>
    public CompanionControlInputCommand(int tick, int playerId, AgentControlMode mode, float destX, float destZ, int targetEntityId, int durationTicks, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        Mode = mode;
        DestX = destX;
        DestZ = destZ;
        TargetEntityId = targetEntityId;
        DurationTicks = durationTicks;
    }

    public AgentControlMode Mode { get; }
    public float DestX { get; }
    public float DestZ { get; }
    public int TargetEntityId { get; }
    public int DurationTicks { get; }
}

/// <summary>The player summons their companion; the server picks its type and position.</summary>
public sealed class CompanionSpawnInputCommand : PlayerOrderedInputCommand
{
    public CompanionSpawnInputCommand(int tick, int playerId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
    }
}

/// <summary>The player dismisses their current companion.</summary>
public sealed class CompanionDespawnInputCommand : PlayerOrderedInputCommand
{
    public CompanionDespawnInputCommand(int tick, int playerId, int commandId = 0)
        : base(tick, playerId, commandId)
    {
    }
}

public sealed class SquadOrderInputCommand : PlayerOrderedInputCommand
{
    /// <summary>
    /// The byte Param is stored without interpretation or range checks, next to the order kind,
    /// destination and duration.
    /// </summary>
    public SquadOrderInputCommand(int tick, int playerId, SquadOrderKind orderKind, byte param, float destX, float destZ, int durationTicks, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        OrderKind = orderKind;
        Param = param;
        DestX = destX;
        DestZ = destZ;
        DurationTicks = durationTicks;
    }

    public SquadOrderKind OrderKind { get; }
    public byte Param { get; }
    public float DestX { get; }
    public float DestZ { get; }
    public int DurationTicks { get; }
}

public sealed class AgentChatInputCommand : PlayerOrderedInputCommand
{
    /// <summary>
    /// Carries a channel and a message like ChatMessageInputCommand, but has no InterpretCommands
    /// flag. A null message again becomes empty.
    /// </summary>
    public AgentChatInputCommand(int tick, int playerId, ChatChannel channel, string message, int commandId = 0)
        : base(tick, playerId, commandId)
    {
        Channel = channel;
        Message = message ?? string.Empty;
    }

    public ChatChannel Channel { get; }

    public string Message { get; }
}
