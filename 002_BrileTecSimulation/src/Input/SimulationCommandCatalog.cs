/*
 * Holds the fixed set of command types the simulation will take and answers membership questions
 * against it. The public list is the readable form, and a hash set built once from it when the
 * type initializes serves the lookups, so callers such as the diagnostic projection can check a
 * runtime type in constant time. Membership is by exact type: a command's runtime type must itself
 * appear in the list, and nothing is inferred from base types, interfaces or names. A new command
 * type must get its typeof entry here, or Contains reports it absent.
 */
using System.Collections.Generic;
using BrileTec.Shared.Combat;

namespace BrileTec.Simulation.Input;

/// <summary>
/// Closed allow-list of every command type the simulation accepts on its ordered command stream.
/// A command type that is not listed here is refused.
/// </summary>
internal static class SimulationCommandCatalog
{
    /// <summary>
    /// Order in this list has no effect on lookups, because Contains reads only the set built from
    /// it, and a type listed twice would collapse to one set entry. The list stays available for
    /// enumerating the accepted types, and membership checks go through Contains. As a static
    /// readonly field, the reference cannot be replaced after initialization.
    /// </summary>
    public static readonly IReadOnlyList<System.Type> Types =
    [
        typeof(AdminVisionInputCommand),
        typeof(AgentChatInputCommand),
        typeof(AgentControlCommand),
        typeof(AgentCooperationInputCommand),
        typeof(ArenaConfigProposeInputCommand),
        typeof(ArenaConfigStaffActionInputCommand),
        typeof(ArenaConfigVoteInputCommand),
        typeof(AssignPassiveSkillSlotInputCommand),
        typeof(AssignSkillSlotInputCommand),
        typeof(BindSettlerIdentityCommand),
        typeof(BotDespawnInputCommand),
        typeof(BotSpawnInputCommand),
        typeof(CastSkillInputCommand),
        typeof(ChatMessageInputCommand),
        typeof(CompanionControlInputCommand),
        typeof(CommanderConfigurationInputCommand),
        typeof(CommanderDecisionInputCommand),
        typeof(CommanderIdentityInputCommand),
        typeof(AdminAgentTravelInputCommand),
        typeof(CompanionDespawnInputCommand),
        typeof(CompanionSpawnInputCommand),
        typeof(ConversationDeliveryInputCommand),
        typeof(ConversationGenerationInputCommand),
        typeof(ConversationGuardedInputCommand),
        typeof(CraftRecipeInputCommand),
        typeof(DemolishTowerCommand),
        typeof(DepartureTruceRestoreCommand),
        typeof(DialogChoiceInputCommand),
        typeof(EdgeWalkCrossInputCommand),
        typeof(EquipItemInputCommand),
        typeof(FleetBotChatInputCommand),
        typeof(FleetBotSpawnInputCommand),
        typeof(GodModeInputCommand),
        typeof(GoldClaimInputCommand),
        typeof(GrantAdminBoundSetInputCommand),
        typeof(GuideProgressInputCommand),
        typeof(HostAttackTimingCommand),
        typeof(HostDamageCommand),
        typeof(HostRepositionPlayerCommand),
        typeof(HostSeatPlayerCommand),
        typeof(HostStatusCommand),
        typeof(ImportPortableCombatProfileCommand),
        typeof(InventoryDropItemInputCommand),
        typeof(InventorySplitStackInputCommand),
        typeof(InventorySwapSlotsInputCommand),
        typeof(LootTakeAllInputCommand),
        typeof(LootTakeItemInputCommand),
        typeof(MarketBuyListingInputCommand),
        typeof(MarketCancelListingInputCommand),
        typeof(MarketCreateListingInputCommand),
        typeof(MarketDeliveryGrantInputCommand),
        typeof(MarketRestoreCommand),
        typeof(MeleeAttackCommand),
        typeof(MeleeAttackModifierCommand),
        typeof(MoveCommand),
        typeof(NpcInteractInputCommand),
        typeof(PartyAcceptInputCommand),
        typeof(PartyDeclineInputCommand),
        typeof(PartyInviteInputCommand),
        typeof(PartyKickInputCommand),
        typeof(PartyLeaveInputCommand),
        typeof(PersistentCompanionSpawnInputCommand),
        typeof(PlaceBuildBatchCommand),
        typeof(PlaceBuildLineCommand),
        typeof(PlaceTowerCommand),
        typeof(PlayerSquadInputCommand),
        typeof(QuestAcceptInputCommand),
        typeof(QuestClaimInputCommand),
        typeof(RangedReleaseCommand),
        typeof(RecordClanMembershipCommand),
        typeof(WorldLabStrategyInputCommand),
        typeof(ResetArenaWaveCommand),
        typeof(ResetServerCommand),
        typeof(ReservePortableCombatActorCommand),
        typeof(RespawnCommand),
        typeof(SelectClassInputCommand),
        typeof(SetAppearanceInputCommand),
        typeof(SelectedUnitOrderInputCommand),
        typeof(SelectTargetInputCommand),
        typeof(SetAgentMoraleCommand),
        typeof(SetDiplomacyInputCommand),
        typeof(SetDiplomacyRelationCommand),
        typeof(SetSquadDoctrineCommand),
        typeof(SettlementDepositInputCommand),
        typeof(SettlementDisbandInputCommand),
        typeof(SettlementFoundInputCommand),
        typeof(SettlementGateSetOpenInputCommand),
        typeof(SettlementLeaveInputCommand),
        typeof(SettlementMembershipInputCommand),
        typeof(SettlementPardonInputCommand),
        typeof(SettlementRepairInputCommand),
        typeof(SettlementRestoreCommand),
        typeof(SettlementSetRoleInputCommand),
        typeof(SetWeatherInputCommand),
        typeof(ShopBuyInputCommand),
        typeof(ShopSellInputCommand),
        typeof(SkillChannelAimCommand),
        typeof(SpawnCreatureCommand),
        typeof(SquadOrderInputCommand),
        typeof(StartWaveCommand),
        typeof(SwitchWeaponInputCommand),
        typeof(TeleportCommand),
        typeof(TradeCancelInputCommand),
        typeof(TradeConfirmInputCommand),
        typeof(TradeProposeInputCommand),
        typeof(TradeRespondInputCommand),
        typeof(TradeUpdateOfferInputCommand),
        typeof(TravelInputCommand),
        typeof(UnbindSettlerIdentityCommand),
        typeof(UnequipItemInputCommand),
        typeof(UpgradeSkillInputCommand),
        typeof(UseInventoryItemInputCommand),
        typeof(WaveParticipationInputCommand),
        typeof(WorldPickupClaimInputCommand),
        typeof(WorldPropertyRestoreCommand)
    ];

    /// <summary>
    /// Must stay declared after Types. Static field initializers run in textual order, so moving
    /// this line above the list would pass a null collection to the HashSet constructor and the
    /// type initializer would throw. Default Type equality is used, so two entries match only when
    /// they are the same runtime type.
    /// </summary>
    private static readonly HashSet<System.Type> s_types = new(Types);

    /// <summary>
    /// Exact-match lookup: for a class derived from a listed command, GetType returns the derived
    /// type, which is not in the set, so the answer is false. A null argument yields false rather
    /// than throwing, since HashSet accepts a null probe.
    /// </summary>
    public static bool Contains(System.Type commandType) => s_types.Contains(commandType);
}
