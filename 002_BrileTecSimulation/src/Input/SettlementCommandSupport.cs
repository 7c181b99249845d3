/*
 * Handles the settlement input commands: founding a settlement, setting member roles, inviting,
 * accepting or declining membership, and opening or closing settlement gates. Each handler first
 * calls TryResolveActor to get a ready player and a durable settler key. It then runs its own
 * checks in order, and on the first failure sends one rejection through Reject and returns without
 * changing state. Successful changes go to the SettlementService held by the simulation context
 * and are recorded through RaiseAudit or announced through chat and player notices. Gate changes
 * flip the arena's navigation cells, so pathfinding sees them right away.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Settlement;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Shared helpers used by the handlers below; they keep no state and work only through the context
/// passed in.
/// </summary>
internal static class SettlementCommandSupport
{
    /// <summary>
    /// Minimum owned pieces for a founding claim, before the 60% dominance check.
    /// </summary>
    public const int MinOwnedPiecesForFounding = 4;

    /// <summary>
    /// Succeeds only for a player that exists, is spawned and alive, and has a settler key bound in
    /// the settlement service; error is then null. On failure, error holds the message to reject
    /// with. player is null when the player is not ready, but it is still set when only the settler
    /// key is missing.
    /// </summary>
    public static bool TryResolveActor(
        SimulationCommandContext context,
        int playerId,
        out PlayerState player,
        out string settlerKey,
        out string error)
    {
        // Assigned up front so the out parameter is set on the early not-ready return.
        settlerKey = string.Empty;
        PlayerState candidate = context.Context.GetPlayerIfExists(playerId);
        if (candidate == null || !candidate.IsSpawned || !candidate.IsAlive)
        {
            player = null;
            error = "Settlement action denied: player not ready.";
            return false;
        }

        player = candidate;
        if (!context.Context.Settlements.TryResolveSettlerKey(playerId, out settlerKey))
        {
            error = "Settlement action denied: no durable identity bound (anonymous sessions cannot own settlements).";
            return false;
        }

        error = null;
        return true;
    }

    /// <summary>
    /// Every settlement rejection uses the same reason code and the Info message type; only the
    /// text varies.
    /// </summary>
    public static void Reject(SimulationCommandContext context, int playerId, string message)
    {
        context.NotifyRejected(
            playerId,
            CommandRejectionReason.SettlementActionRejected,
            message,
            GameMessageType.Info);
    }

    public static void RaiseAudit(
        SimulationCommandContext context,
        int settlementId,
        SettlementAuditAction action,
        string actorKey,
        string targetKey,
        string detail)
    {
        // The audit time comes from the service's world age for the current tick, not from the raw
        // tick.
        var service = context.Context.Settlements;
        var audit = new SettlementAuditEvent(
            settlementId,
            service.WorldAgeTicks(context.CurrentTick),
            actorKey,
            action,
            targetKey,
            detail);
        service.RaiseAudit(in audit);
    }

    /// <summary>
    /// Does nothing without a chat system; the message goes to the player's arena, or to arena 0
    /// when the player is gone.
    /// </summary>
    public static void EmitSystem(ChatSystem chatSystem, SimulationCommandContext context, int playerId, string message)
    {
        if (chatSystem == null)
            return;

        PlayerState player = context.Context.GetPlayerIfExists(playerId);
        int arenaIndex = player?.ArenaIndex ?? 0;
        chatSystem.EmitSystemMessage(arenaIndex, message);
    }

    /// <summary>
    /// Open a settlement gate's walkable cells / seal them, mirroring door behaviour in
    /// the navigation grid so pathfinding and LOS pick the change up without a rebake.
    /// </summary>
    public static void ApplyGateNavigation(SimulationCommandContext context, TowerState gate)
    {
        // Without a grid at the gate's position, no cell changes and the build environment is not
        // marked dirty.
        if (!context.Context.TryResolveArenaGrid(gate.Position.X, gate.Position.Z, out int arenaIndex, out NavigationGrid grid)
            || grid == null)
        {
            return;
        }

        if (gate.GateOpen)
        {
            // Only blocked cells are opened; cells in any other state keep it.
            foreach ((int X, int Z) in gate.BlockedCells)
            {
                if (grid.GetCell(X, Z) == CellState.Blocked)
                    grid.SetCell(X, Z, CellState.Open);
            }
        }
        else
        {
            // Only open cells are sealed; cells in other states are left untouched.
            foreach ((int X, int Z) in gate.BlockedCells)
            {
                if (grid.GetCell(X, Z) == CellState.Open)
                    grid.SetCell(X, Z, CellState.Blocked);
            }
        }

        // Flags the build environment with a settlementGate tag after either branch, even when no
        // cell changed.
        context.Context.MarkBuildEnvironmentDirty("settlementGate");
    }
}

/// <summary>
/// Handler for <see cref="SettlementFoundInputCommand"/>.
///
/// Claims a region: requires the player to stand inside a settlement area, own most of
/// the nearby build pieces including an enclosure, pay the founding fee, and supply a name.
/// </summary>
internal sealed class SettlementFoundInputCommandHandler : ISimulationCommandHandler<SettlementFoundInputCommand>
{
    /// <summary>
    /// Required; the constructor throws ArgumentNullException without it.
    /// </summary>
    private readonly IWalletService _wallet;
    /// <summary>
    /// Optional; EmitSystem skips the founding announcement when it is null.
    /// </summary>
    private readonly ChatSystem _chatSystem;

    public SettlementFoundInputCommandHandler(IWalletService wallet, ChatSystem chatSystem)
    {
        _wallet = wallet ?? throw new ArgumentNullException(nameof(wallet));
        _chatSystem = chatSystem;
    }

    public void Apply(SettlementFoundInputCommand command, SimulationCommandContext context)
    {
        // Order of steps: actor, name, eligibility, location and area, nearby ownership,
        // enclosure, gate count and funds; then id allocation, charter registration, debit, piece
        // claiming and announcement.
        if (!SettlementCommandSupport.TryResolveActor(context, command.PlayerId, out PlayerState player, out string settlerKey, out string error))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, error);
            return;
        }

        // The trimmed length must be 3 to 24 inclusive: "  Ash  " trims to 3 characters and
        // passes, while "Ab" fails.
        string name = command.Name.Trim();
        if (name.Length is < 3 or > 24)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "Settlement names are 3-24 characters.");
            return;
        }

        SettlementService service = context.Context.Settlements;
        // Any result other than Available rejects. prohibitingCharter supplies the name used in
        // two of the messages, and an unlisted result throws.
        SettlementFoundingEligibility eligibility = service.ResolveFoundingEligibility(settlerKey, out SettlementCharter prohibitingCharter);
        if (eligibility != SettlementFoundingEligibility.Available)
        {
            SettlementCommandSupport.Reject(
                context,
                command.PlayerId,
                eligibility switch
                {
                    SettlementFoundingEligibility.AmbiguousMembership => "Your Home membership is ambiguous and must be repaired before founding a settlement.",
                    SettlementFoundingEligibility.AlreadyHasHome => $"You already belong to '{prohibitingCharter.Name}' as your Home.",
                    SettlementFoundingEligibility.ExistingFounderCharter => $"You already founded '{prohibitingCharter.Name}'.",
                    _ => throw new InvalidOperationException("Unknown settlement founding eligibility.")
                });
            return;
        }

        // The player's X and Y are used as the horizontal coordinates here and in the distance
        // checks below; the grid found must belong to the player's own arena.
        if (!context.Context.TryResolveArenaGrid(player.X, player.Y, out int arenaIndex, out NavigationGrid grid) || grid == null
            || arenaIndex != player.ArenaIndex)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "No buildable ground here.");
            return;
        }

        (int anchorX, int anchorZ) = grid.WorldToGrid(player.X, player.Y);
        // The anchor cell under the player must fall inside a catalogued settlement area; the same
        // cell is stored on the charter.
        if (!SettlementAreaCatalog.TryFindArea(arenaIndex, anchorX, anchorZ, out SettlementAreaDefinition area))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "Settlements cannot be founded in this region.");
            return;
        }

        /* Resolve structures the player already owns near them. */
        var nearby = new List<TowerState>();
        int ownedNearby = 0;
        // Collects live, spawned, owned towers in the player's arena within 24 units (576 is 24
        // squared), and counts the ones the player owns that belong to no settlement yet.
        foreach (TowerState tower in context.Context.GetAllTowers())
        {
            if (!tower.IsSpawned || !tower.IsAlive || tower.ArenaIndex != arenaIndex)
                continue;
            float dx = tower.Position.X - player.X;
            float dz = tower.Position.Z - player.Y;
            if (dx * dx + dz * dz > 576f)
                continue;
            /* Pieces of any owner count as nearby; ownership tallies decide the rest. */
            if (tower.OwnerPlayerId == 0)
                continue;
            nearby.Add(tower);
            if (tower.OwnerPlayerId == command.PlayerId && tower.SettlementId == 0)
                ownedNearby++;
        }

        // For example, 3 unclaimed own pieces fail here, however few other pieces are nearby.
        if (ownedNearby < SettlementCommandSupport.MinOwnedPiecesForFounding)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, $"A claim needs at least {SettlementCommandSupport.MinOwnedPiecesForFounding} of your own build pieces here.");
            return;
        }

        // Dominance test against all owned pieces nearby: with 10 nearby, 5 own pieces fail (5 <
        // 6) and 6 pass.
        if (ownedNearby < nearby.Count * 0.6f)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "You must own most of the surrounding construction to claim it.");
            return;
        }

        /* The claimant must own walls or gates that actually enclose ground. */
        BuildEnvironmentSnapshot environment = context.Context.RefreshBuildEnvironment();
        // Tower ids that the refreshed snapshot reports as part of a closed enclosure.
        var enclosureTowerIds = new HashSet<int>();
        foreach (BuildStructureEnvironmentSnapshot structure in environment.Structures)
        {
            if (structure.Kind is BuildStructureEnvironmentKind.ClosedEnclosure)
                enclosureTowerIds.Add(structure.TowerId);
        }

        // At least one unclaimed own piece near the player must be one of those enclosure towers.
        if (!nearby.Any(t => t.OwnerPlayerId == command.PlayerId
                             && t.SettlementId == 0
                             && enclosureTowerIds.Contains(t.TowerId)))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "A claim needs an enclosure — walls that actually enclose ground.");
            return;
        }

        // Gate pieces are capped per player.
        int existingGates = nearby.Count(t => t.OwnerPlayerId == command.PlayerId
            && t.SettlementId == 0
            && t.BuildPieceKind == BuildPieceKind.Door);
        // The count covers only unclaimed own door pieces near the player, and founding is
        // rejected only above 1024 of them.
        if (existingGates > 1024)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, SettlementTuning.GateLimitReachedMessage);
            return;
        }

        // This balance check is an early rejection; the actual debit happens after the charter is
        // registered and can still fail.
        int cost = SettlementSystem.FoundingCostGold;
        if (player.Money < cost)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, $"Founding a settlement costs {cost} gold.");
            return;
        }

        // Allocation failure rejects before any charter exists, so nothing needs undoing.
        if (!service.TryAllocateSettlementId(out int settlementId))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "Settlement identity space is exhausted.");
            return;
        }

        // The founder key, founding world age and display name go into the charter, along with the
        // arena and anchor cell found above.
        var charter = new SettlementCharter(settlementId, name, settlerKey, service.WorldAgeTicks(context.CurrentTick), player.DisplayName)
        {
            ArenaIndex = arenaIndex,
            AnchorGridX = anchorX,
            AnchorGridZ = anchorZ
        };

        /* Register before charging: only a fully committed charter is ever paid
         * for, so a founding that loses a race charges nothing. */
        if (!service.AddCharter(charter))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "Settlement identity conflict. Try founding again.");
            return;
        }

        // If the debit fails after the charter was added, the charter is removed again, so no
        // unpaid settlement remains.
        if (!_wallet.TryDebit(player, cost, WalletTransactionReason.SettlementFounding, settlementId, context.CurrentTick))
        {
            service.RemoveCharter(settlementId);
            SettlementCommandSupport.Reject(context, command.PlayerId, $"Founding a settlement costs {cost} gold.");
            return;
        }

        /* Claim the founder's pieces only after eligibility and funds commit:
         * a rejected founding must never strip the player's claim on their own
         * parts. */
        foreach (TowerState tower in nearby)
        {
            // Re-tests owner and unclaimed status, so other players' nearby pieces and pieces
            // already in a settlement keep their settlement id.
            if (tower.OwnerPlayerId == command.PlayerId && tower.SettlementId == 0)
                tower.SettlementId = settlementId;
        }

        // Announced in the founder's arena, then audited under the founder's key with no target.
        SettlementCommandSupport.EmitSystem(
            _chatSystem,
            context,
            command.PlayerId,
            $"The settlement of {name} has been founded.");
        SettlementCommandSupport.RaiseAudit(
            context,
            settlementId,
            SettlementAuditAction.Found,
            settlerKey,
            targetKey: null,
            $"'{name}' arena {arenaIndex}");
    }
}

/// <summary>
/// Lets a member whose role grants ManageRoles set, change or remove another member's role in a
/// charter.
/// </summary>
internal sealed class SettlementSetRoleInputCommandHandler : ISimulationCommandHandler<SettlementSetRoleInputCommand>
{
    public void Apply(SettlementSetRoleInputCommand command, SimulationCommandContext context)
    {
        if (!SettlementCommandSupport.TryResolveActor(context, command.PlayerId, out PlayerState player, out string settlerKey, out string error))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, error);
            return;
        }

        if (!context.Context.Settlements.TryGetCharter(command.SettlementId, out SettlementCharter charter))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "No such settlement.");
            return;
        }

        // The actor's role comes from the charter by settler key; without ManageRoles, nothing
        // else is checked.
        SettlementRole actorRole = charter.ResolveRole(settlerKey);
        if (!SettlementRoleGrants.Grants(actorRole, SettlementPermissions.ManageRoles))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "Your charter role cannot manage members.");
            return;
        }

        string target = command.TargetSettlerKey.Trim();
        // An empty key and the founder's key are both rejected with the founder message; the
        // comparison is ordinal, so keys that differ only in case count as different.
        if (target.Length == 0 || string.Equals(target, charter.FounderKey, StringComparison.Ordinal))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "The founder's ownership cannot be changed.");
            return;
        }

        if (target.Length > 64)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "That member key is not valid.");
            return;
        }

        // The raw role value is cast and must be a defined role other than Owner; None is allowed
        // and means removal.
        var grantRole = (SettlementRole)command.Role;
        if (grantRole == SettlementRole.Owner || !Enum.IsDefined(grantRole))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "That role cannot be granted.");
            return;
        }

        // Only an actor whose role is Owner may grant CoOwner; other actors with ManageRoles can
        // grant the remaining allowed roles.
        if (grantRole == SettlementRole.CoOwner && actorRole != SettlementRole.Owner)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "Only the owner can grant co-ownership.");
            return;
        }

        // Roles apply only to existing members; a key not in Members is rejected, so this handler
        // never adds members.
        bool targetIsMember = charter.Members.ContainsKey(target);
        if (!targetIsMember)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "Invite that settler and wait for acceptance before assigning a role.");
            return;
        }

        SettlementRole targetCurrentRole = charter.ResolveRole(target);
        // Uses the enum's ordering: a Guest cannot be given Resident or any role ordered above it,
        // while other changes for a Guest pass.
        if (targetCurrentRole == SettlementRole.Guest && grantRole >= SettlementRole.Resident)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "A Guest must accept a Resident invitation before this settlement can become their Home.");
            return;
        }

        // While operations are locked, any grant ordered above the target's current role is
        // rejected; equal or lower grants still apply.
        if (charter.OperationsLocked && grantRole > targetCurrentRole)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "The settlement is abandoned — settle its upkeep before granting or promoting members.");
            return;
        }

        if (grantRole == SettlementRole.None)
        {
            charter.RemoveMember(target);
        }
        else
        {
            charter.SetMember(target, grantRole);
        }

        // The audit detail is the granted role's name, so a removal is logged as None.
        SettlementCommandSupport.RaiseAudit(
            context,
            charter.SettlementId,
            SettlementAuditAction.RoleSet,
            settlerKey,
            target,
            grantRole.ToString());
    }
}

/// <summary>
/// Handles invite, accept and decline actions; each is checked for a matching payload shape before
/// the service is called.
/// </summary>
internal sealed class SettlementMembershipInputCommandHandler : ISimulationCommandHandler<SettlementMembershipInputCommand>
{
    public void Apply(SettlementMembershipInputCommand command, SimulationCommandContext context)
    {
        if (!SettlementCommandSupport.TryResolveActor(context, command.PlayerId, out PlayerState player, out string settlerKey, out string error))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, error);
            return;
        }

        // True only when the payload fits its action: Invite needs a positive target player and an
        // entry role of Resident or Guest, while Accept and Decline need target 0 and role None.
        // Any other action yields false and is rejected next.
        bool invalidPayload = command.Action switch
        {
            Shared.Commands.SettlementMembershipAction.Invite => command.TargetPlayerId > 0
                && command.EntryRole is SettlementRole.Resident or SettlementRole.Guest,
            Shared.Commands.SettlementMembershipAction.Accept
                or Shared.Commands.SettlementMembershipAction.Decline => command.TargetPlayerId == 0
                && command.EntryRole == SettlementRole.None,
            _ => false
        };
        if (!invalidPayload)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "Invalid settlement membership action payload.");
            return;
        }

        SettlementService membership = context.Context.Settlements;
        switch (command.Action)
        {
            case Shared.Commands.SettlementMembershipAction.Invite:
            {
                // The invitee must exist, be spawned and have a settler key; unlike the actor, the
                // invitee does not need to be alive.
                PlayerState target = context.Context.GetPlayerIfExists(command.TargetPlayerId);
                if (target == null || !target.IsSpawned
                    || !membership.TryResolveSettlerKey(command.TargetPlayerId, out string targetKey))
                {
                    SettlementCommandSupport.Reject(context, command.PlayerId, "That settler is not online and ready.");
                    return;
                }

                // The service decides whether the invite is allowed; its message is relayed, with
                // a generic fallback when it is null.
                if (!membership.TryInviteMember(
                    command.SettlementId,
                    settlerKey,
                    command.PlayerId,
                    targetKey,
                    command.TargetPlayerId,
                    command.EntryRole,
                    context.CurrentTick,
                    out string message))
                {
                    SettlementCommandSupport.Reject(context, command.PlayerId, message ?? "Settlement invitation failed.");
                    return;
                }

                context.NotifyPlayer(command.PlayerId, $"Invitation sent for {command.EntryRole} membership.", GameMessageType.Info);
                break;
            }
            case Shared.Commands.SettlementMembershipAction.Accept:
            {
                // On success, the service returns the persistent key and the accepted role; the
                // player's display name is passed along.
                if (!membership.TryAcceptInvitation(
                    command.SettlementId,
                    settlerKey,
                    command.PlayerId,
                    context.CurrentTick,
                    out string persistentSettlerKey,
                    out SettlementRole acceptedRole,
                    out string message,
                    player.DisplayName))
                {
                    SettlementCommandSupport.Reject(context, command.PlayerId, message ?? "Settlement invitation acceptance failed.");
                    return;
                }

                // The audit lists the persistent key as actor and the accepting settler's key as
                // target.
                SettlementCommandSupport.RaiseAudit(
                    context,
                    command.SettlementId,
                    SettlementAuditAction.RoleSet,
                    persistentSettlerKey,
                    settlerKey,
                    $"accepted {acceptedRole} invitation");
                // Any accepted role other than Resident gets the Guest wording.
                context.NotifyPlayer(
                    command.PlayerId,
                    acceptedRole == SettlementRole.Resident ? "This settlement is now your Home." : "You joined this settlement as a Guest.",
                    GameMessageType.Info);
                break;
            }
            case Shared.Commands.SettlementMembershipAction.Decline:
                // A notice is sent only on success; a false result is reported as a missing or
                // expired invitation.
                if (!membership.TryDeclineInvitation(command.SettlementId, settlerKey, command.PlayerId, context.CurrentTick))
                {
                    SettlementCommandSupport.Reject(context, command.PlayerId, "Invitation not found or expired.");
                    return;
                }

                context.NotifyPlayer(command.PlayerId, "Settlement invitation declined.", GameMessageType.Info);
                break;
            default:
                SettlementCommandSupport.Reject(context, command.PlayerId, "Unknown settlement membership action.");
                break;
        }
    }
}

/// <summary>
/// Opens or closes a settlement gate for a member whose role grants Gates, then updates navigation
/// to match.
/// </summary>
internal sealed class SettlementGateSetOpenInputCommandHandler : ISimulationCommandHandler<SettlementGateSetOpenInputCommand>
{
    public void Apply(SettlementGateSetOpenInputCommand command, SimulationCommandContext context)
    {
        if (!SettlementCommandSupport.TryResolveActor(context, command.PlayerId, out PlayerState player, out string settlerKey, out string error))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, error);
            return;
        }

        TowerState gate = null;
        // Takes the first spawned tower with the requested structure id; whether it is alive is
        // not checked.
        foreach (TowerState tower in context.Context.GetAllTowers())
        {
            if (tower.StructureId == command.StructureId && tower.IsSpawned)
            {
                gate = tower;
                break;
            }
        }

        // Only door pieces that belong to a settlement count as gates.
        if (gate == null || gate.BuildPieceKind != BuildPieceKind.Door || gate.SettlementId == 0)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "That is not a settlement gate.");
            return;
        }

        if (!context.Context.Settlements.TryGetCharter(gate.SettlementId, out SettlementCharter charter))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "That gate's settlement no longer exists.");
            return;
        }

        // A locked settlement refuses every gate change, whichever way it is requested.
        if (charter.OperationsLocked)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "The settlement is abandoned — its gates stay open until upkeep is settled.");
            return;
        }

        SettlementRole role = charter.ResolveRole(settlerKey);
        if (!SettlementRoleGrants.Grants(role, SettlementPermissions.Gates))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, $"Your charter role cannot operate the gates of {charter.Name}.");
            return;
        }

        // Requesting the current state does nothing: no notice, no navigation rewrite and no dirty
        // flag.
        if (gate.GateOpen == command.Open)
            return;

        // The flag is set before ApplyGateNavigation, which reads it to choose between opening and
        // sealing.
        gate.GateOpen = command.Open;
        SettlementCommandSupport.ApplyGateNavigation(context, gate);
    }
}
