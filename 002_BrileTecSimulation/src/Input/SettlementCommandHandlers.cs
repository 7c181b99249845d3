/*
 * Applies player settlement commands: founding a settlement, changing a member's role, invitations
 * and their replies, and opening or closing gates. Every handler first resolves the acting player
 * and their durable settler key through the shared helper. Every failure goes through one
 * rejection path with a single reason code. Founding checks in a fixed order: name, eligibility,
 * arena and region, the ownership claim, enclosure, gate quota and funds. After those checks it
 * creates the charter before charging gold and stamps towers only once the charge succeeds.
 * Successful role and founding changes raise audit events carrying world age.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Shared.Building;
using BrileTec.Shared.Commands;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Settlement;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Movement;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.Input;

internal static class SettlementCommandSupport
{
    /// <summary>
    /// Counts only the founder's own pieces that are not yet in a settlement, within the founding
    /// radius. This absolute minimum is checked before the majority ratio.
    /// </summary>
    public const int MinOwnedPiecesForFounding = 4;

    /// <summary>
    /// Resolves the acting player and their durable settler key, or a rejection. Settlement actions are
    /// durable-identity commands: an anonymous session cannot own settlements, so it is rejected here.
    /// </summary>
    public static bool TryResolveActor(SimulationCommandContext context, int playerId,
        out PlayerState? player, out string settlerKey, out string error)
    {
        // Assigned first so the not-ready branch can return without a key; on that branch the
        // caller sees false, a null player and an empty key.
        settlerKey = string.Empty;
        var candidate = context.Context.GetPlayerIfExists(playerId);
        if (candidate == null || !candidate.IsSpawned || !candidate.IsAlive)
        {
            player = null;
            error = "Settlement action denied: player not ready.";
            return false;
        }
        // The player is set before key resolution, so when identity binding fails the caller still
        // gets the player together with false.
        player = candidate;
        if (!context.Context.Settlements.TryResolveSettlerKey(playerId, out settlerKey))
        {
            error = "Settlement action denied: no durable identity bound " +
                    "(anonymous sessions cannot own settlements).";
            return false;
        }
        // The error is null only when true is returned. Callers pass it to Reject only on the
        // false path.
        error = null;
        return true;
    }

    /// <summary>
    /// All settlement rejections share the SettlementActionRejected reason and the Building message
    /// type; only the text differs.
    /// </summary>
    public static void Reject(SimulationCommandContext context, int playerId, string message)
        => context.NotifyRejected(
            playerId,
            CommandRejectionReason.SettlementActionRejected,
            message,
            GameMessageType.Building);


    /// <summary>
    /// Audit events carry world age, which the settlement service derives from the current tick,
    /// rather than the raw tick.
    /// </summary>
    public static void RaiseAudit(SimulationCommandContext context, int settlementId,
        SettlementAuditAction action, string actorKey, string? targetKey, string? detail)
    {
        var settlements = context.Context.Settlements;
        settlements.RaiseAudit(new SettlementAuditEvent(settlementId,
            settlements.WorldAgeTicks(context.CurrentTick), actorKey, action, targetKey, detail));
    }

    /// <summary>
    /// Without a chat system nothing is emitted. A player that cannot be found falls back to arena
    /// 0.
    /// </summary>
    public static void EmitSystem(ChatSystem? chatSystem, SimulationCommandContext context, int playerId, string message)
    {
        if (chatSystem == null)
            return;
        var player = context.Context.GetPlayerIfExists(playerId);
        chatSystem.EmitSystemMessage(player?.ArenaIndex ?? 0, message);
    }

    // ------------------------------------------------------------------
    // Gate open/closed
    // ------------------------------------------------------------------

    /// <summary>True when any player or agent body overlaps the gate's footprint. Closing must not trap them.</summary>
    internal static bool IsGatePassageOccupied(SimulationContext context, TowerState gate)
    {
        if (!context.GameData.TryGetBuildPiece(gate.BuildTemplateId, out var template))
            return true; // fail closed: never close a gate we cannot resolve
        // With multiple arenas the gate's own arena grid is used, otherwise the single navigation
        // grid. The grid only supplies a cell size for the box, defaulting to 1 when absent.
        var grid = context.MultiArena != null
            ? context.GetGridForArena(gate.ArenaIndex)
            : context.NavigationGrid;
        var size = PhysicsMovementSystem.ResolveStructureBoxSize(template, gate.Rotation, grid?.CellSize ?? 1f);
        // Circle-versus-axis-aligned-box test. ex and ez are how far the point lies outside the
        // box on each axis, and zero when inside. Example: a box 4 wide centred at x = 10 with a
        // body at x = 12.5 gives ex = 2.5 − 2 = 0.5. With ez = 0 and radius 0.6, 0.25 ≤ 0.61², so
        // it overlaps. The 0.01 pad treats bodies that merely touch the box as occupying it.
        bool Overlaps(float x, float z, float radius)
        {
            float ex = MathF.Max(0f, MathF.Abs(x - gate.Position.X) - (size.X * 0.5f));
            float ez = MathF.Max(0f, MathF.Abs(z - gate.Position.Z) - (size.Z * 0.5f));
            float limit = radius + 0.01f;
            return (ex * ex) + (ez * ez) <= (limit * limit);
        }
        // Players pass Y as their horizontal second coordinate while agents pass Z; both are
        // compared with the gate's Z. Only spawned, living bodies in the gate's arena count.
        foreach (var player in context.GetAllPlayers())
        {
            if (player.IsSpawned && player.IsAlive && player.ArenaIndex == gate.ArenaIndex
                && Overlaps(player.X, player.Y, player.Radius))
                return true;
        }
        foreach (var agent in context.GetAllAgents())
        {
            if (agent.IsSpawned && agent.IsAlive && agent.ArenaIndex == gate.ArenaIndex
                && Overlaps(agent.X, agent.Z, agent.Radius))
                return true;
        }
        return false;
    }

    /// <summary>Applies the gate cell convention: Open passes FreeSpace, Closed re-arms BlockedTight.</summary>
    public static void ApplyGateNavigation(SimulationCommandContext context, TowerState gate)
    {
        // The grid is looked up from the gate's position. If none resolves, no cell changes and
        // the build environment is not marked dirty.
        if (!context.Context.TryResolveArenaGrid(gate.Position.X, gate.Position.Z, out _, out var grid) || grid == null)
            return;
        // Only cells in the expected prior state flip: opening turns BlockedTight into FreeSpace,
        // and closing turns FreeSpace back into BlockedTight. Cells in any other state are left as
        // they are.
        if (gate.GateOpen)
        {
            foreach (var cell in gate.BlockedCells)
            {
                if (grid.GetCell(cell.X, cell.Z) == CellState.BlockedTight)
                    grid.SetCell(cell.X, cell.Z, CellState.FreeSpace);
            }
        }
        else
        {
            foreach (var cell in gate.BlockedCells)
            {
                if (grid.GetCell(cell.X, cell.Z) == CellState.FreeSpace)
                    grid.SetCell(cell.X, cell.Z, CellState.BlockedTight);
            }
        }
        // Runs whenever a grid was found, even if no cell actually changed, so every toggle
        // reaching here forces a build environment refresh.
        context.Context.MarkBuildEnvironmentDirty("settlementGate");
    }
}

/// <summary>
/// Founds a claimed settlement. The server re-validates the claim; the client's preview is never authority.
/// </summary>
internal sealed class SettlementFoundInputCommandHandler : ISimulationCommandHandler<SettlementFoundInputCommand>
{
    /// <summary>
    /// The wallet is mandatory and the constructor throws without it. Chat is optional and only
    /// announces a successful founding.
    /// </summary>
    private readonly IWalletService _wallet;
    private readonly ChatSystem? _chatSystem;

    public SettlementFoundInputCommandHandler(IWalletService wallet, ChatSystem? chatSystem)
    {
        _wallet = wallet ?? throw new ArgumentNullException(nameof(wallet));
        _chatSystem = chatSystem;
    }

    public void Apply(SettlementFoundInputCommand command, SimulationCommandContext context)
    {
        if (!SettlementCommandSupport.TryResolveActor(context, command.PlayerId,
            out var player, out var settler, out var actorError))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, actorError);
            return;
        }
        // Length is checked after trimming, so padding does not count. For example, "  ab  " trims
        // to 2 characters and is rejected, while a 24-character name with extra spaces passes.
        var name = command.Name.Trim();
        if (name.Length is < 3 or > 24)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                "Settlement names are 3-24 characters.");
            return;
        }
        var service = context.Context.Settlements;
        // Only Available continues. The two Home and charter cases print the existing settlement's
        // name and rely on the service supplying it. Any unrecognised value throws instead of
        // letting founding proceed.
        switch (service.ResolveFoundingEligibility(settler, out var existing))
        {
            case SettlementFoundingEligibility.Available:
                break;
            case SettlementFoundingEligibility.AmbiguousMembership:
                SettlementCommandSupport.Reject(context, command.PlayerId,
                    "Your Home membership is ambiguous and must be repaired before founding a settlement.");
                return;
            case SettlementFoundingEligibility.AlreadyHasHome:
                SettlementCommandSupport.Reject(context, command.PlayerId,
                    "You already belong to '" + existing!.Name + "' as your Home.");
                return;
            case SettlementFoundingEligibility.ExistingFounderCharter:
                SettlementCommandSupport.Reject(context, command.PlayerId,
                    "You already founded '" + existing!.Name + "'.");
                return;
            default:
                throw new InvalidOperationException("Unknown settlement founding eligibility.");
        }
        // Resolve the founder's arena authoritatively.
        if (!context.Context.TryResolveArenaGrid(player!.X, player.Y, out var arena, out var grid) || grid == null || arena != player.ArenaIndex)
        {
            // Rejects when no grid resolves at the player's position or the resolved arena differs
            // from the player's recorded arena.
            SettlementCommandSupport.Reject(context, command.PlayerId, "No buildable ground here.");
            return;
        }
        // The player's own cell becomes the anchor. It must lie inside a catalog region and is
        // stored on the charter.
        var (anchorGridX, anchorGridZ) = grid.WorldToGrid(player.X, player.Y);
        // The area is a fixed map region; founding is only allowed inside it.
        if (!SettlementAreaCatalog.TryFindArea(arena, anchorGridX, anchorGridZ, out _))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                "Settlements cannot be founded in this region.");
            return;
        }
        // The claim: own build pieces around the anchor, no foreign ones.
        var structuresInArea = new List<TowerState>();
        // structuresInArea collects every owned, in-range, living piece, including other players'
        // pieces and the founder's already-settled ones. ownedInArea counts only the founder's
        // unsettled pieces.
        int ownedInArea = 0;
        foreach (var tower in context.Context.GetAllTowers())
        {
            if (!(tower.IsSpawned && tower.IsAlive) || tower.ArenaIndex != arena)
                continue;
            float dx = tower.Position.X - player.X;
            float dz = tower.Position.Z - player.Y;
            // A circle of 24 world units around the player, compared as squared distance to avoid
            // a square root.
            if ((dx * dx) + (dz * dz) > 24f * 24f)
                continue;
            if (tower.OwnerPlayerId == 0)
                continue; // neutral pieces (a pre-built world structure) belong to no one and are not claimable
            structuresInArea.Add(tower);
            if (tower.OwnerPlayerId == command.PlayerId && tower.SettlementId == 0)
                ownedInArea++;
        }
        // The claim has two stages: an absolute minimum of eligible pieces, then a majority of all
        // owned construction in range.
        if (ownedInArea < SettlementCommandSupport.MinOwnedPiecesForFounding)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                $"A claim needs at least {SettlementCommandSupport.MinOwnedPiecesForFounding} of your own build pieces here.");
            return;
        }
        // Example: 10 owned pieces in range, of which 5 are the founder's unsettled ones, gives 5
        // < 6 and is rejected; 6 of 10 passes. The founder's already-settled pieces count toward
        // the total but not toward ownedInArea.
        if (ownedInArea < structuresInArea.Count * 0.6f)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                "You must own most of the surrounding construction to claim it.");
            return;
        }
        // Enclosure: the footprint analysis says the founder encloses at least one open interior region.
        var beforeFounding = context.Context.RefreshBuildEnvironment();
        var enclosureTowerIds = new HashSet<int>();
        foreach (var structure in beforeFounding.Structures)
        {
            if (structure.Kind is BuildStructureEnvironmentKind.FloorEnclosure or BuildStructureEnvironmentKind.DoorEnclosure)
                enclosureTowerIds.Add(structure.TowerId);
        }
        bool enclosed = structuresInArea.Any(t => t.OwnerPlayerId == command.PlayerId && t.SettlementId == 0
                                               && enclosureTowerIds.Contains(t.TowerId));
        if (!enclosed)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                "A claim needs an enclosure — walls that actually enclose ground.");
            return;
        }
        int ownedGateCount = structuresInArea.Count(t => t.OwnerPlayerId == command.PlayerId && t.SettlementId == 0
                                                      && t.BuildPieceKind == BuildPieceKind.Gate);
        // More than 1024 eligible gates in the claim rejects founding unless the placement
        // privilege policy lets this player ignore quotas.
        if (ownedGateCount > 1024
            && !BuildPlacementPrivilegePolicy.CanIgnoreQuota(player.StaffRole, player.IsHostOperator))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, SettlementTuning.GateLimitReachedMessage);
            return;
        }
        int cost = SettlementSystem.FoundingCostGold;
        // A precheck for a clear message; the wallet debit below is what actually charges the
        // player.
        if (player.Money < cost)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, $"Founding a settlement costs {cost} gold.");
            return;
        }
        // Order matters here. The id is allocated and the charter added before the debit, so no
        // gold is taken when identity fails. A failed debit removes the charter again. Towers are
        // stamped only after payment, so every rejection leaves them unsettled.
        if (!service.TryAllocateSettlementId(out int settlementId))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                "Settlement identity space is exhausted.");
            return;
        }
        var charter = new SettlementCharter(
            settlementId: settlementId,
            name: name,
            founderKey: settler,
            foundedAtWorldAge: service.WorldAgeTicks(context.CurrentTick),
            founderDisplayName: player.DisplayName)
        {
            ArenaIndex = arena,
            AnchorGridX = anchorGridX,
            AnchorGridZ = anchorGridZ
        };
        if (!service.AddCharter(charter))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                "Settlement identity conflict. Try founding again.");
            return;
        }
        if (!_wallet.TryDebit(player, cost, WalletTransactionReason.SettlementFounding, settlementId, context.CurrentTick))
        {
            service.RemoveCharter(settlementId);
            SettlementCommandSupport.Reject(context, command.PlayerId, $"Founding a settlement costs {cost} gold.");
            return;
        }
        // Stamps every eligible founder piece in the claim radius, not only the pieces that formed
        // the enclosure.
        foreach (var tower in structuresInArea)
        {
            if (tower.OwnerPlayerId == command.PlayerId && tower.SettlementId == 0)
                tower.SettlementId = settlementId;
        }
        SettlementCommandSupport.EmitSystem(_chatSystem, context, command.PlayerId,
            "The settlement of " + name + " has been founded.");
        SettlementCommandSupport.RaiseAudit(context, settlementId, SettlementAuditAction.Founded, settler, null,
            $"'{name}' arena {arena}");
    }
}

internal sealed class SettlementSetRoleInputCommandHandler : ISimulationCommandHandler<SettlementSetRoleInputCommand>
{
    public void Apply(SettlementSetRoleInputCommand command, SimulationCommandContext context)
    {
        if (!SettlementCommandSupport.TryResolveActor(context, command.PlayerId,
            out var actorPlayer, out var actorKey, out var actorError))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, actorError);
            return;
        }
        if (!context.Context.Settlements.TryGetCharter(command.SettlementId, out var charter))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "No such settlement.");
            return;
        }
        // The actor's role comes from the charter and must grant ManageMembers. An actor the
        // charter does not list can still pass if its resolved role grants that permission.
        var actorRole = charter.ResolveRole(actorKey);
        if (!SettlementRoleGrants.Grants(actorRole, SettlementPermissions.ManageMembers))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "Your charter role cannot manage members.");
            return;
        }
        var targetKey = command.TargetSettlerKey.Trim();
        // An empty key and the founder's key get the same rejection; the founder comparison is
        // exact and case-sensitive.
        if (targetKey.Length == 0 || string.Equals(targetKey, charter.FounderKey, StringComparison.Ordinal))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "The founder's ownership cannot be changed.");
            return;
        }
        // The 64-character cap applies to the trimmed key.
        if (targetKey.Length > 64)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "That member key is not valid.");
            return;
        }
        // The raw value is cast without checking. Enum.IsDefined then rejects values outside the
        // enum, and Owner can never be granted through this command.
        var requestedRole = (SettlementRole)command.Role;
        if (requestedRole == SettlementRole.Owner || !Enum.IsDefined(requestedRole))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "That role cannot be granted.");
            return;
        }
        // Any role holding ManageMembers may grant other roles, but only the Owner may create a
        // CoOwner.
        if (requestedRole == SettlementRole.CoOwner && actorRole != SettlementRole.Owner)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "Only the owner can grant co-ownership.");
            return;
        }
        // Read before the membership check but used only after it. Roles are granted only to keys
        // already present in the member list, which acceptance of an invitation creates.
        var targetCurrentRole = charter.ResolveRole(targetKey);
        bool explicitMember = charter.Members.ContainsKey(targetKey);
        if (!explicitMember)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                "Invite that settler and wait for acceptance before assigning a role.");
            return;
        }
        // This check and the lock check compare roles numerically, treating a higher enum value as
        // a higher rank. A Guest cannot be lifted to Resident or above here.
        if (targetCurrentRole == SettlementRole.Guest && requestedRole >= SettlementRole.Resident)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                "A Guest must accept a Resident invitation before this settlement can become their Home.");
            return;
        }
        // While operations are locked, only keeping the same role or demoting passes.
        if (charter.OperationsLocked && requestedRole > targetCurrentRole)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                "The settlement is abandoned — settle its upkeep before granting or promoting members.");
            return;
        }
        // Choosing Visitor deletes the member entry rather than storing a Visitor role.
        if (requestedRole == SettlementRole.Visitor)
            charter.RemoveMember(targetKey);
        else
            charter.SetMember(targetKey, requestedRole);
        // The audit detail is the requested role's name, so removals are logged as Visitor.
        SettlementCommandSupport.RaiseAudit(context, charter.SettlementId, SettlementAuditAction.RoleChanged,
            actorKey, targetKey, requestedRole.ToString());
    }
}

internal sealed class SettlementMembershipInputCommandHandler
    : ISimulationCommandHandler<SettlementMembershipInputCommand>
{
    public void Apply(SettlementMembershipInputCommand command, SimulationCommandContext context)
    {
        if (!SettlementCommandSupport.TryResolveActor(context, command.PlayerId,
            out var actorPlayer, out var actorKey, out var actorError))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, actorError);
            return;
        }

        // Validates the payload shape per action. Invite needs a positive target and an entry role
        // of Resident or Guest. Accept and Decline need target 0 and entry role Visitor. Any other
        // action fails this check.
        bool payload = command.Action switch
        {
            SettlementMembershipAction.Invite =>
                command.TargetPlayerId > 0 &&
                command.EntryRole is SettlementRole.Resident or SettlementRole.Guest,
            SettlementMembershipAction.Accept or SettlementMembershipAction.Decline =>
                command.TargetPlayerId == 0 && command.EntryRole == SettlementRole.Visitor,
            _ => false
        };
        if (!payload)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                "Invalid settlement membership action payload.");
            return;
        }
        var service = context.Context.Settlements;
        switch (command.Action)
        {
            case SettlementMembershipAction.Invite:
                // The target must exist, be spawned and have a durable key; unlike the actor, the
                // target does not have to be alive.
                var target = context.Context.GetPlayerIfExists(command.TargetPlayerId);
                if (target == null || !target.IsSpawned || !service.TryResolveSettlerKey(command.TargetPlayerId, out var targetKey))
                {
                    SettlementCommandSupport.Reject(context, command.PlayerId, "That settler is not online and ready.");
                    return;
                }
                // The service performs the settlement and permission checks; its error text is
                // forwarded, with a fallback when it gives none.
                if (!service.TryInviteMember(command.SettlementId, actorKey, command.PlayerId, targetKey,
                    command.TargetPlayerId, command.EntryRole, context.CurrentTick, out var inviteError))
                {
                    SettlementCommandSupport.Reject(context, command.PlayerId,
                        inviteError ?? "Settlement invitation failed.");
                    return;
                }
                context.NotifyPlayer(command.PlayerId, $"Invitation sent for {command.EntryRole} membership.", default(GameMessageType));
                return;
            case SettlementMembershipAction.Accept:
                // actorPlayer is non-null because actor resolution succeeded, and its display name
                // is handed to the service.
                if (!service.TryAcceptInvitation(command.SettlementId, actorKey, command.PlayerId, context.CurrentTick,
                    out var inviterKey, out var acceptedRole, out var acceptError, actorPlayer!.DisplayName))
                {
                    SettlementCommandSupport.Reject(context, command.PlayerId,
                        acceptError ?? "Settlement invitation acceptance failed.");
                    return;
                }
                // The audit records the inviter as the actor and the accepting player as the
                // target.
                SettlementCommandSupport.RaiseAudit(context, command.SettlementId, SettlementAuditAction.RoleChanged,
                    inviterKey, actorKey, $"accepted {acceptedRole} invitation");
                // Resident acceptance makes this settlement the player's Home; any other accepted
                // role gets the Guest message.
                context.NotifyPlayer(command.PlayerId, acceptedRole == SettlementRole.Resident
                    ? "This settlement is now your Home."
                    : "You joined this settlement as a Guest.", default(GameMessageType));
                return;
            case SettlementMembershipAction.Decline:
                // A decline raises no audit event, only a rejection or a confirmation to the
                // player.
                bool declined = service.TryDeclineInvitation(command.SettlementId, actorKey, command.PlayerId,
                    context.CurrentTick);
                if (!declined)
                {
                    SettlementCommandSupport.Reject(context, command.PlayerId,
                        "Invitation not found or expired.");
                    return;
                }
                context.NotifyPlayer(command.PlayerId, "Settlement invitation declined.", default(GameMessageType));
                return;
        }
        SettlementCommandSupport.Reject(context, command.PlayerId, "Unknown settlement membership action.");
    }
}

internal sealed class SettlementGateSetOpenInputCommandHandler : ISimulationCommandHandler<SettlementGateSetOpenInputCommand>
{
    public void Apply(SettlementGateSetOpenInputCommand command, SimulationCommandContext context)
    {
        if (!SettlementCommandSupport.TryResolveActor(context, command.PlayerId,
            out var player, out var settler, out var actorError))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, actorError);
            return;
        }
        TowerState? gate = null;
        // Takes the first spawned tower with the matching structure id, whether or not it is
        // alive; its kind is checked afterward.
        foreach (var tower in context.Context.GetAllTowers())
        {
            if (tower.StructureId == command.StructureId && tower.IsSpawned)
            {
                gate = tower;
                break;
            }
        }
        if (gate == null || gate.BuildPieceKind != BuildPieceKind.Gate)
        {
            SettlementCommandSupport.Reject(context, command.PlayerId, "That is not a settlement gate.");
            return;
        }
        // Authority: an unsettled gate answers to its owner; a settlement gate follows the charter roles.
        if (gate.SettlementId == 0)
        {
            // Exact, case-sensitive comparison of the gate's owner key with the actor's durable
            // key, not the player id.
            if (!string.Equals(gate.OwnerSettlerKey, settler, StringComparison.Ordinal))
            {
                SettlementCommandSupport.Reject(context, command.PlayerId, "Only the owner can operate this gate.");
                return;
            }
        }
        else
        {
            if (!context.Context.Settlements.TryGetCharter(gate.SettlementId, out var charter))
            {
                SettlementCommandSupport.Reject(context, command.PlayerId, "That gate's settlement no longer exists.");
                return;
            }
            // A locked settlement refuses both opening and closing, leaving the gate in whatever
            // state it already has.
            if (charter.OperationsLocked)
            {
                SettlementCommandSupport.Reject(context, command.PlayerId,
                    "The settlement is abandoned — its gates stay open until upkeep is settled.");
                return;
            }
            if (!SettlementRoleGrants.Grants(charter.ResolveRole(settler), SettlementPermissions.OperateGates))
            {
                SettlementCommandSupport.Reject(context, command.PlayerId,
                    "Your charter role cannot operate the gates of " + charter.Name + ".");
                return;
            }
        }
        // A request for the gate's current state returns silently: no navigation update and no
        // notification.
        if (gate.GateOpen == command.Open)
            return;
        // Only closing checks occupancy; opening always proceeds.
        if (!command.Open && SettlementCommandSupport.IsGatePassageOccupied(context.Context, gate))
        {
            SettlementCommandSupport.Reject(context, command.PlayerId,
                "The gate cannot close while its passage is occupied.");
            return;
        }
        // Must be set before the navigation update, which reads GateOpen to decide which way the
        // cells flip.
        gate.GateOpen = command.Open;
        SettlementCommandSupport.ApplyGateNavigation(context, gate);
        context.NotifyPlayer(command.PlayerId,
            command.Open ? "Gate set to Open. It will stay open until changed." : "Gate set to Closed. It will stay closed until changed.",
            GameMessageType.System);
    }
}
