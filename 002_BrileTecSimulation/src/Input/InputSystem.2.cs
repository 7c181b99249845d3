/*
 * Turns queued player, staff and bot commands into changes to the shared simulation state, once
 * per tick. Update first rechecks each player's open NPC, shop or crafting context. It then drains
 * the commands due at the current tick, offers each one to a command registry built on first use,
 * and sends anything the registry does not take to the type switch of direct handlers. Last, it
 * fires airborne plunges that were queued until the jump apex. Other systems arrive through
 * setters and may be null, and rejections reach players as game messages that are rate-limited per
 * player and reason. Build commands check everything against a cloned inventory before they touch
 * materials, grid cells or structure ids, and a server reset is only flagged here until
 * ConsumePendingFullReset is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using BrileTec.Shared.AI;
using BrileTec.Shared.Commands;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Building;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Economy;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Movement;
using BrileTec.Simulation.Npcs;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Skills;
using BrileTec.Simulation.Social;
using BrileTec.Simulation.Scenario;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Trade;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.World;
using BrileTec.Shared.Settlement;
using BrileTec.Shared.Diplomacy;
using CombatCore.Animation;
using CombatCore.Attacks;
using CombatCore.Skills;
using BrileTec.Shared.Extensibility;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Each handler reads and writes the player, agent, tower and settlement state held by the
/// simulation context. The injected systems carry out the actual combat, skill, chat and wave work.
/// </summary>
public class InputSystem
{
    /// <summary>
    /// Shared simulation state. Every handler reads players, agents, towers, grids, settlements and
    /// the current tick through this field.
    /// </summary>
    private readonly SimulationContext _context;
    /// <summary>
    /// Optional collaborators, each assigned by its own setter. The direct handlers test for null
    /// before use: a missing system either makes the command a no-op or produces a rejection
    /// message.
    /// </summary>
    private WaveSystem? _waveSystem;
    private TeleportSystem? _teleportSystem;
    private AttackSystem? _attackSystem;
    private DamageSystem? _damageSystem;
    private RespawnSystem? _respawnSystem;
    private SkillSystem? _skillSystem;
    private StatsSystem? _statsSystem;
    private EquipmentSystem? _equipmentSystem;
    private NpcSystem? _npcSystem;
    private ShopSystem? _shopSystem;
    private QuestSystem? _questSystem;
    private CraftingSystem? _craftingSystem;
    private CompanionSpawnSystem? _companionSpawnSystem;
    private ChatSystem? _chatSystem;
    private DecisionPointSystem? _decisionPointSystem;
    private ProgressionSystem? _progressionSystem;
    private AISystem? _aiSystem;
    private TradeSystem? _tradeSystem;
    private MarketSystem? _marketSystem;
    /// <summary>
    /// Reusable list filled by ReadPlayers. FindUniqueSpawnedPlayerByName,
    /// ProcessPendingApexPlunges and ValidateInteractionContexts all read into it before iterating,
    /// so no caller may keep its contents across another of these calls.
    /// </summary>
    private readonly List<PlayerState> _playerReadBuffer = new();
    /// <summary>
    /// Reusable tower list. The cap count, the existing-tower snapshot and the gate-limit count
    /// each re-read it, so its contents reflect only the most recent ReadTowers call.
    /// </summary>
    private readonly List<TowerState> _towerReadBuffer = new();
    /// <summary>
    /// Receives the planned cells of a wall line; it is cleared before every plan.
    /// </summary>
    private readonly List<BuildLineCell> _buildLineCellBuffer = new();
    /// <summary>
    /// When the constructor gets no inventory system, this holds a private instance that is used
    /// only by this class and its registry handlers.
    /// </summary>
    private readonly InventorySystem _inventorySystem;
    private readonly IWalletService _walletService;
    /// <summary>
    /// Built by EnsureCommandRegistry when the first command arrives, then reused for the rest of
    /// the object's life.
    /// </summary>
    private SimulationCommandRegistry? _commandRegistry;
    /// <summary>
    /// The NotifyCommandRejected delegate is cached so that each command context reuses one
    /// delegate instance instead of allocating a new one.
    /// </summary>
    private Action<int, CommandRejectionReason, string, GameMessageType>? _rejectFeedback;
    /// <summary>
    /// Length of the window, in ticks, during which a repeated rejection with the same reason for
    /// the same player shows no new message.
    /// </summary>
    private const int RejectionMessageCooldownTicks = 75;
    /// <summary>
    /// Tick of the last rejection message actually shown, keyed by player and reason. Different
    /// reasons for one player are throttled separately.
    /// </summary>
    private readonly Dictionary<(int, CommandRejectionReason), int> _lastRejectionMessageTick = new();

    /// <summary>Divisor applied to a piece's build time when fast build is requested.</summary>
    private const int AdminBuildSpeedDivisor = 15;

    /// <summary>
    /// Raised while the reset command is being processed, before the reset itself runs. Subscribers
    /// see only the request.
    /// </summary>
    public event Action? ResetRequested;

    /// <summary>
    /// Set by a reset command and cleared by ConsumePendingFullReset. It stays true across ticks
    /// until something consumes it.
    /// </summary>
    private bool _pendingFullReset;

    public int Priority => 0;

    /// <summary>
    /// The context and wallet service are required and throw on null. A missing inventory system is
    /// replaced with a new one.
    /// </summary>
    public InputSystem(SimulationContext context, IWalletService walletService, InventorySystem? inventorySystem = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _inventorySystem = inventorySystem ?? new InventorySystem();
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
    }

    /// <summary>
    /// These setters must run before the first command is processed. EnsureCommandRegistry passes
    /// the field values it finds at that moment to its handlers, so a system assigned later reaches
    /// only the direct handlers in the switch, and the settlement repair handler's damage system
    /// lookup.
    /// </summary>
    public void SetWaveSystem(WaveSystem waveSystem)
    {
        _waveSystem = waveSystem;
    }

    public void SetTeleportSystem(TeleportSystem teleportSystem)
    {
        _teleportSystem = teleportSystem;
    }

    public void SetAttackSystem(AttackSystem attackSystem)
    {
        _attackSystem = attackSystem;
    }

    public void SetDamageSystem(DamageSystem damageSystem)
    {
        _damageSystem = damageSystem;
    }

    public void SetRespawnSystem(RespawnSystem respawnSystem)
    {
        _respawnSystem = respawnSystem;
    }

    public void SetSkillSystem(SkillSystem skillSystem)
    {
        _skillSystem = skillSystem;
    }

    public void SetStatsSystem(StatsSystem statsSystem)
    {
        _statsSystem = statsSystem;
    }

    public void SetEquipmentSystem(EquipmentSystem equipmentSystem)
    {
        _equipmentSystem = equipmentSystem;
    }

    public void SetNpcSystem(NpcSystem npcSystem)
    {
        _npcSystem = npcSystem;
    }

    public void SetShopSystem(ShopSystem shopSystem)
    {
        _shopSystem = shopSystem;
    }

    public void SetQuestSystem(QuestSystem questSystem)
    {
        _questSystem = questSystem;
    }

    public void SetCraftingSystem(CraftingSystem craftingSystem)
    {
        _craftingSystem = craftingSystem;
    }

    /// <summary>
    /// The persistent companion spawn handler is registered only if this system is already set when
    /// the registry is built.
    /// </summary>
    public void SetCompanionSpawnSystem(CompanionSpawnSystem companionSpawnSystem)
    {
        _companionSpawnSystem = companionSpawnSystem;
    }

    public void SetChatSystem(ChatSystem chatSystem)
    {
        _chatSystem = chatSystem;
    }

    public void SetDecisionPointSystem(DecisionPointSystem decisionPointSystem)
    {
        _decisionPointSystem = decisionPointSystem;
    }

    public void SetProgressionSystem(ProgressionSystem progressionSystem)
    {
        _progressionSystem = progressionSystem;
    }

    /// <summary>
    /// The trade system is also handed to the inventory, equip and use-item handlers when the
    /// registry is built.
    /// </summary>
    public void SetTradeSystem(TradeSystem tradeSystem)
    {
        _tradeSystem = tradeSystem;
    }

    public void SetMarketSystem(MarketSystem marketSystem)
    {
        _marketSystem = marketSystem;
    }

    /// <summary>
    /// Interaction contexts are validated before any command runs, so commands this tick see closed
    /// shops and NPC dialogs as closed. Pending plunges are checked after the commands, so a plunge
    /// queued this tick is also tested against the apex window this tick.
    /// </summary>
    public void Update(SimulationGameTime gameTime)
    {
        ValidateInteractionContexts();
        // Only commands due at or before the current tick come out here. Later ones stay queued in
        // the router.
        var queuedCommands = _context.InputRouter.DequeueDue(_context.CurrentTick);
        foreach (var command in queuedCommands)
        {
            ProcessCommand(command);
        }

        ProcessPendingApexPlunges();
    }

    /// <summary>
    /// The registry gets the first chance at every command. When TryApply reports success, the
    /// switch is skipped, so a command type handled by both paths only ever runs its registry
    /// handler.
    /// </summary>
    private void ProcessCommand(ICommand command)
    {
        // A fresh command context is created for each command. It carries the cached rejection
        // delegate and NotifyPlayer.
        if (EnsureCommandRegistry().TryApply(command, CreateCommandContext()))
            return;

        // A command of any type not listed here, and not taken by the registry, is dropped without
        // feedback.
        switch (command)
        {
            case MoveCommand move:
                ProcessMoveCommand(move);
                break;
            case MeleeAttackCommand attack:
                ProcessMeleeAttackCommand(attack);
                break;
            case MeleeAttackModifierCommand modCmd:
                ProcessMeleeAttackModifierCommand(modCmd);
                break;
            case PlaceTowerCommand place:
                ProcessPlaceTowerCommand(place);
                break;
            case PlaceBuildLineCommand line:
                ProcessPlaceBuildLineCommand(line);
                break;
            case DemolishTowerCommand demolish:
                ProcessDemolishTowerCommand(demolish);
                break;
            case ResetServerCommand reset:
                ProcessResetServerCommand(reset);
                break;
            case ArenaConfigProposeInputCommand arenaConfigPropose:
                ProcessArenaConfigProposeCommand(arenaConfigPropose);
                break;
            case ArenaConfigVoteInputCommand arenaConfigVote:
                ProcessArenaConfigVoteCommand(arenaConfigVote);
                break;
            case ArenaConfigStaffActionInputCommand arenaConfigStaffAction:
                ProcessArenaConfigStaffActionCommand(arenaConfigStaffAction);
                break;
            case RespawnCommand respawn:
                ProcessRespawnCommand(respawn);
                break;
            case CastSkillInputCommand cast:
                ProcessCastSkillCommand(cast);
                break;
            case GodModeInputCommand godModeInput:
                ProcessGodModeCommand(godModeInput);
                break;
            case AdminVisionInputCommand adminVisionInput:
                ProcessAdminVisionCommand(adminVisionInput);
                break;
            case RangedReleaseCommand release:
                ProcessRangedReleaseCommand(release);
                break;
            case ChatMessageInputCommand chatInput:
                ProcessChatMessageCommand(chatInput);
                break;
            case CompanionSpawnInputCommand companionInput:
                ProcessCompanionSpawnCommand(companionInput);
                break;
            case CompanionDespawnInputCommand companionDespawn:
                ProcessCompanionDespawnCommand(companionDespawn);
                break;
            case CompanionControlInputCommand companionControl:
                ProcessCompanionControlCommand(companionControl);
                break;
            case SquadOrderInputCommand squadOrder:
                ProcessSquadOrderCommand(squadOrder);
                break;
            case AgentChatInputCommand agentChat:
                ProcessAgentChatCommand(agentChat);
                break;
            case SetDiplomacyInputCommand diplomacyInput:
                ProcessSetDiplomacyCommand(diplomacyInput);
                break;
            case SelectTargetInputCommand selectTarget:
                ProcessSelectTargetCommand(selectTarget);
                break;
            case AgentControlCommand agentControl:
                ProcessAgentControlCommand(agentControl);
                break;
            case SetSquadDoctrineCommand squadDoctrine:
                ProcessSetSquadDoctrineCommand(squadDoctrine);
                break;
            case BotSpawnInputCommand botSpawnInput:
                ProcessBotSpawnCommand(botSpawnInput);
                break;
            case BotDespawnInputCommand botDespawnInput:
                ProcessBotDespawnCommand(botDespawnInput);
                break;
            case FleetBotSpawnInputCommand fleetBotSpawnInput:
                ProcessFleetBotSpawnCommand(fleetBotSpawnInput);
                break;
            case FleetBotChatInputCommand fleetBotChatInput:
                ProcessFleetBotChatCommand(fleetBotChatInput);
                break;
        }
    }

    /// <summary>
    /// Built once. Each handler receives the system references current at that moment, which fixes
    /// its dependencies for the lifetime of this InputSystem.
    /// </summary>
    private SimulationCommandRegistry EnsureCommandRegistry()
    {
        if (_commandRegistry is not null)
            return _commandRegistry;

        var registry = new SimulationCommandRegistry();
        registry.Register(new TeleportCommandHandler(_teleportSystem));
        registry.Register(new SpawnCreatureCommandHandler());
        registry.Register(new SetAgentMoraleCommandHandler());
        registry.Register(new SetDiplomacyRelationCommandHandler());
        registry.Register(new BindSettlerIdentityCommandHandler());
        registry.Register(new UnbindSettlerIdentityCommandHandler());
        registry.Register(new WorldPropertyRestoreCommandHandler());
        registry.Register(new SettlementRestoreCommandHandler());
        // Without a companion spawn system this command type has no registry handler and falls
        // through to the switch, where no case matches it.
        if (_companionSpawnSystem is not null)
            registry.Register(new PersistentCompanionSpawnInputCommandHandler(_companionSpawnSystem));
        registry.Register(new StartWaveCommandHandler(_waveSystem));
        registry.Register(new ResetArenaWaveCommandHandler(_waveSystem));
        registry.Register(new AssignSkillSlotInputCommandHandler(_skillSystem));
        registry.Register(new AssignPassiveSkillSlotInputCommandHandler(_skillSystem));
        registry.Register(new UpgradeSkillInputCommandHandler(_skillSystem));
        registry.Register(new InventorySwapSlotsInputCommandHandler(_inventorySystem, _tradeSystem));
        registry.Register(new InventorySplitStackInputCommandHandler(_inventorySystem, _tradeSystem));
        registry.Register(new InventoryDropItemInputCommandHandler(_inventorySystem, _tradeSystem));
        registry.Register(new EquipItemInputCommandHandler(_equipmentSystem, _tradeSystem));
        registry.Register(new UnequipItemInputCommandHandler(_equipmentSystem));
        registry.Register(new UseInventoryItemInputCommandHandler(_inventorySystem, _damageSystem, _statsSystem, _tradeSystem));
        registry.Register(new NpcInteractInputCommandHandler(_npcSystem));
        registry.Register(new DialogChoiceInputCommandHandler(_decisionPointSystem));
        registry.Register(new EdgeWalkCrossInputCommandHandler(_teleportSystem));
        registry.Register(new WorldPickupClaimInputCommandHandler(_inventorySystem));
        registry.Register(new GoldClaimInputCommandHandler(_walletService));
        registry.Register(new LootTakeItemInputCommandHandler(_inventorySystem));
        registry.Register(new LootTakeAllInputCommandHandler(_inventorySystem));
        registry.Register(new ShopBuyInputCommandHandler(_shopSystem));
        registry.Register(new ShopSellInputCommandHandler(_shopSystem));
        registry.Register(new QuestAcceptInputCommandHandler(_questSystem, _waveSystem));
        registry.Register(new QuestClaimInputCommandHandler(_questSystem));
        registry.Register(new CraftRecipeInputCommandHandler(_craftingSystem));
        registry.Register(new SelectClassInputCommandHandler(_progressionSystem));
        registry.Register(new PartyInviteInputCommandHandler(_chatSystem));
        registry.Register(new PartyAcceptInputCommandHandler(_chatSystem));
        registry.Register(new PartyDeclineInputCommandHandler());
        registry.Register(new PartyLeaveInputCommandHandler(_chatSystem));
        registry.Register(new PartyKickInputCommandHandler(_chatSystem));
        registry.Register(new SettlementFoundInputCommandHandler(_walletService, _chatSystem));
        registry.Register(new SettlementSetRoleInputCommandHandler());
        registry.Register(new SettlementMembershipInputCommandHandler());
        registry.Register(new SettlementGateSetOpenInputCommandHandler());
        // The damage system is passed as a lambda, so this handler reads the field whenever it
        // runs and sees a damage system set after the registry was built.
        registry.Register(new SettlementRepairInputCommandHandler(
            _inventorySystem,
            () => _damageSystem));
        registry.Register(new SettlementDepositInputCommandHandler(_walletService));
        registry.Register(new SettlementLeaveInputCommandHandler());
        registry.Register(new SettlementDisbandInputCommandHandler(_walletService, _chatSystem));
        registry.Register(new SettlementPardonInputCommandHandler());
        registry.Register(new TradeProposeInputCommandHandler(_tradeSystem));
        registry.Register(new TradeRespondInputCommandHandler(_tradeSystem));
        registry.Register(new TradeUpdateOfferInputCommandHandler(_tradeSystem));
        registry.Register(new TradeConfirmInputCommandHandler(_tradeSystem));
        registry.Register(new TradeCancelInputCommandHandler(_tradeSystem));
        registry.Register(new MarketCreateListingInputCommandHandler(_marketSystem));
        registry.Register(new MarketBuyListingInputCommandHandler(_marketSystem));
        registry.Register(new MarketCancelListingInputCommandHandler(_marketSystem));
        registry.Register(new MarketRestoreCommandHandler(_marketSystem));
        registry.Register(new MarketDeliveryGrantInputCommandHandler(_marketSystem));

        // Cached so later calls return the same registry without registering again.
        _commandRegistry = registry;
        return registry;
    }

    /// <summary>
    /// Every registry handler gets the same rejection path as the direct handlers, so their
    /// messages share the per-player, per-reason cooldown.
    /// </summary>
    private SimulationCommandContext CreateCommandContext()
    {
        _rejectFeedback ??= NotifyCommandRejected;
        return new SimulationCommandContext(
            _context,
            _rejectFeedback,
            NotifyPlayer);
    }

    /// <summary>
    /// Unlike NotifyCommandRejected, this path has no cooldown. It drops the message when there is
    /// no wave system, when the player id is zero or negative, or when the text is blank.
    /// </summary>
    private void NotifyPlayer(int playerId, string message, GameMessageType messageType)
    {
        if (_waveSystem == null || playerId <= 0 || string.IsNullOrWhiteSpace(message))
            return;
        _waveSystem.SendGameMessage(new GameMessageEvent(
            messageType,
            message,
            2.6f,
            _context.CurrentTick,
            playerId));
    }

    /// <summary>
    /// The result is ignored here; a rejected agent control command gives no feedback.
    /// </summary>
    private void ProcessAgentControlCommand(AgentControlCommand command)
    {
        TryApplyAgentControl(command);
    }

    /// <summary>
    /// Returns false when the agent does not exist or is held by another session. For example, an
    /// override owned by "player:5" that expires at tick 120 blocks a request from "player:7" at
    /// tick 100. The same request is accepted at tick 120, because the override then counts as
    /// expired. An override with an empty owner session never blocks anyone.
    /// </summary>
    private bool TryApplyAgentControl(AgentControlCommand command)
    {
        var agent = _context.GetAgentIfExists(command.AgentEntityId);
        if (agent is null)
            return false;
        // A non-empty session and a non-expired override with a different
        // session is guest control.
        if (agent.ControlOverride is { } existing
            && existing.ExpiresAtTick > _context.CurrentTick
            && !string.IsNullOrEmpty(existing.OwnerSessionId)
            && existing.OwnerSessionId != command.Override.OwnerSessionId)
        {
            return false;
        }
        // Mode None releases control. Any other mode replaces the whole override, including its
        // owner and expiry, so a session can extend or redirect its own control.
        agent.ControlOverride = command.Override.Mode == AgentControlMode.None
            ? null
            : command.Override;
        return true;
    }

    /// <summary>
    /// Only the squad doctrine command uses the AI system.
    /// </summary>
    public void SetAiSystem(AISystem aiSystem)
    {
        _aiSystem = aiSystem;
    }

    /// <summary>
    /// Sets the doctrine for a whole arena. Nothing happens when no AI system is set.
    /// </summary>
    private void ProcessSetSquadDoctrineCommand(SetSquadDoctrineCommand command)
    {
        _aiSystem?.Squads.SetDoctrine(command.ArenaIndex, command.Doctrine);
    }

    /// <summary>
    /// Spawning and despawning are left to the companion system and are skipped without feedback
    /// when it is absent.
    /// </summary>
    private void ProcessCompanionSpawnCommand(CompanionSpawnInputCommand command)
    {
        _companionSpawnSystem?.SpawnFor(_context, command.PlayerId);
    }

    private void ProcessBotSpawnCommand(BotSpawnInputCommand command)
    {
        _companionSpawnSystem?.SpawnBot(_context, command.AdminPlayerId);
    }

    private void ProcessBotDespawnCommand(BotDespawnInputCommand command)
    {
        _companionSpawnSystem?.DespawnBot(_context, command.EntityId);
    }

    private void ProcessFleetBotSpawnCommand(FleetBotSpawnInputCommand command)
    {
        _companionSpawnSystem?.SpawnFleetBot(_context, command.AnchorPlayerId);
    }

    private void ProcessFleetBotChatCommand(FleetBotChatInputCommand command)
    {
        // Bot chat always goes out on the Say channel, and the send result is discarded.
        _chatSystem?.TrySendAgentChat(command.BotEntityId, Shared.Commands.ChatChannel.Say, command.Message, _context.CurrentTick, out _);
    }

    private void ProcessCompanionDespawnCommand(CompanionDespawnInputCommand command)
    {
        _companionSpawnSystem?.DespawnFor(_context, command.PlayerId);
    }

    /// <summary>
    /// Only a companion that is alive and spawned can be steered. A missing or dead companion gives
    /// no message.
    /// </summary>
    private void ProcessCompanionControlCommand(CompanionControlInputCommand command)
    {
        if (_companionSpawnSystem is null)
            return;
        var companion = _companionSpawnSystem.ResolveCompanionForOwner(_context, command.PlayerId);
        if (companion is null || !companion.IsAlive || !companion.IsSpawned)
            return;
        // The control duration is clamped to 1..300 ticks. A request for 0 ticks gets 1, and a
        // request for 900 gets 300.
        int duration = Math.Clamp(command.DurationTicks, 1, 300);
        // The owner session uses the "player:{id}" form that ClearOwnControlOverride compares
        // against, so the same player's later squad orders can release this override.
        var controlOverride = new AgentControlOverride(
            $"player:{command.PlayerId}",
            command.Mode,
            command.DestX,
            command.DestZ,
            command.TargetEntityId,
            _context.CurrentTick + duration);
        if (!TryApplyAgentControl(new AgentControlCommand(
                command.Tick,
                companion.EntityId,
                controlOverride,
                command.CommandId)))
        {
            // The only failure left at this point is an override held by another session, so that
            // is the message shown.
            NotifyCommandRejected(
                command.PlayerId,
                CommandRejectionReason.AgentControlRejected,
                "Companion is controlled by another session.",
                GameMessageType.Info);
        }
    }

    /// <summary>
    /// The order is saved on the player as a standing order, then applied right away to each
    /// living, spawned summoned unit or companion the player owns. Other agents are skipped.
    /// </summary>
    private void ProcessSquadOrderCommand(SquadOrderInputCommand command)
    {
        PlayerState? ordered = _context.GetPlayerIfExists(command.PlayerId);
        if (ordered != null)
            RecordSquadOrder(ordered.SquadOrders, command);
        foreach (AIAgentState agent in _context.GetAllAgents())
        {
            if (agent.OwnerPlayerId != command.PlayerId)
                continue;
            if (!agent.IsSummonedUnit && !agent.IsCompanion)
                continue;
            if (!agent.IsAlive || !agent.IsSpawned)
                continue;

            ApplySquadOrder(agent, command);
        }
    }

    /// <summary>
    /// Keeps the player's standing squad settings. MoveToPoint has no case here, so it is not
    /// stored and affects only the current agents.
    /// </summary>
    private void RecordSquadOrder(SquadCommandState orders, SquadOrderInputCommand command)
    {
        switch (command.OrderKind)
        {
            case SquadOrderKind.SetStance:
                orders.Stance = ClampSquadStance(command.Param);
                break;
            case SquadOrderKind.SetPosition:
                SquadPositionMode mode = ClampSquadPositionMode(command.Param);
                orders.PositionMode = mode;
                // Only HoldPosition updates the stored home point. Other modes keep whatever home
                // was recorded before.
                if (mode == SquadPositionMode.HoldPosition)
                {
                    orders.HomeX = command.DestX;
                    orders.HomeZ = command.DestZ;
                }

                break;
            case SquadOrderKind.TempStance:
                orders.TempStance = ClampSquadStance(command.Param);
                // The temporary stance lasts 1..6000 ticks. At tick 1000, a duration of 0 expires
                // at 1001, and a duration of 10000 expires at 7000.
                orders.TempStanceExpiryTick = _context.CurrentTick + Math.Clamp(command.DurationTicks, 1, 6000);
                break;
            // Regroup ends any temporary stance by zeroing its expiry and switches the position
            // mode to free roam.
            case SquadOrderKind.Regroup:
                orders.TempStanceExpiryTick = 0;
                orders.PositionMode = SquadPositionMode.FreeRoam;
                break;
            // RejoinRoaming ends only the temporary stance and leaves the position mode unchanged.
            case SquadOrderKind.RejoinRoaming:
                orders.TempStanceExpiryTick = 0;
                break;
        }
    }

    /// <summary>
    /// Mirrors RecordSquadOrder on one agent's own fields, and additionally handles MoveToPoint and
    /// releases this player's control overrides.
    /// </summary>
    private void ApplySquadOrder(AIAgentState agent, SquadOrderInputCommand command)
    {
        switch (command.OrderKind)
        {
            case SquadOrderKind.SetStance:
                agent.SquadStance = ClampSquadStance(command.Param);
                break;
            case SquadOrderKind.SetPosition:
                SquadPositionMode mode = ClampSquadPositionMode(command.Param);
                agent.SquadPositionMode = mode;
                if (mode == SquadPositionMode.HoldPosition)
                {
                    agent.SquadHomeX = command.DestX;
                    agent.SquadHomeZ = command.DestZ;
                }
                else if (mode == SquadPositionMode.FollowOwner)
                {
                    agent.SquadHomeX = agent.X;
                    agent.SquadHomeZ = agent.Z;
                }

                // Releases the player's own MoveTo override, so it does not keep steering the
                // agent against the new position mode.
                ClearOwnControlOverride(agent, command.PlayerId);
                break;
            // Goes through TryApplyAgentControl, so an agent held by another session is skipped
            // without notice. The override has no target entity and lasts 1..300 ticks.
            case SquadOrderKind.MoveToPoint:
                TryApplyAgentControl(new AgentControlCommand(
                    command.Tick,
                    agent.EntityId,
                    new AgentControlOverride(
                        $"player:{command.PlayerId}",
                        AgentControlMode.MoveTo,
                        command.DestX,
                        command.DestZ,
                        0,
                        _context.CurrentTick + Math.Clamp(command.DurationTicks, 1, 300)),
                    command.CommandId));
                break;
            case SquadOrderKind.TempStance:
                agent.TempSquadStance = ClampSquadStance(command.Param);
                agent.TempSquadStanceExpiryTick = _context.CurrentTick + Math.Clamp(command.DurationTicks, 1, 6000);
                break;
            case SquadOrderKind.Regroup:
                agent.TempSquadStanceExpiryTick = 0;
                agent.SquadPositionMode = SquadPositionMode.FreeRoam;
                ClearOwnControlOverride(agent, command.PlayerId);
                break;
            case SquadOrderKind.RejoinRoaming:
                agent.TempSquadStanceExpiryTick = 0;
                ClearOwnControlOverride(agent, command.PlayerId);
                break;
        }
    }

    /// <summary>
    /// Removes an override that has expired, whoever owns it, or a live one owned by
    /// "player:{playerId}". A live override held by any other session stays in place.
    /// </summary>
    private void ClearOwnControlOverride(AIAgentState agent, int playerId)
    {
        if (agent.ControlOverride is not { } controlOverride)
            return;
        if (controlOverride.ExpiresAtTick <= _context.CurrentTick
            || string.Equals(
                controlOverride.OwnerSessionId,
                $"player:{playerId}",
                StringComparison.Ordinal))
        {
            agent.ControlOverride = null;
        }
    }

    /// <summary>
    /// Any byte above Passive's value, for example 255, becomes Defensive, so the cast always lands
    /// on a declared stance.
    /// </summary>
    private static SquadStance ClampSquadStance(byte value)
        => value > (byte)SquadStance.Passive ? SquadStance.Defensive : (SquadStance)value;

    /// <summary>
    /// Any byte above HoldPosition's value becomes FreeRoam.
    /// </summary>
    private static SquadPositionMode ClampSquadPositionMode(byte value)
        => value > (byte)SquadPositionMode.HoldPosition ? SquadPositionMode.FreeRoam : (SquadPositionMode)value;

    private void ProcessChatMessageCommand(ChatMessageInputCommand command)
    {
        if (_chatSystem is null)
            return;
        // A null message is treated as empty, and leading whitespace is ignored only for the
        // prefix test. Any text starting with "/party" in any letter case, "/partyx" included,
        // goes to the party handler.
        string text = (command.Message ?? string.Empty).TrimStart();
        if (text.StartsWith("/party", StringComparison.OrdinalIgnoreCase))
        {
            HandlePartyChatCommand(command.PlayerId, text);
            return;
        }
        // Ordinary chat passes on the original, untrimmed message.
        _chatSystem.TrySendChat(command.PlayerId, command.Channel, command.Message, _context.CurrentTick, out _);
    }

    // /party command processed server side; the reply goes to the sender's arena.
    private void HandlePartyChatCommand(int playerId, string text)
    {
        // Falls back to "Player {id}" when a display name is blank.
        static string Name(PlayerState r) => string.IsNullOrWhiteSpace(r.DisplayName) ? $"Player {r.PlayerId}" : r.DisplayName;

        PlayerState? sender = _context.GetPlayerIfExists(playerId);
        // A sender who is not spawned gets no reply at all.
        if (sender is null || !sender.IsSpawned)
            return;
        int arena = sender.ArenaIndex;
        int tick = _context.CurrentTick;
        // A null separator array splits on whitespace, and empty entries are dropped. "/party
        // invite Big Bob" gives the tokens "/party", "invite", "Big" and "Bob", with sub "invite".
        string[] tok = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        // With no subcommand, sub becomes "help", which falls to the default usage reply.
        string sub = tok.Length > 1 ? tok[1].ToLowerInvariant() : "help";
        string arg = string.Empty;
        if (tok.Length > 2)
        {
            // Keeps the raw rest of the line, inner spaces included. The code finds tok[1] after
            // tok[0], then tok[2] after that, and takes everything to the end. "/party invite  Big
            // Bob " gives arg "Big  Bob" after Trim.
            int subEnd = text.IndexOf(tok[1], tok[0].Length, StringComparison.Ordinal) + tok[1].Length;
            arg = text.Substring(text.IndexOf(tok[2], subEnd, StringComparison.Ordinal)).Trim();
        }
        PartyService parties = _context.PartyService;

        string reply;
        switch (sub)
        {
            // The when guard sends an invite with a blank name to the usage case below.
            case "invite" when !string.IsNullOrWhiteSpace(arg):
                {
                    // An ambiguous name is rejected even if one of the matches would have worked,
                    // so an invite never goes to the wrong player.
                    PlayerState? target = FindUniqueSpawnedPlayerByName(arg, out bool ambiguous);
                    if (ambiguous)
                        reply = $"Multiple players are named '{arg}'. Ask one to change their name, then try again.";
                    else if (target is null)
                        reply = $"No player named '{arg}'.";
                    else
                    {
                        // When TryInvite fails without a message, the generic text is used.
                        reply = parties.TryInvite(playerId, target.PlayerId, tick, out string? inviteMessage)
                            ? $"{Name(sender)} invited {Name(target)} to the party."
                            : inviteMessage ?? "Invite failed.";
                    }
                    break;
                }
            case "invite":
                reply = "Usage: /party invite <player>";
                break;
            // Accept and decline act on the player's latest invite; no inviter name is parsed.
            case "accept":
                reply = parties.TryAcceptLatest(playerId, tick, out string message)
                    ? $"{Name(sender)} joined the party."
                    : message ?? "Accept failed.";
                break;
            case "decline":
                reply = parties.TryDeclineLatest(playerId) ? "Invite declined." : "No pending invite.";
                break;
            case "leave":
                reply = parties.TryLeave(playerId) ? $"{Name(sender)} left the party." : "You are not in a party.";
                break;
            case "kick" when !string.IsNullOrWhiteSpace(arg):
                {
                    PlayerState? target = FindUniqueSpawnedPlayerByName(arg, out bool ambiguous);
                    if (ambiguous)
                        reply = $"Multiple players are named '{arg}'. Be more specific.";
                    else if (target is null)
                        reply = $"No player named '{arg}'.";
                    else
                        reply = parties.TryKick(playerId, target.PlayerId) ? $"{Name(target)} was kicked from the party." : "Kick failed (only the leader can kick a party member).";
                    break;
                }
            case "kick":
                reply = "Usage: /party kick <player>";
                break;
            default:
                reply = "Party: /party invite <player> | accept | decline | leave | kick <player>";
                break;
        }

        // The reply is sent as a system message to the sender's whole arena, not only to the
        // sender.
        _chatSystem.EmitSystemMessage(arena, reply);
    }

    /// <summary>
    /// Resolves among spawned players only, and sets ambiguous when the name matches more than one
    /// of them.
    /// </summary>
    private PlayerState? FindUniqueSpawnedPlayerByName(string name, out bool ambiguous)
    {
        _context.ReadPlayers(_playerReadBuffer);
        return PartyTargetResolver.ResolveUniqueSpawnedByName(_playerReadBuffer, name, out ambiguous);
    }

    private void ProcessAgentChatCommand(AgentChatInputCommand command)
    {
        // Route the text command to the player's summoned companion (NPC orders).
        if (_companionSpawnSystem is null || _chatSystem is null)
            return;
        // Without a companion, the message is dropped.
        var companion = _companionSpawnSystem.ResolveCompanionForOwner(_context, command.PlayerId);
        if (companion is null)
            return;
        _chatSystem.TrySendAgentChat(companion.EntityId, command.Channel, command.Message, _context.CurrentTick, out _);
    }

    /// <summary>
    /// GetOrCreatePlayer means a move command can create the player record. Input fields are stored
    /// before the spawn check, so held run and crouch state is already current when the player
    /// spawns.
    /// </summary>
    private void ProcessMoveCommand(MoveCommand move)
    {
        PlayerState player = _context.GetOrCreatePlayer(move.PlayerId);
        player.InputX = move.DeltaX;
        player.InputY = move.DeltaY;
        player.RunRequested = move.RunHeld;
        player.CrouchRequested = move.CrouchHeld;
        player.LastInputTick = move.Tick;

        if (!player.IsSpawned)
        {
            // Only the jump is gated on spawning; the stored input above is kept.
            SimLogger.Warn($"Player {move.PlayerId} received move before spawn — ignoring input");
            return;
        }

        // The jump is started only on a tick whose command reports the button pressed, not for
        // every tick it is held.
        if (move.JumpPressed)
            PhysicsMovementSystem.TryStartJump(player);
    }

    private void ProcessMeleeAttackCommand(MeleeAttackCommand attack)
    {
        PlayerState? attacker = _context.GetPlayerIfExists(attack.PlayerId);
        if (attacker is null || !attacker.IsAlive)
            return;

        // The receipt tick and style are recorded before any block check, so they update even when
        // the attack itself is refused.
        attacker.LastAttackCommandReceivedTick = _context.CurrentTick;
        attacker.LastAttackCommandStyleIndex = (byte)attack.StyleId;

        // A blocked supershock state stops every attack path below, plunges included.
        if (attacker.SupershockCharge.IsBasicAttackBlocked(_context.CurrentTick))
            return;

        // A direction shorter than about 0.032, where the squared length is at or below 0.001,
        // falls back to (0, 1). Normalize therefore never divides by a near-zero length.
        Vector2 direction = new(attack.DirectionX, attack.DirectionZ);
        if (direction.LengthSquared() > 0.001f)
            direction = Vector2.Normalize(direction);
        else
            direction = new Vector2(0f, 1f);

        // Airborne attack: plunge at once inside the apex window, otherwise queue
        // it until the apex is reached (see ProcessPendingApexPlunges).
        if (attacker.IsAirborne && !attacker.PlungeTriggered)
        {
            // Only when all plunge gates pass does the airborne branch take over. If any gate
            // fails, the command falls through to the normal attack handling below.
            if (!attacker.StatusEffects.IsAttackBlocked()
                && _context.CurrentTick >= attacker.WeaponSwapReadyTick
                && _attackSystem is not null
                && _attackSystem.PlungeWeaponEligible(attacker))
            {
                // The steer target is recorded whether the plunge fires now or is queued.
                ApplyPlungeSteerTarget(attacker, attack);
                if (IsInApexPlungeWindow(attacker))
                {
                    BeginAirbornePlunge(attacker, direction);
                }
                else
                {
                    // The direction is stored because ProcessPendingApexPlunges fires the queued
                    // plunge later without the command.
                    attacker.LastAttackDirX = direction.X;
                    attacker.LastAttackDirY = direction.Y;
                    attacker.PlungePending = true;
                }
                return;
            }
        }

        // Keep the steer target current while the plunge is still animating.
        if (attacker.IsAirborne && attacker.PlungeTriggered && attacker.AttackPhase.ActiveAttackPreset == CombatAnimationPreset.Plunge)
            ApplyPlungeSteerTarget(attacker, attack);

        var state = attacker.AttackPhase;

        // A player who can attack starts a new swing. Otherwise the command only re-aims the
        // attack already in progress.
        if (state.CanAttack)
        {
            if (attacker.StatusEffects.IsAttackBlocked())
                return;
            if (_context.CurrentTick < attacker.WeaponSwapReadyTick)
                return;
            // Normalizing the loadout can change the stance, so the stance is tested again before
            // the branch is chosen.
            if (attacker.WeaponStance is WeaponStance.Ranged)
                _equipmentSystem?.NormalizeWeaponSwapLoadout(attacker, _context.CurrentTick);
            if (attacker.WeaponStance is WeaponStance.Ranged)
                _attackSystem?.BeginPlayerRangedAttack(attacker, direction, attack.StyleId);
            else
                _attackSystem?.BeginPlayerAttack(attacker, direction, attack.StyleId);
        }
        else
        {
            _attackSystem?.UpdatePlayerAttackAim(attacker, direction);
        }
    }

    /// <summary>
    /// Ground-plane coordinates are kept as X/Y pairs, so the command's TargetZ goes into the Y
    /// field. Without a target, any earlier steer target is kept.
    /// </summary>
    private static void ApplyPlungeSteerTarget(PlayerState p, MeleeAttackCommand attack)
    {
        if (!attack.HasTarget)
            return;
        p.HasPlungeSteerTarget = true;
        p.PlungeSteerTargetX = attack.TargetX;
        p.PlungeSteerTargetY = attack.TargetZ;
    }

    /// <summary>
    /// True when the airborne player is within PlungeApexBandFraction of the
    /// apex height and no more than PlungeApexSlackTicks past the midpoint of
    /// the jump.
    /// </summary>
    private static bool IsInApexPlungeWindow(PlayerState p)
    {
        // A zero or negative total jump length means no timed jump is running, so there is no
        // window.
        if (!p.IsAirborne || p.JumpTotalTicks <= 0)
            return false;
        if (p.JumpHeight < PlayerJumpTuning.ApexHeight * PlayerJumpTuning.PlungeApexBandFraction)
            return false;
        // Example: JumpTotalTicks 40 and JumpTicksRemaining 15 give elapsed 25. With a slack of 3
        // the limit is 40 / 2 + 3 = 23, so 25 is outside the window. Before the midpoint only the
        // height test above applies.
        int elapsed = p.JumpTotalTicks - p.JumpTicksRemaining;
        return elapsed <= p.JumpTotalTicks / 2 + PlayerJumpTuning.PlungeApexSlackTicks;
    }

    /// <summary>
    /// Starts a plunge: scales its height, descent and duration by the player's
    /// speed, begins the plunge attack and sets its phases. Used by both the
    /// immediate apex-window trigger and the queued apex-arrival fire.
    /// </summary>
    private void BeginAirbornePlunge(PlayerState attacker, Vector2 direction)
    {
        // Both flags are set first, so ProcessPendingApexPlunges skips this player from now on.
        attacker.PlungeTriggered = true;
        attacker.PlungePending = false;
        // Current horizontal speed relative to the base move speed; only the
        // excess above the base speed changes the plunge.
        float basePlayerSpeed = MathF.Max(0.1f, PlayerMovementTuning.ResolveBaseMoveSpeed());
        float rampFactor = Math.Clamp(attacker.RunRampFactor, 0f, 1f);
        // Interpolates between 1 and the full run multiplier by the ramp. With a multiplier of 1.5
        // and a ramp of 0.5 this gives 1.25.
        float runSpeedMultiplier = 1f + (PlayerRunTuning.RunSpeedMultiplier - 1f) * rampFactor;
        float playerSpeedRatio = attacker.MoveSpeed * runSpeedMultiplier / basePlayerSpeed;
        // Example: MoveSpeed 6, base 5 and run multiplier 1.25 give a ratio of 1.5 and an excess
        // of 0.5. The excess is then clamped between 0 and PlungeSpeedRefExcess, so walking slower
        // than base never raises the plunge.
        float speedExcess = Math.Clamp(playerSpeedRatio - 1f, 0f, PlayerJumpTuning.PlungeSpeedRefExcess);

        // Height, descent and total duration each shrink linearly with the excess. With a penalty
        // of 0.2 and an excess of 0.5, the height is multiplied by 0.9.
        float horizontalRangePenalty = 1f - PlayerJumpTuning.PlungeSpeedHeightPenalty * speedExcess;
        float adjustedJumpHeight = attacker.JumpHeight * horizontalRangePenalty;
        float descentSpeedFactor = 1f - PlayerJumpTuning.PlungeSpeedDropTicksPenalty * speedExcess;
        // Descent is at least one tick, however large the penalty.
        int adjustedDescentTicks = Math.Max(
            1,
            (int)MathF.Round(PlayerJumpTuning.PlungeDropTicks * descentSpeedFactor));
        // Total = apex hold + descent.
        int baseTotalTicks = PlayerJumpTuning.PlungeApexHoldTicks + PlayerJumpTuning.PlungeDropTicks;
        float totalSpeedFactor = 1f - PlayerJumpTuning.PlungeSpeedTotalDurationPenalty * speedExcess;
        int adjustedTotalTicks = Math.Max(1, (int)MathF.Round(baseTotalTicks * totalSpeedFactor));
        // The apex hold takes whatever the shortened total leaves after the descent. A base total
        // of 30 scaled by 0.9 gives 27; with 10 descent ticks the hold is 17. The hold is floored
        // at 0 when the descent is longer.
        int adjustedApexHoldTicks = Math.Max(0, adjustedTotalTicks - adjustedDescentTicks);
        attacker.BeginPlunge(adjustedDescentTicks, adjustedJumpHeight);
        attacker.PlungeApexHoldTicks = adjustedApexHoldTicks;
        // The null-forgiving operator holds because both callers check _attackSystem before
        // calling.
        _attackSystem!.BeginPlayerAttack(attacker, direction, AttackStyleId.Plunge);
        // The phase state is read after BeginPlayerAttack has set it, so the plunge overrides
        // apply on top of the new attack and are written back at the end.
        var state = attacker.AttackPhase;
        // The windup covers the apex hold plus the descent. Every phase length is at least one
        // tick.
        state.WindupTicks = Math.Max(1, adjustedApexHoldTicks + adjustedDescentTicks);
        state.StrikeTicks = Math.Max(1, PlayerJumpTuning.PlungeStrikeTicks);
        state.RecoveryTicks = Math.Max(1, PlayerJumpTuning.PlungeRecoveryTicks);
        state.PlungeDamageMultiplier = DamageSystem.ResolvePlungeSpeedDamageMultiplier(speedExcess);
        // An armed seismic charge feeds the plunge landing; any other pending
        // charge is discarded.
        var seismic = attacker.SeismicCharge;
        if (seismic.IsArmed(_context.CurrentTick))
        {
            // A negative bonus or output multiplier counts as 0, and a non-finite output
            // multiplier counts as 1. A bonus of 0.5 with a multiplier of 0.8 gives (1 + 0.5) ×
            // 0.8 = 1.2.
            float skillMult = MathF.Max(0f, seismic.RankedBonus);
            float friendlyScale = float.IsFinite(seismic.DamageOutputMultiplier)
                ? MathF.Max(0f, seismic.DamageOutputMultiplier)
                : 1f;
            state.PlungeSkillOutputMultiplier = (1f + skillMult) * friendlyScale;
            state.PlungeSourceSkillId = seismic.SkillId;
            state.PlungeRadiusOverride = MathF.Max(0f, seismic.Radius);
            // The armed charge is used up by this plunge.
            attacker.SeismicCharge = default;
        }
        else if (seismic.SkillId > 0)
        {
            attacker.SeismicCharge = default;
        }
        attacker.AttackPhase = state;
    }

    /// <summary>
    /// Fires queued plunges on the tick the player reaches the apex window, as
    /// long as the normal plunge gates still hold. A queued plunge is dropped
    /// once the player is no longer airborne or alive.
    /// </summary>
    private void ProcessPendingApexPlunges()
    {
        if (_attackSystem is null)
            return;

        // Visits every player, since any of them may have a queued plunge.
        _context.ReadPlayers(_playerReadBuffer);
        foreach (PlayerState player in _playerReadBuffer)
        {
            if (!player.PlungePending)
                continue;
            if (!player.IsAirborne || !player.IsAlive)
            {
                // Landing or dying cancels the queued plunge.
                player.PlungePending = false;
                continue;
            }
            // A player whose plunge already started is skipped.
            if (player.PlungeTriggered)
                continue;
            // Outside the window, or when a gate below fails, the plunge stays queued and is
            // tested again next tick.
            if (!IsInApexPlungeWindow(player))
                continue;
            if (player.StatusEffects.IsAttackBlocked())
                continue;
            if (_context.CurrentTick < player.WeaponSwapReadyTick)
                continue;
            if (!_attackSystem.PlungeWeaponEligible(player))
                continue;
            // Fires with the direction stored when the plunge was queued.
            BeginAirbornePlunge(player, new Vector2(player.LastAttackDirX, player.LastAttackDirY));
        }
    }

    private void ProcessMeleeAttackModifierCommand(MeleeAttackModifierCommand cmd)
    {
        PlayerState? attacker = _context.GetPlayerIfExists(cmd.PlayerId);
        if (attacker is null || !attacker.IsAlive)
            return;

        var state = attacker.AttackPhase;
        // The modifier may change only while an attack is in its Preparing or Strike phase.
        if (state.CurrentPhase != AttackPhase.Preparing && state.CurrentPhase != AttackPhase.Strike)
            return;

        // The phase state is written back only when the modifier actually changes.
        if (state.ActiveModifier != cmd.Modifier)
        {
            state.ActiveModifier = cmd.Modifier;
            attacker.AttackPhase = state;
        }
    }

    /// <summary>
    /// Needs the wave system and a spawned proposer. A negative arena index is clamped to 0, and
    /// the request result is tested directly as a boolean.
    /// </summary>
    private void ProcessArenaConfigProposeCommand(ArenaConfigProposeInputCommand command)
    {
        if (_waveSystem is null)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.ArenaResetUnavailable, "Wave config unavailable.", GameMessageType.Info);
            return;
        }

        var player = _context.GetPlayerIfExists(command.PlayerId);
        if (player is null || !player.IsSpawned)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.ArenaResetRejected, "Wave config denied: player not ready.", GameMessageType.Info);
            return;
        }

        int arenaIndex = Math.Max(0, command.ArenaIndex);
        ArenaConfigRequestResult result = _waveSystem.RequestArenaConfigProposal(arenaIndex, command.PlayerId, command.Config);
        if (!result)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.ArenaResetRejected, result.RejectionMessage, GameMessageType.Info);
            return;
        }

        SimLogger.Event($"Player {command.PlayerId} proposed arena config in arena {arenaIndex}");
    }

    /// <summary>
    /// Uses the same gates as a proposal, and votes by proposal id.
    /// </summary>
    private void ProcessArenaConfigVoteCommand(ArenaConfigVoteInputCommand command)
    {
        if (_waveSystem is null)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.ArenaResetUnavailable, "Wave config unavailable.", GameMessageType.Info);
            return;
        }

        var player = _context.GetPlayerIfExists(command.PlayerId);
        if (player is null || !player.IsSpawned)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.ArenaResetRejected, "Wave config vote denied: player not ready.", GameMessageType.Info);
            return;
        }

        int arenaIndex = Math.Max(0, command.ArenaIndex);
        ArenaConfigRequestResult result = _waveSystem.RequestArenaConfigVote(arenaIndex, command.PlayerId, command.ProposalId);
        if (!result)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.ArenaResetRejected, result.RejectionMessage, GameMessageType.Info);
            return;
        }

        SimLogger.Event($"Player {command.PlayerId} voted for arena config proposal {command.ProposalId} in arena {arenaIndex}");
    }

    /// <summary>
    /// Unlike proposals and votes, this path does not check that the player exists or is spawned.
    /// The wave system's result alone decides.
    /// </summary>
    private void ProcessArenaConfigStaffActionCommand(ArenaConfigStaffActionInputCommand command)
    {
        if (_waveSystem is null)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.ArenaResetUnavailable, "Wave config unavailable.", GameMessageType.Info);
            return;
        }

        int arenaIndex = Math.Max(0, command.ArenaIndex);
        ArenaConfigRequestResult result = _waveSystem.RequestArenaConfigStaffAction(
            arenaIndex, command.PlayerId, command.Action, command.ProposalId, command.Config);
        if (!result)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.ArenaResetRejected, result.RejectionMessage, GameMessageType.Info);
            return;
        }

        SimLogger.Event($"Staff player {command.PlayerId} applied arena config action {command.Action} in arena {arenaIndex}");
    }

    /// <summary>
    /// A missing respawn system uses a Status message, while a denied request uses Info.
    /// </summary>
    private void ProcessRespawnCommand(RespawnCommand respawn)
    {
        if (_respawnSystem is null)
        {
            NotifyCommandRejected(respawn.PlayerId, CommandRejectionReason.RespawnUnavailable, "Respawn unavailable.", GameMessageType.Status);
            return;
        }

        bool accepted = _respawnSystem.RequestRespawn(respawn.PlayerId);
        if (!accepted)
        {
            NotifyCommandRejected(respawn.PlayerId, CommandRejectionReason.RespawnRejected, "Respawn denied.", GameMessageType.Info);
            return;
        }

        SimLogger.Event($"Player {respawn.PlayerId} requested respawn");
    }

    /// <summary>
    /// Only the request is recorded here; ConsumePendingFullReset hands it to whatever runs the
    /// reset at the end of the tick.
    /// </summary>
    private void ProcessResetServerCommand(ResetServerCommand reset)
    {
        SimLogger.Event($"Player {reset.PlayerId} requested server reset");

        // Defer the actual reset so the simulation is never reset mid-tick.
        _pendingFullReset = true;
        // Subscribers are notified at request time, so they must not assume the reset has already
        // happened.
        ResetRequested?.Invoke();
        SimLogger.Event("Server reset requested - full reset runs at end of tick; clients will be disconnected");
    }

    /// <summary>
    /// Consumes a pending reset request. Returns true when a reset was pending
    /// and has now been cleared.
    /// </summary>
    public bool ConsumePendingFullReset()
    {
        if (!_pendingFullReset)
            return false;

        _pendingFullReset = false;
        return true;
    }

    /// <summary>
    /// Rejections run from the cheapest checks to the costliest: player, template, per-player cap,
    /// arena grid, footprint, settlement area, Home, affiliation, materials, then structure id.
    /// Inventory, grid and ids change only after every check passes.
    /// </summary>
    private void ProcessPlaceTowerCommand(PlaceTowerCommand place)
    {
        PlayerState? player = _context.GetPlayerIfExists(place.PlayerId);
        if (player is null || !player.IsAlive)
        {
            NotifyCommandRejected(place.PlayerId, CommandRejectionReason.BuildPlacementPlayerUnavailable, BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.PlayerUnavailable));
            return;
        }

        if (!_context.GameData.TryGetBuildPiece(place.TemplateId, out var piece))
        {
            NotifyCommandRejected(place.PlayerId, CommandRejectionReason.BuildPlacementInvalidTemplate, BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.InvalidTemplate));
            return;
        }

        // Among tower kinds, only the BasicTower template counts. Any other Tower or FieldTower
        // template fails the filter below.
        bool isDefenseTower = piece.Id == BuildPieceTemplateIds.BasicTower &&
                              (piece.Kind == BuildPieceKind.Tower || piece.Kind == BuildPieceKind.FieldTower);

        // Allowed pieces are visible in the build menu, are not generated castle gates, and are
        // the defense tower, a wall or a gate.
        if (!piece.BuildMenuVisible || BuildPieceTemplateIds.IsGeneratedCastleGate(piece.Id) ||
            (!isDefenseTower && piece.Kind != BuildPieceKind.Wall && piece.Kind != BuildPieceKind.Gate))
        {
            NotifyCommandRejected(place.PlayerId, CommandRejectionReason.BuildPlacementInvalidTemplate, BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.InvalidTemplate));
            return;
        }

        bool isSettlementGate = piece.Kind == BuildPieceKind.Gate;

        // Counts the player's living pieces of this template; a MaxPerPlayer of 0 means no cap.
        // With MaxPerPlayer 3 and 3 living pieces, the request is rejected.
        if (piece.MaxPerPlayer > 0)
        {
            _context.ReadTowers(_towerReadBuffer);
            int activeOwnedPieces = 0;
            for (int i = 0; i < _towerReadBuffer.Count; i++)
            {
                TowerState owned = _towerReadBuffer[i];
                if (owned.OwnerPlayerId == place.PlayerId && owned.BuildTemplateId == piece.Id && owned.IsAlive)
                    activeOwnedPieces++;
            }
            if (activeOwnedPieces >= piece.MaxPerPlayer)
            {
                NotifyCommandRejected(
                    place.PlayerId,
                    CommandRejectionReason.BuildPlacementCapReached,
                    $"Build limit reached: {piece.MaxPerPlayer} {piece.Name}.");
                return;
            }
        }

        int resolvedArenaIndex = 0;
        NavigationGrid? grid;
        // With several arenas, the grid comes from the target point, and that arena must be the
        // player's own. A single arena uses the context grid and index 0.
        if (_context.MultiArena is not null)
        {
            if (!_context.TryResolveArenaGrid(place.WorldX, place.WorldZ, out resolvedArenaIndex, out grid) || grid is null)
            {
                NotifyCommandRejected(place.PlayerId, CommandRejectionReason.BuildPlacementArenaUnavailable, BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.GridUnavailable));
                return;
            }

            if (resolvedArenaIndex != player.ArenaIndex)
            {
                NotifyCommandRejected(place.PlayerId, CommandRejectionReason.BuildPlacementArenaUnavailable, BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.ArenaMismatch));
                return;
            }
        }
        else
        {
            grid = _context.NavigationGrid;
            if (grid is null)
            {
                NotifyCommandRejected(place.PlayerId, CommandRejectionReason.BuildPlacementGridUnavailable, BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.GridUnavailable));
                return;
            }
        }

        var navigationGrid = new SimulationBuildPlacementGrid(grid);
        _context.ReadTowers(_towerReadBuffer);
        // Every tower, dead ones included with their alive flag, is passed to the evaluator so it
        // can decide how they count.
        var existingTowers = new List<BuildPlacementTower>(_towerReadBuffer.Count);
        for (int i = 0; i < _towerReadBuffer.Count; i++)
        {
            TowerState tower = _towerReadBuffer[i];
            existingTowers.Add(new BuildPlacementTower(tower.Position.X, tower.Position.Z, tower.BuildPieceKind, tower.IsAlive));
        }

        var request = new BuildPlacementRequest(
            piece,
            place.WorldX,
            place.WorldZ,
            place.Rotation,
            place.HasExplicitGridCell,
            place.GridX,
            place.GridZ,
            worldPointIsOnGrid: true,
            playerWorldX: player.X,
            playerWorldZ: player.Y,
            maxBuildDistance: BuildPlacementPrivilegePolicy.CanIgnoreDistance(player.StaffRole, player.IsHostOperator) ? 0f : 14f);
        BuildPlacementResult placement = BuildPlacementEvaluator.Evaluate(request, navigationGrid, existingTowers);
        if (!placement.IsValid)
        {
            NotifyCommandRejected(place.PlayerId, MapBuildPlacementFailureReason(placement.FailureReason), placement.FailureMessage);
            return;
        }

        // Reserved settlement areas can reject the footprint even after the evaluator accepted it.
        if (SettlementAreaCatalog.TryGetPlacementFailure(
                resolvedArenaIndex,
                placement.FootprintCells,
                out BuildPlacementFailureReason areaFailure))
        {
            NotifyCommandRejected(
                place.PlayerId,
                MapBuildPlacementFailureReason(areaFailure),
                BuildPlacementEvaluator.DescribeFailure(areaFailure));
            return;
        }

        // Gates require a sole Home settlement. For other pieces, a player without a Home passes
        // with home set to null.
        if (!TryResolvePlacementHome(
                place.PlayerId,
                isSettlementGate,
                out string settlerKey,
                out SettlementCharter? home,
                out string? rejection))
        {
            NotifyCommandRejected(
                place.PlayerId,
                CommandRejectionReason.SettlementActionRejected,
                rejection ?? "Settlement construction is not allowed here.");
            return;
        }

        // Returns the settlement id the structure will belong to; 0 means unaffiliated.
        if (!TryResolvePlacementAffiliation(
                settlerKey,
                home,
                isSettlementGate,
                grid,
                resolvedArenaIndex,
                placement,
                out int settlementId,
                out rejection))
        {
            NotifyCommandRejected(
                place.PlayerId,
                CommandRejectionReason.SettlementActionRejected,
                rejection ?? "Settlement construction is not allowed here.");
            return;
        }

        // All gates pass before materials change.
        if (!TryPrepareBuildMaterials(player, piece, _context.CurrentTick, 1, out var preparedInventory))
        {
            NotifyCommandRejected(place.PlayerId, CommandRejectionReason.BuildPlacementMissingMaterials, BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.MissingMaterials));
            return;
        }

        // The id block is reserved after materials are prepared but before they are committed, so
        // a failure here leaves the real inventory unchanged.
        if (!_context.Settlements.TryReserveStructureIds(1, out long structureId))
        {
            NotifyCommandRejected(
                place.PlayerId,
                CommandRejectionReason.SettlementActionRejected,
                "World structure identity space is exhausted.");
            return;
        }

        // Materials are committed before the structure is created. Nothing between them can fail
        // and return early.
        CommitBuildMaterials(player, preparedInventory);
        CreateStructureFromPlacement(player, place.PlayerId, piece, grid, placement, resolvedArenaIndex, settlementId, place.UseFastBuild, structureId);
    }

    /// <summary>
    /// Creates the structure for a validated placement, blocks its footprint
    /// cells on the grid and publishes the placed event.
    /// </summary>
    private void CreateStructureFromPlacement(
        PlayerState player,
        int playerId,
        BuildPieceDefinition piece,
        NavigationGrid grid,
        in BuildPlacementResult placement,
        int resolvedArenaIndex,
        int settlementId,
        bool useFastBuild,
        long structureId)
    {
        // The structure sits at ground height 0 on the snapped world position.
        var placePosition = new Vector3(placement.SnappedWorldX, 0f, placement.SnappedWorldZ);
        TowerState tower = _context.CreateAffiliatedTower(
            playerId,
            placePosition,
            placement.GridX,
            placement.GridZ,
            settlementId,
            structureId);
        tower.BuildTemplateId = piece.Id;
        // Recorded so demolition can skip the material refund for a structure that cost nothing.
        tower.MaterialsWaived = BuildMaterialPolicy.IsCostWaived(player.GodModeActive, player.StaffRole, player.IsHostOperator);

        tower.BuildPieceKind = piece.Kind;
        tower.Rotation = placement.RotationDegrees;
        // The broadphase radius never drops below the tower's own radius.
        tower.BroadphaseRadius = Math.Max(tower.Radius, PhysicsMovementSystem.ResolveStructureBroadphaseRadius(piece, placement.RotationDegrees, grid.CellSize));
        // Health is at least 1, even when the template gives 0 or less.
        tower.Vitals = VitalsComponent.Create(Math.Max(1f, piece.MaxHealth));
        int buildDurationTicks = ResolveBuildDurationTicks(piece, useFastBuild);
        tower.BeginConstruction(_context.CurrentTick, buildDurationTicks);
        // Single-arena mode always uses arena 0.
        tower.ArenaIndex = _context.MultiArena is not null ? resolvedArenaIndex : 0;

        var config = tower.Config;
        config.TeamId = player.TeamId;
        // Only real towers get attack settings. A tower built over time starts inactive, and
        // template values of zero fall back to range 10, damage 15 and a cooldown of 72 ticks.
        if (piece.Kind == BuildPieceKind.Tower ||
            (piece.Kind == BuildPieceKind.FieldTower && piece.Id == BuildPieceTemplateIds.BasicTower))
        {
            config.IsActive = buildDurationTicks <= 0;
            config.AttackRange = piece.AttackRange > 0f ? piece.AttackRange : 10f;
            config.AttackDamage = piece.AttackDamage > 0f ? piece.AttackDamage : 15f;
            config.AttackCooldownTicks = piece.AttackCooldownTicks > 0 ? piece.AttackCooldownTicks : 72;
        }
        else
        {
            // Walls, gates and other pieces are inert: inactive with zero attack values.
            config.IsActive = false;
            config.AttackRange = 0f;
            config.AttackDamage = 0f;
            config.AttackCooldownTicks = 0;
        }
        tower.Config = config;
        // The cycle is floored at 3 ticks, so inert pieces with a cooldown of 0 still get a valid
        // attack phase.
        tower.AttackPhase = AttackStateComponent.CreateFromCycleTicks(
            CombatTempoTuning.ScaleAttackCycleTicks(Math.Max(3, config.AttackCooldownTicks)),
            0.22f,
            0.12f);
        tower.BlockedCells.Clear();
        // Footprint cells are marked BlockedConstruction while the piece is being built and
        // Blocked when it is instant.
        CellState footprintState = buildDurationTicks > 0 ? CellState.BlockedConstruction : CellState.Blocked;
        for (int i = 0; i < placement.FootprintCells.Count; i++)
        {
            BuildPlacementFootprintCell cell = placement.FootprintCells[i];
            grid.SetCell(cell.GridX, cell.GridZ, footprintState);
            // Each blocked cell is also recorded on the tower, so demolition can free exactly
            // these cells.
            tower.BlockedCells.Add((cell.GridX, cell.GridZ));
        }
        SimLogger.Event($"Build piece {piece.Id}/{piece.Kind} placed by Player {playerId} at ({placement.SnappedWorldX:F1}, {placement.SnappedWorldZ:F1}) grid=({placement.GridX}, {placement.GridZ}) cells={placement.FootprintCells.Count} settlement={settlementId} buildTicks={buildDurationTicks}");
        _context.EventBus.Publish(
            new BuildPiecePlacedEvent(playerId, piece.Id, tower.ArenaIndex, _context.CurrentTick));
    }

    private void ProcessPlaceBuildLineCommand(PlaceBuildLineCommand line)
    {
        // Server-side re-validation of a client-previewed wall line; only a fully
        // valid line commits.
        PlayerState? player = _context.GetPlayerIfExists(line.PlayerId);
        if (player is null || !player.IsAlive)
        {
            NotifyCommandRejected(line.PlayerId, CommandRejectionReason.BuildPlacementPlayerUnavailable, BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.PlayerUnavailable));
            return;
        }

        if (!_context.GameData.TryGetBuildPiece(line.TemplateId, out var piece) ||
            !piece.BuildMenuVisible || BuildPieceTemplateIds.IsGeneratedCastleGate(piece.Id) ||
            piece.Kind != BuildPieceKind.Wall)
        {
            NotifyCommandRejected(line.PlayerId, CommandRejectionReason.BuildPlacementInvalidTemplate, BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.InvalidTemplate));
            return;
        }

        NavigationGrid? grid;
        int resolvedArenaIndex = 0;
        if (_context.MultiArena is not null)
        {
            // The arena grid is resolved from the player's position, not from the line's cells.
            // Unlike single placement, both arena failures here report ArenaMismatch.
            if (!_context.TryResolveArenaGrid(player.X, player.Y, out resolvedArenaIndex, out grid) || grid is null)
            {
                NotifyCommandRejected(line.PlayerId, CommandRejectionReason.BuildPlacementArenaUnavailable, BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.ArenaMismatch));
                return;
            }

            if (resolvedArenaIndex != player.ArenaIndex)
            {
                NotifyCommandRejected(line.PlayerId, CommandRejectionReason.BuildPlacementArenaUnavailable, BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.ArenaMismatch));
                return;
            }
        }
        else
        {
            grid = _context.NavigationGrid;
            if (grid is null)
            {
                NotifyCommandRejected(line.PlayerId, CommandRejectionReason.BuildPlacementGridUnavailable, BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.GridUnavailable));
                return;
            }
        }

        _buildLineCellBuffer.Clear();
        // Planning fails only through the too-long rejection, as mapped here.
        if (!BuildLinePlanner.TryPlanCells(line.StartGridX, line.StartGridZ, line.EndGridX, line.EndGridZ, _buildLineCellBuffer))
        {
            NotifyCommandRejected(line.PlayerId, CommandRejectionReason.BuildLineTooLong, BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.LineTooLong));
            return;
        }

        _context.ReadTowers(_towerReadBuffer);
        var existingTowers = new List<BuildPlacementTower>(_towerReadBuffer.Count);
        int existingPlayerPieceCount = 0;
        for (int i = 0; i < _towerReadBuffer.Count; i++)
        {
            TowerState tower = _towerReadBuffer[i];
            existingTowers.Add(new BuildPlacementTower(tower.Position.X, tower.Position.Z, tower.BuildPieceKind, tower.IsAlive));
            if (tower.OwnerPlayerId == line.PlayerId && tower.BuildTemplateId == piece.Id && tower.IsAlive)
                existingPlayerPieceCount++;
        }

        int requestedPieceCount = _buildLineCellBuffer.Count;
        // The cap covers the whole line at once. With MaxPerPlayer 20, 15 living walls and a
        // 6-cell line, 21 > 20 rejects the entire line.
        if (piece.MaxPerPlayer > 0 && existingPlayerPieceCount + requestedPieceCount > piece.MaxPerPlayer)
        {
            NotifyCommandRejected(
                line.PlayerId,
                CommandRejectionReason.BuildPlacementCapReached,
                $"Build limit reached: {piece.MaxPerPlayer} {piece.Name}.");
            return;
        }

        var navigationGrid = new SimulationBuildPlacementGrid(grid);
        BuildLinePlacementResult linePlacement = BuildLinePlacementEvaluator.Evaluate(
            piece,
            _buildLineCellBuffer,
            navigationGrid,
            line.Rotation,
            true,
            player.X,
            player.Y,
            BuildPlacementPrivilegePolicy.CanIgnoreDistance(player.StaffRole, player.IsHostOperator) ? 0f : 14f,
            existingTowers);
        if (!linePlacement.IsValid)
        {
            NotifyCommandRejected(line.PlayerId, MapBuildPlacementFailureReason(linePlacement.FailureReason), linePlacement.FailureMessage);
            return;
        }

        // Every segment's footprint is checked against settlement areas before anything changes,
        // so one bad segment rejects the entire line.
        for (int segmentIndex = 0; segmentIndex < linePlacement.Segments.Count; segmentIndex++)
        {
            if (SettlementAreaCatalog.TryGetPlacementFailure(
                    resolvedArenaIndex,
                    linePlacement.Segments[segmentIndex].FootprintCells,
                    out BuildPlacementFailureReason areaFailure))
            {
                NotifyCommandRejected(
                    line.PlayerId,
                    MapBuildPlacementFailureReason(areaFailure),
                    BuildPlacementEvaluator.DescribeFailure(areaFailure));
                return;
            }
        }

        // Walls never require a Home, so only an ambiguous or unresolvable Home stops a line here.
        if (!TryResolvePlacementHome(
                line.PlayerId,
                gateRequiresHome: false,
                out string lineSettlerKey,
                out SettlementCharter? lineHome,
                out string? lineHomeRejection))
        {
            NotifyCommandRejected(
                line.PlayerId,
                CommandRejectionReason.SettlementActionRejected,
                lineHomeRejection ?? "Settlement construction is not allowed here.");
            return;
        }

        int lineSettlementId = 0;
        for (int segmentIndex = 0; segmentIndex < linePlacement.Segments.Count; segmentIndex++)
        {
            BuildPlacementResult segment = linePlacement.Segments[segmentIndex];
            if (!TryResolvePlacementAffiliation(
                    lineSettlerKey,
                    lineHome,
                    false,
                    grid,
                    resolvedArenaIndex,
                    segment,
                    out int segmentSettlement,
                    out string? segmentRejection))
            {
                NotifyCommandRejected(
                    line.PlayerId,
                    CommandRejectionReason.SettlementActionRejected,
                    segmentRejection ?? "Settlement construction is not allowed here.");
                return;
            }

            // The first segment fixes the line's settlement and every other segment must match it.
            // Segments resolving to 7, 7 and 0 are rejected, because the last one lies outside the
            // Home territory.
            if (segmentIndex == 0)
            {
                lineSettlementId = segmentSettlement;
                continue;
            }

            if (segmentSettlement != lineSettlementId)
            {
                NotifyCommandRejected(
                    line.PlayerId,
                    CommandRejectionReason.SettlementActionRejected,
                    "A wall line cannot cross your Home settlement boundary.");
                return;
            }
        }

        // Material cost is scaled by the planned cell count, and prepared on a clone as for single
        // placement.
        if (!TryPrepareBuildMaterials(player, piece, _context.CurrentTick, requestedPieceCount, out var preparedInventory))
        {
            NotifyCommandRejected(line.PlayerId, CommandRejectionReason.BuildPlacementMissingMaterials, BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.MissingMaterials));
            return;
        }

        // Segment i later takes structure id firstLineStructureId + i from this reservation.
        if (!_context.Settlements.TryReserveStructureIds(
                requestedPieceCount,
                out long firstLineStructureId))
        {
            NotifyCommandRejected(
                line.PlayerId,
                CommandRejectionReason.SettlementActionRejected,
                "World structure identity space is exhausted.");
            return;
        }

        CommitBuildMaterials(player, preparedInventory);
        for (int i = 0; i < linePlacement.Segments.Count; i++)
        {
            BuildPlacementResult segment = linePlacement.Segments[i];
            CreateStructureFromPlacement(
                player,
                line.PlayerId,
                piece,
                grid,
                segment,
                resolvedArenaIndex,
                lineSettlementId,
                line.UseFastBuild,
                firstLineStructureId + i);
        }
    }

    /// <summary>
    /// True with home null means the player may build unaffiliated. An ambiguous membership rejects
    /// every piece, and a resolved membership without a charter is rejected as unresolvable.
    /// </summary>
    private bool TryResolvePlacementHome(
        int playerId,
        bool gateRequiresHome,
        out string settlerKey,
        out SettlementCharter? home,
        out string? rejection)
    {
        settlerKey = string.Empty;
        home = null;
        rejection = null;
        if (!_context.Settlements.TryResolveSettlerKey(playerId, out settlerKey))
        {
            if (!gateRequiresHome)
                return true;

            rejection = "Settlement gates require a sole Home settlement.";
            return false;
        }

        SettlementHomeResolution resolution =
            _context.Settlements.ResolveHomeMembership(settlerKey, out home);
        if (resolution == SettlementHomeResolution.Ambiguous)
        {
            rejection = "Settlement construction is unavailable while your Home membership is ambiguous.";
            return false;
        }

        if (resolution == SettlementHomeResolution.None)
        {
            if (!gateRequiresHome)
                return true;
            rejection = "Settlement gates require a sole Home settlement.";
            return false;
        }

        if (home is not null)
            return true;

        rejection = "Settlement construction could not resolve your Home settlement.";
        return false;
    }

    /// <summary>
    /// Decides the settlement id of a placement. Without a Home, outside the Home's arena or
    /// outside its territory, non-gates are built unaffiliated with id 0 and gates are refused.
    /// Inside the territory, every rule applies.
    /// </summary>
    private bool TryResolvePlacementAffiliation(
        string settlerKey,
        SettlementCharter? home,
        bool isSettlementGate,
        NavigationGrid grid,
        int resolvedArenaIndex,
        in BuildPlacementResult placement,
        out int settlementId,
        out string? rejection)
    {
        settlementId = 0;
        rejection = null;
        if (home is null)
        {
            return !isSettlementGate;
        }

        if (home.ArenaIndex != resolvedArenaIndex)
        {
            if (!isSettlementGate)
                return true;
            rejection = "Settlement gates must be placed in your Home settlement's arena.";
            return false;
        }

        (float anchorX, float anchorZ) = grid.GridToWorld(
            home.AnchorGridX,
            home.AnchorGridZ);
        // Compares squared distances, so no square root is needed. With an anchor at (100, 100)
        // and a placement at (115, 118), 15² + 18² = 549 ≤ 24² = 576, so the placement is inside.
        float deltaX = placement.SnappedWorldX - anchorX;
        float deltaZ = placement.SnappedWorldZ - anchorZ;
        float territoryRadius = 24f;
        bool placementIntersectsTerritory =
            deltaX * deltaX + deltaZ * deltaZ <= territoryRadius * territoryRadius;
        if (!placementIntersectsTerritory)
        {
            if (!isSettlementGate)
                return true;
            rejection =
                $"Settlement gates must be placed within {territoryRadius:0} world units of {home.Name}.";
            return false;
        }

        // Inside a locked settlement, even a wall that would otherwise be unaffiliated is refused.
        if (home.OperationsLocked)
        {
            rejection = "The settlement is abandoned; building is locked until upkeep is settled.";
            return false;
        }

        // Build permission is needed for any piece inside the territory. Gates also need
        // ManageGate and must be under the gate limit.
        SettlementRole role = home.ResolveRole(settlerKey);
        if (!SettlementRoleGrants.Grants(role, SettlementPermissions.Build))
        {
            rejection = $"Your {role} role cannot build inside {home.Name}.";
            return false;
        }
        if (isSettlementGate &&
            !SettlementRoleGrants.Grants(role, SettlementPermissions.ManageGate))
        {
            rejection = $"Your {role} role cannot place settlement gates for {home.Name}.";
            return false;
        }
        if (isSettlementGate && HasReachedSettlementGateLimit(home.SettlementId))
        {
            rejection = SettlementTuning.GateLimitReachedMessage;
            return false;
        }

        settlementId = home.SettlementId;
        return true;
    }

    /// <summary>
    /// Counts spawned, living gates of one settlement, and returns true as soon as the count
    /// reaches 1024.
    /// </summary>
    private bool HasReachedSettlementGateLimit(int settlementId)
    {
        _context.ReadTowers(_towerReadBuffer);
        int count = 0;
        for (int i = 0; i < _towerReadBuffer.Count; i++)
        {
            TowerState tower = _towerReadBuffer[i];
            if (!tower.IsSpawned ||
                !tower.IsAlive ||
                tower.SettlementId != settlementId ||
                tower.BuildPieceKind != BuildPieceKind.Gate)
            {
                continue;
            }

            if (++count >= 1024)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Non-fast builds and zero-tick pieces keep their configured ticks, and negative values become
    /// 0. A fast build divides by 15 and rounds halves away from zero, with at least 1 tick: 100
    /// ticks give 6.67, which becomes 7, and 10 ticks give 0.67, which becomes 1.
    /// </summary>
    private static int ResolveBuildDurationTicks(BuildPieceDefinition piece, bool fastBuild)
    {
        int configuredTicks = Math.Max(0, piece.BuildTicks);
        if (!fastBuild || configuredTicks <= 0)
            return configuredTicks;
        return Math.Max(1, (int)MathF.Round(configuredTicks / (float)AdminBuildSpeedDivisor, MidpointRounding.AwayFromZero));
    }

    private bool TryPrepareBuildMaterials(
        PlayerState player,
        BuildPieceDefinition piece,
        int currentTick,
        int pieceCount,
        out InventoryComponent preparedInventory)
    {
        // Every change is made on a clone. On failure, the player's inventory is untouched and the
        // caller simply drops the clone.
        preparedInventory = CloneInventoryState(player.InventoryState);
        // With no materials, no pieces or a waived cost, the unchanged clone counts as success.
        if (piece.Materials.Count == 0 || pieceCount <= 0 || BuildMaterialPolicy.IsCostWaived(player.GodModeActive, player.StaffRole, player.IsHostOperator))
            return true;

        for (int i = 0; i < piece.Materials.Count; i++)
        {
            var material = piece.Materials[i];
            // A material quantity of 0 or less counts as 1 per piece. With 3 wood per piece and 5
            // pieces, 15 wood are required.
            int requiredQuantity = Math.Max(1, material.Quantity) * pieceCount;
            // Every material is checked first, so removal starts only once all of them are known
            // to be present.
            if (CountItem(preparedInventory, material.ItemTemplateId) < requiredQuantity)
                return false;
        }

        for (int i = 0; i < piece.Materials.Count; i++)
        {
            var material = piece.Materials[i];
            int requiredQuantity = Math.Max(1, material.Quantity) * pieceCount;
            int removed = _inventorySystem.RemoveItem(
                ref preparedInventory,
                material.ItemTemplateId,
                requiredQuantity,
                currentTick);
            // A removal that takes less than requested also fails the whole preparation.
            if (removed != requiredQuantity)
                return false;
        }

        return true;
    }

    private static void CommitBuildMaterials(PlayerState player, in InventoryComponent preparedInventory)
    {
        // Replaces the inventory with the prepared copy and refreshes the UI slot projection, so
        // the two agree.
        player.InventoryState = preparedInventory;
        player.ProjectInventoryToUiSlots();
    }

    private void ProcessDemolishTowerCommand(DemolishTowerCommand demolish)
    {
        PlayerState? player = _context.GetPlayerIfExists(demolish.PlayerId);
        if (player is null || !player.IsAlive)
        {
            NotifyCommandRejected(demolish.PlayerId, CommandRejectionReason.BuildPlacementPlayerUnavailable, BuildPlacementEvaluator.DescribeFailure(BuildPlacementFailureReason.PlayerUnavailable));
            return;
        }

        TowerState? tower = _context.GetTowerIfExists(demolish.TowerId);
        // Only the owner can demolish a living structure. A missing or dead structure gets its own
        // message.
        if (tower is null || !tower.IsAlive || tower.OwnerPlayerId != demolish.PlayerId)
        {
            NotifyCommandRejected(
                demolish.PlayerId,
                CommandRejectionReason.DemolishRejected,
                tower is null || !tower.IsAlive ? "Structure unavailable." : "Cannot demolish: not your structure.");
            return;
        }

        // Settlement structures also need the demolisher's settler key to match the stored owner
        // key, the charter to exist, the settlement to be unlocked and the role to grant
        // ManageStructures.
        if (tower.SettlementId > 0)
        {
            if (!_context.Settlements.TryResolveSettlerKey(
                    demolish.PlayerId,
                    out string settlerKey) ||
                !string.Equals(tower.OwnerSettlerKey, settlerKey, StringComparison.Ordinal) ||
                !_context.Settlements.TryGetCharter(
                    tower.SettlementId,
                    out SettlementCharter? settlement))
            {
                NotifyCommandRejected(
                    demolish.PlayerId,
                    CommandRejectionReason.SettlementActionRejected,
                    "Cannot demolish: settlement authority is unavailable.");
                return;
            }

            if (settlement.OperationsLocked)
            {
                NotifyCommandRejected(
                    demolish.PlayerId,
                    CommandRejectionReason.SettlementActionRejected,
                    settlement.Name + " is abandoned — settle its upkeep before demolishing.");
                return;
            }

            SettlementRole role = settlement.ResolveRole(settlerKey);
            if (!SettlementRoleGrants.Grants(
                    role,
                    SettlementPermissions.ManageStructures))
            {
                NotifyCommandRejected(
                    demolish.PlayerId,
                    CommandRejectionReason.SettlementActionRejected,
                    $"Your {role} role cannot demolish structures for {settlement.Name}.");
                return;
            }
        }

        // Refund part of the build materials unless the structure's cost was waived.
        if (!tower.MaterialsWaived)
            RefundBuildMaterials(player, tower.BuildTemplateId, _context.CurrentTick);

        // The grid cells are freed before the tower is removed, using the BlockedCells list
        // recorded at placement.
        TowerSystem.ClearTowerGridBlocks(_context, tower);
        tower.BlockedCells.Clear();
        _context.RemoveTower(tower.TowerId);
        SimLogger.Event($"Build piece {tower.BuildTemplateId} demolished by Player {demolish.PlayerId} (tower {tower.TowerId})");
    }

    /// <summary>
    /// Adds the recycle refund of each material the structure cost back into the
    /// demolisher's bags.
    /// </summary>
    private void RefundBuildMaterials(PlayerState player, int buildTemplateId, int currentTick)
    {
        // Without a known template, or with no materials, nothing is refunded.
        if (!_context.GameData.TryGetBuildPiece(buildTemplateId, out var piece) || piece.Materials.Count == 0)
            return;

        var preparedInventory = CloneInventoryState(player.InventoryState);
        bool refundedAny = false;
        for (int i = 0; i < piece.Materials.Count; i++)
        {
            var material = piece.Materials[i];
            int quantity = Math.Max(1, material.Quantity);
            // The refund is computed per material from one piece's quantity, counted as at least
            // 1. A refund of zero or less skips that material.
            int refund = DemolishTowerCommand.ComputeRecycleRefund(quantity);
            if (refund <= 0)
                continue;

            int added = _inventorySystem.AddBagItem(
                ref preparedInventory,
                player.PlayerId,
                material.ItemTemplateId,
                refund,
                allowOverflow: true,
                currentTick);
            if (added > 0)
                refundedAny = true;
        }

        // The inventory is replaced only when at least one item was added.
        if (refundedAny)
        {
            player.InventoryState = preparedInventory;
            player.ProjectInventoryToUiSlots();
        }
    }

    private static int CountItem(in InventoryComponent inventory, int templateId)
    {
        // A template id of 0 or less, or a missing slot array, counts as zero items.
        if (templateId <= 0 || inventory.Slots is null)
            return 0;

        int count = 0;
        for (int i = 0; i < inventory.Slots.Length; i++)
        {
            ItemInstance stack = inventory.Slots[i];
            if (!stack.IsEmpty && stack.TemplateId == templateId)
            {
                // unchecked makes an overflowing total wrap around instead of throwing.
                count = unchecked(count + stack.Quantity);
            }
        }

        return count;
    }

    /// <summary>
    /// Allocates a fresh slot array, so the clone never shares its array with the source. A missing
    /// array becomes an empty array.
    /// </summary>
    private static InventoryComponent CloneInventoryState(InventoryComponent source)
    {
        InventoryComponent clone = source;
        if (source.Slots is null)
        {
            clone.Slots = Array.Empty<ItemInstance>();
            return clone;
        }

        var slots = new ItemInstance[source.Slots.Length];
        Array.Copy(source.Slots, slots, source.Slots.Length);
        clone.Slots = slots;
        return clone;
    }

    private void ProcessCastSkillCommand(CastSkillInputCommand command)
    {
        if (_skillSystem is null)
        {
            NotifyCommandRejected(command.PlayerId, CommandRejectionReason.SkillUnavailable, "Skills unavailable right now.", GameMessageType.Status);
            return;
        }

        PlayerState? player = _context.GetPlayerIfExists(command.PlayerId);
        // TryCastSkill also receives a null player; the rejection handling below runs for every
        // failure.
        if (!_skillSystem.TryCastSkill(player, command.HotbarSlot, command.TargetX, command.TargetY, _context.CurrentTick, out string? reason, out var rejectReason))
        {
            // A typed reject reason goes through the skill system's own events. Otherwise the text
            // reason is shown through the throttled rejection path. Either way the cast is marked
            // cancelled.
            if (rejectReason != SkillCastRejectReason.None)
            {
                _skillSystem.EmitCastRejected(command.PlayerId, rejectReason);
                _skillSystem.EmitCastCancelled(command.PlayerId);
            }
            else
            {
                NotifyCommandRejected(command.PlayerId, CommandRejectionReason.SkillRejected, reason ?? "Skill cast denied.", GameMessageType.Info);
                _skillSystem.EmitCastCancelled(command.PlayerId);
            }
        }
    }

    private void ProcessRangedReleaseCommand(RangedReleaseCommand command)
    {
        PlayerState? player = _context.GetPlayerIfExists(command.PlayerId);
        if (player is null || !player.IsAlive || !player.IsSpawned)
            return;

        // The release direction is passed on raw; it is not normalized here.
        var direction = new Vector2(command.DirectionX, command.DirectionZ);
        _attackSystem?.HandleRangedRelease(player, direction);
    }

    private void ProcessAdminVisionCommand(AdminVisionInputCommand command)
    {
        PlayerState? player = _context.GetPlayerIfExists(command.PlayerId);
        if (player is null)
            return;

        // A staff role below 1 always switches admin vision off, whatever the command asks.
        if (player.StaffRole < 1)
        {
            player.AdminVisionActive = false;
            return;
        }

        player.AdminVisionActive = command.Active;
    }

    private void ProcessGodModeCommand(GodModeInputCommand command)
    {
        PlayerState? player = _context.GetPlayerIfExists(command.PlayerId);
        if (player is null)
            return;

        // A dead player's request is stored only as intent, and god mode stays off until it is set
        // again.
        if (command.Active && (!player.IsAlive || player.Vitals.IsDead))
        {
            // Dead: remember the request without activating god mode.
            player.GodModeIntent = true;
            player.GodModeActive = false;
            return;
        }

        // The announcement below appears only when the state actually flips.
        bool changed = player.GodModeActive != command.Active;
        player.GodModeActive = command.Active;
        player.GodModeIntent = command.Active;
        // Stats are recalculated before the refill, so health, mana and energy are filled to the
        // maxima that apply under the new mode.
        _statsSystem?.RecalculatePlayerStats(player, _context.CurrentTick);
        if (changed && _waveSystem is not null)
        {
            string name = string.IsNullOrEmpty(player.DisplayName)
                ? $"Player {player.PlayerId}"
                : player.DisplayName;
            _waveSystem.SendGameMessage(player.GodModeActive
                ? GameMessageEvent.Info("[GOD] " + name + ": god mode ON", 3f, _context.CurrentTick)
                : GameMessageEvent.Info("[GOD] " + name + ": god mode OFF", 3f, _context.CurrentTick));
        }

        // Switching off ends here: no refill and no cooldown change.
        if (!player.GodModeActive)
        {
            // Turning off clears locked passive assignments.
            _skillSystem?.ClearLockedPassiveAssignments(player);
            return;
        }

        // Refill vitals/resources and compress active cooldowns after the
        // stats have been recalculated.
        RefillGodModePlayer(player);
        CompressGodModeSkillCooldowns(player, _context.CurrentTick);
    }

    private static void RefillGodModePlayer(PlayerState player)
    {
        // Health is set to the current maximum, and mana and energy are filled to theirs.
        player.Vitals = new VitalsComponent(player.Vitals.MaxHealth, player.Vitals.MaxHealth);

        var resources = player.Resources;
        resources.Mana = resources.MaxMana;
        resources.Energy = resources.MaxEnergy;
        player.Resources = resources;
        // Clears the run-exhaustion lockout, so running is available at once.
        player.RunExhaustedLockout = false;
    }

    private static void CompressGodModeSkillCooldowns(PlayerState player, int currentTick)
    {
        // The keys are copied first because SetState writes back into the same dictionary while
        // the loop runs.
        foreach (int skillId in player.SkillLoadout.SkillStates.Keys.ToArray())
        {
            var state = player.SkillLoadout.SkillStates[skillId];
            int remainingTicks = state.CooldownUntilTick - currentTick;
            if (remainingTicks <= 0)
                continue;

            // Shrink the remaining cooldown to a quarter, at least one tick.
            int compressedRemainingTicks = Math.Max(1, (int)MathF.Ceiling(remainingTicks / 4f));
            state.CooldownUntilTick = currentTick + compressedRemainingTicks;
            player.SkillLoadout.SetState(skillId, state);
        }
    }

    private void ProcessSetDiplomacyCommand(SetDiplomacyInputCommand command)
    {
        var player = _context.GetPlayerIfExists(command.PlayerId);
        if (player is null || !player.IsSpawned)
            return;

        // Unknown team or stance values leave the player unchanged, without feedback.
        bool validTeam = command.Team is DiplomacyTeam.Free
            or DiplomacyTeam.Ally
            or DiplomacyTeam.Red
            or DiplomacyTeam.Blue
            or DiplomacyTeam.Yellow;
        bool validStance = command.Stance is EngagementStance.Peaceful or EngagementStance.Aggressive;
        if (!validTeam || !validStance)
            return;

        // Clear a selected target that is no longer valid under the new diplomacy.
        player.Team = command.Team;
        player.Stance = command.Stance;
        // A target that is no longer selectable under the new team or stance is cleared.
        if (player.SelectedTargetId > 0 && !IsValidDiplomacyTarget(player, player.SelectedTargetId))
            player.SelectedTargetId = 0;
    }

    private void ProcessSelectTargetCommand(SelectTargetInputCommand command)
    {
        var player = _context.GetPlayerIfExists(command.PlayerId);
        if (player is null || !player.IsSpawned)
            return;

        int targetId = command.TargetId;
        // A target id of 0 or less explicitly clears the selection.
        if (targetId <= 0)
        {
            player.SelectedTargetId = 0;
            return;
        }

        // An invalid target clears the selection instead of keeping the previous one.
        if (IsValidDiplomacyTarget(player, targetId))
            player.SelectedTargetId = targetId;
        else
            player.SelectedTargetId = 0;
    }

    /// <summary>
    /// A valid target is another living entity in the player's arena whose
    /// diplomatic relation to the player allows selecting it.
    /// </summary>
    private bool IsValidDiplomacyTarget(PlayerState player, int targetId)
    {
        // Rejects non-positive ids and the player itself.
        if (targetId <= 0 || targetId == player.PlayerId)
            return false;

        // Another player?
        var targetPlayer = _context.GetPlayerIfExists(targetId);
        // Ids are checked against players first, and only then against agents. A player target
        // must be spawned, alive, in the same arena and in a relation other than Neutral.
        if (targetPlayer is not null)
        {
            return targetPlayer.IsSpawned
                && targetPlayer.IsAlive
                && targetPlayer.ArenaIndex == player.ArenaIndex
                && _context.Diplomacy.Relate(player.Team, targetPlayer.Team) != DiplomacyRelation.Neutral;
        }

        var targetAgent = _context.GetAgentIfExists(targetId);
        return targetAgent is not null
            && targetAgent.IsAlive
            && targetAgent.ArenaIndex == player.ArenaIndex
            && DiplomacyResolver.IsSelectableAgentTarget(_context, player, targetAgent);
    }

    private void NotifyCommandRejected(
        int playerId,
        CommandRejectionReason reason,
        string message,
        GameMessageType messageType = GameMessageType.Status)
    {
        // Nothing is sent without a wave system, for a non-positive player id or for a blank
        // message.
        if (_waveSystem == null || playerId <= 0 || string.IsNullOrWhiteSpace(message))
            return;

        int currentTick = _context.CurrentTick;
        var rejectionKey = (playerId, reason);
        // Example with the 75-tick window: a rejection shown at tick 100 suppresses the same
        // reason at tick 150, since 50 < 75, and shows it again at tick 175. A different reason is
        // shown immediately.
        if (_lastRejectionMessageTick.TryGetValue(rejectionKey, out int lastTick)
            && currentTick - lastTick < RejectionMessageCooldownTicks)
        {
            return;
        }

        // The stored tick changes only when a message is shown, so repeated suppressed attempts do
        // not extend the window.
        _lastRejectionMessageTick[rejectionKey] = currentTick;
        _waveSystem.SendGameMessage(new GameMessageEvent(
            messageType,
            message,
            2.6f,
            currentTick,
            playerId));
    }

    /// <summary>
    /// Skipped entirely without an NPC system. Players who are unspawned or dead lose any open NPC,
    /// shop or crafting context.
    /// </summary>
    private void ValidateInteractionContexts()
    {
        if (_npcSystem is null)
            return;

        _context.ReadPlayers(_playerReadBuffer);
        for (int i = 0; i < _playerReadBuffer.Count; i++)
        {
            PlayerState player = _playerReadBuffer[i];
            if (!player.IsSpawned || !player.IsAlive)
            {
                if (player.ActiveNpcId != 0 || player.ActiveShopId != 0 || player.ActiveCraftingStationId != 0)
                    player.ClearInteractionContext();
                continue;
            }

            if (player.ActiveNpcId > 0)
            {
                // The NPC interaction is re-run every tick. A failure closes the context, and a
                // success rewrites the shop and crafting station ids from the interaction kind,
                // zeroing the one that does not apply.
                if (!_npcSystem.TryInteract(player.PlayerId, player.ActiveNpcId, _context.CurrentTick, out var interaction, out _))
                {
                    player.ClearInteractionContext();
                }
                else
                {
                    player.ActiveNpcId = interaction.NpcId;
                    player.ActiveShopId = interaction.Kind == NpcInteractionKind.OpenShop ? interaction.ShopId : 0;
                    player.ActiveCraftingStationId = interaction.Kind == NpcInteractionKind.OpenCraftingStation ? interaction.CraftingStationId : 0;
                }
            }
        }
    }

    /// <summary>
    /// Any failure reason not listed maps to BlockedFootprint.
    /// </summary>
    private static CommandRejectionReason MapBuildPlacementFailureReason(BuildPlacementFailureReason reason)
        => reason switch
        {
            BuildPlacementFailureReason.PlayerUnavailable => CommandRejectionReason.BuildPlacementPlayerUnavailable,
            BuildPlacementFailureReason.InvalidTemplate => CommandRejectionReason.BuildPlacementInvalidTemplate,
            BuildPlacementFailureReason.ArenaMismatch => CommandRejectionReason.BuildPlacementArenaUnavailable,
            BuildPlacementFailureReason.GridUnavailable => CommandRejectionReason.BuildPlacementGridUnavailable,
            BuildPlacementFailureReason.InvalidCell => CommandRejectionReason.BuildPlacementInvalidGridCell,
            BuildPlacementFailureReason.OutOfBounds => CommandRejectionReason.BuildPlacementOutOfBounds,
            BuildPlacementFailureReason.OutOfRange => CommandRejectionReason.BuildPlacementOutOfRange,
            BuildPlacementFailureReason.BlockedFootprint => CommandRejectionReason.BuildPlacementBlockedFootprint,
            BuildPlacementFailureReason.TooCloseToTower => CommandRejectionReason.BuildPlacementTooCloseToTower,
            BuildPlacementFailureReason.MissingMaterials => CommandRejectionReason.BuildPlacementMissingMaterials,
            BuildPlacementFailureReason.LineTooLong => CommandRejectionReason.BuildLineTooLong,
            _ => CommandRejectionReason.BuildPlacementBlockedFootprint
        };
}
