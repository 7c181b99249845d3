/*
 * Defines two ordered input commands and the handlers for weapon switching and travel. Each
 * handler reads the command's player from the simulation context, stops early when that player is
 * absent or unspawned, and reports failures to the player through NotifyRejected instead of
 * throwing. The weapon-switch handler does not change equipment itself; it turns the request into
 * a skill cast through a delegate it is given. The travel handler sends solo requests to the
 * teleport system and every other action to group travel, then maps any resulting deny reason to a
 * player-facing message.
 */
using System;
using System.Runtime.InteropServices;
using BrileTec.Shared.Combat;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Items;
using BrileTec.Shared.Travel;
using BrileTec.Shared.UI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Economy;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Social;
using BrileTec.Simulation.Movement;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Trade;

namespace BrileTec.Simulation.Input;

public sealed record SkillChannelAimCommand(
    int Tick,
    int PlayerId,
    float DirectionX,
    float DirectionZ,
    int CommandId = 0) : IOrderedCommand
{
    public int SourceEntityId => PlayerId;
}

/// <summary>
/// Queues the player's assigned weapon-swap hotbar skill through the ordinary cast path,
/// using the player's current position as the cast target.
/// </summary>
internal sealed class SwitchWeaponInputCommandHandler : ISimulationCommandHandler<SwitchWeaponInputCommand>
{
    /// <summary>
    /// Receives the synthesized cast; the handler never calls a cast system directly.
    /// </summary>
    private readonly Action<CastSkillInputCommand> _castSkill;

    public SwitchWeaponInputCommandHandler(Action<CastSkillInputCommand> castSkill) => _castSkill = castSkill;

    public void Apply(SwitchWeaponInputCommand command, SimulationCommandContext context)
    {
        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        // A missing or unspawned player is dropped silently, with no rejection notice.
        if (player is null || !player.IsSpawned)
        {
            return;
        }
        if (command.PreferredSlot is not (EquipmentSlot.Weapon or EquipmentSlot.Offhand))
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.SkillRejected,
                "Choose a weapon equipment slot.", GameMessageType.Warning);
            return;
        }
        if (player.EquipmentState.ActiveWeaponSlot == command.PreferredSlot)
        {
            return; // Already there: a silent no-op, not a failure.
        }
        // The swap must resolve from the currently equipped weapon and offhand templates and the
        // stance, and it must land on exactly the requested slot. A failed resolution and a
        // resolution to the other slot get the same rejection.
        if (!WeaponSwapLoadoutRules.TryResolveTargetSlot(
                context.Context.ItemTemplates,
                player.EquipmentState.GetSlot(EquipmentSlot.Weapon).TemplateId,
                player.EquipmentState.GetSlot(EquipmentSlot.Offhand).TemplateId,
                player.WeaponStance,
                out var target)
            || target != command.PreferredSlot)
        {
            context.NotifyRejected(command.PlayerId, CommandRejectionReason.SkillRejected,
                "Requires an Offhand Bow", GameMessageType.Warning);
            return;
        }
        // Cast the first hotbar slot that holds the weapon-swap skill.
        for (var slot = 0; slot < player.SkillLoadout.Slots.Length; slot++)
        {
            var skillId = player.SkillLoadout.Slots[slot];
            // Slots holding ids unknown to game data are skipped rather than rejected.
            if (context.Context.GameData.TryGetSkill(skillId, out var skill) &&
                skill.EffectType == SkillEffectType.WeaponSwap)
            {
                // The cast aims at the player's own X and Y, uses the slot index found here, and
                // passes the original Tick and CommandId through unchanged. Whether the swap then
                // happens is decided by the cast path.
                _castSkill(new CastSkillInputCommand(command.Tick, command.PlayerId, slot,
                    player.X, player.Y, command.CommandId));
                return;
            }
        }
        // No weapon-swap skill is assigned to the hotbar.
        context.NotifyRejected(command.PlayerId, CommandRejectionReason.SkillRejected,
            "Assign Weapon Swap to the hotbar first.", GameMessageType.Warning);
    }
}

/// <summary>
/// A travel request: a waystone teleport or one step of a group-travel proposal.
/// </summary>
public sealed class TravelInputCommand : IOrderedCommand
{
    public TravelInputCommand(
        int tick, int playerId, TravelAction action, int targetArena, int subjectPlayerId,
        bool flag, int[] invitees, int commandId = 0)
    {
        Tick = tick;
        PlayerId = playerId;
        Action = action;
        TargetArena = targetArena;
        SubjectPlayerId = subjectPlayerId;
        Flag = flag;
        // A null invitee list becomes an empty array, so Propose always receives a non-null array.
        Invitees = invitees ?? Array.Empty<int>();
        CommandId = commandId;
    }

    public int Tick { get; }
    public int PlayerId { get; }
    public TravelAction Action { get; }
    public int TargetArena { get; }
    public int SubjectPlayerId { get; }
    public bool Flag { get; }
    public int[] Invitees { get; }
    public int CommandId { get; }
    public int SourceEntityId => PlayerId;
}

internal sealed class TravelInputCommandHandler : ISimulationCommandHandler<TravelInputCommand>
{
    private readonly TeleportSystem _teleport;
    private readonly GroupTravelSystem _groupTravel;

    public TravelInputCommandHandler(TeleportSystem teleport, GroupTravelSystem groupTravel)
    {
        _teleport = teleport;
        _groupTravel = groupTravel;
    }

    public void Apply(TravelInputCommand command, SimulationCommandContext context)
    {
        var player = context.Context.GetPlayerIfExists(command.PlayerId);
        // Unlike the weapon-switch handler, a missing or unspawned player here gets a rejection
        // carrying the generic message.
        if (player is null || !player.IsSpawned)
        {
            Reject(context, command.PlayerId, TravelDenyReason.Unknown);
            return;
        }

        if (command.Action == TravelAction.Solo)
        {
            // A null teleport or group-travel system makes the matching actions deny with Unknown
            // instead of throwing.
            if (_teleport is null)
            {
                Reject(context, command.PlayerId, TravelDenyReason.Unknown);
                return;
            }
            // Teleport failure codes are converted to the shared deny reasons, so solo and group
            // denials use one message table.
            if (!_teleport.TryTeleport(command.PlayerId, command.TargetArena, out var error))
            {
                Reject(context, command.PlayerId, TeleportSystem.ToDenyReason(error));
            }
            return;
        }

        if (_groupTravel is null)
        {
            Reject(context, command.PlayerId, TravelDenyReason.Unknown);
            return;
        }

        // An unknown action acts on nothing and is denied.
        var service = _groupTravel.Service;
        // Cancel reports only success or failure, so a false result is shown as Expired. SetReady,
        // Decline and Cancel go straight to the service by player id, while Propose and Depart
        // pass the player object through the group-travel system.
        var reason = command.Action switch
        {
            TravelAction.Propose => _groupTravel.Propose(player, command.TargetArena, command.Invitees),
            TravelAction.SetReady => service.SetReady(command.PlayerId, command.SubjectPlayerId, command.Flag),
            TravelAction.Decline => service.Decline(command.PlayerId, command.SubjectPlayerId),
            TravelAction.Cancel => service.Cancel(command.PlayerId)
                ? TravelDenyReason.None
                : TravelDenyReason.Expired,
            TravelAction.Depart => _groupTravel.Depart(player),
            _ => TravelDenyReason.Unknown,
        };
        // None is the only success value; every other reason, Unknown included, becomes a
        // rejection.
        if (reason != TravelDenyReason.None)
        {
            Reject(context, command.PlayerId, reason);
        }
    }

    /// <summary>
    /// All travel denials, solo teleports included, use the GroupTravelRejected category and the
    /// Travel message type. DescribeDenial falls back to a generic unavailable message for any
    /// reason it does not list, Unknown among them.
    /// </summary>
    private static void Reject(SimulationCommandContext context, int playerId, TravelDenyReason reason) =>
        context.NotifyRejected(playerId, CommandRejectionReason.GroupTravelRejected, DescribeDenial(reason),
            GameMessageType.Travel);

    /// <summary>Plain-language remedy for every server-derived denial.</summary>
    internal static string DescribeDenial(TravelDenyReason reason) => reason switch
    {
        TravelDenyReason.NotAtTerminal => "Travel denied: stand at a waystone or portal.",
        TravelDenyReason.AlreadyHere => "Travel denied: you are already there.",
        TravelDenyReason.Sealed => "Travel denied: a sealed gate bars every road there. Slay its captain to open it.",
        TravelDenyReason.Admission => "Travel denied: that place does not admit you yet.",
        TravelDenyReason.InDanger => "Travel denied: enemies are targeting or attacking you.",
        TravelDenyReason.PartyTooLarge => "Travel denied: the group is larger than that place admits.",
        TravelDenyReason.NotPartyLeader => "Travel denied: only your party leader can lead a group.",
        TravelDenyReason.InOtherParty => "Travel denied: that player travels with another party.",
        TravelDenyReason.AlreadyLeading => "Travel denied: cancel your own group travel first.",
        TravelDenyReason.Expired => "That travel invitation has expired.",
        _ => "Travel is unavailable right now.",
    };
}
