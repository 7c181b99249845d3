/*
 * Tracks each player's quests from acceptance through objective progress to reward claim, driven
 * by game events and by NPC-gated commands. Accept, grant and claim commands validate the player,
 * the quest definition, prerequisites and level, then create or consume a QuestProgressState in
 * the player's Active map. Event handlers registered in the constructor scan every active quest of
 * the affected player and advance matching objectives through IncreaseObjectiveProgress, then
 * promote the quest to Ready via UpdateQuestCompletionState. Claiming stages item rewards on a
 * scratch inventory before granting experience and money, then moves the quest out of Active.
 * BuildSnapshot turns definitions plus player state into the journal view, using the quest-to-NPC
 * index built once at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Npcs;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Quests;

public sealed class QuestSystem
{
    private readonly SimulationContext _context;
    private readonly GameDataCatalog _data;
    private readonly InventorySystem _inventorySystem;
    private readonly ProgressionSystem _progressionSystem;
    private readonly NpcSystem _npcSystem;
    private readonly IWalletService _walletService;
    /// <summary>
    /// Maps quest id to the NPC id whose definition lists it; filled once by BuildQuestNpcIndex
    /// from the catalog and read by BuildSnapshot. Quests missing from this index never appear in
    /// snapshots.
    /// </summary>
    private readonly Dictionary<int, int> _questNpcIndex = new();

    public QuestSystem(
        SimulationContext context,
        GameDataCatalog data,
        InventorySystem inventorySystem,
        ProgressionSystem progressionSystem,
        NpcSystem npcSystem,
        IWalletService walletService)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _data = data ?? throw new ArgumentNullException(nameof(data));
        _inventorySystem = inventorySystem ?? throw new ArgumentNullException(nameof(inventorySystem));
        _progressionSystem = progressionSystem ?? throw new ArgumentNullException(nameof(progressionSystem));
        _npcSystem = npcSystem ?? throw new ArgumentNullException(nameof(npcSystem));
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));

        // The index is built before any subscription, so it is ready before any handler or
        // snapshot can run.
        BuildQuestNpcIndex();

        // Every handler registers with the same order value of 30; each one only touches the quest
        // state of the player named in its event.
        _context.EventBus.Subscribe<EntityDiedEvent>(OnEntityDied, order: 30);
        _context.EventBus.Subscribe<LevelUpEvent>(OnLevelUp, order: 30);
        _context.EventBus.Subscribe<NpcInteractionEvent>(OnNpcInteraction, order: 30);
        _context.EventBus.Subscribe<ItemCollectedEvent>(OnItemCollected, order: 30);
        _context.EventBus.Subscribe<RecipeCraftedEvent>(OnRecipeCrafted, order: 30);
        _context.EventBus.Subscribe<PlayerWaveCompletedEvent>(OnPlayerWaveCompleted, order: 30);
        _context.EventBus.Subscribe<BuildPiecePlacedEvent>(OnBuildPiecePlaced, order: 30);
        _context.EventBus.Subscribe<DecisionChosenEvent>(OnDecisionChosen, order: 30);
    }

    /// <summary>
    /// Runs checks in a fixed order and reports the first failing one through failure and error; on
    /// success the new quest is stored in player.Quests.Active and true is returned.
    /// </summary>
    public bool TryAccept(
        PlayerState player,
        int npcId,
        int questId,
        int currentTick,
        out QuestCommandFailure failure,
        out string? error)
    {
        failure = QuestCommandFailure.None;
        error = null;

        if (player is null || !player.IsSpawned)
        {
            failure = QuestCommandFailure.PlayerNotReady;
            error = "Player not ready.";
            return false;
        }

        // The NPC must be the player's current interaction partner and still pass
        // NpcSystem.TryInteract; the resolved NpcState is discarded here.
        if (!TryValidateNpcContext(player, npcId, currentTick, out _, out failure, out error))
        {
            return false;
        }

        if (!_data.TryGetQuest(questId, out QuestDefinition quest))
        {
            failure = QuestCommandFailure.QuestNotFound;
            error = "Quest not found.";
            return false;
        }

        // Retired quests are reported as QuestNotFound, so callers cannot tell them apart from
        // unknown ids by failure code alone.
        if (quest.IsRetired)
        {
            failure = QuestCommandFailure.QuestNotFound;
            error = "This introduction has been replaced by First Watch.";
            return false;
        }

        if (!NpcOffersQuest(npcId, questId))
        {
            failure = QuestCommandFailure.NpcDoesNotOfferQuest;
            error = "That NPC does not offer this quest.";
            return false;
        }

        if (player.Quests.Active.ContainsKey(questId))
        {
            failure = QuestCommandFailure.AlreadyActive;
            error = "Quest is already active.";
            return false;
        }

        // Repeatable quests ignore the Completed set, because TryClaim never adds them to it.
        if (!quest.IsRepeatable && player.Quests.Completed.Contains(questId))
        {
            failure = QuestCommandFailure.AlreadyCompleted;
            error = "Quest already completed.";
            return false;
        }

        if (!ArePrerequisitesSatisfied(player, quest))
        {
            failure = QuestCommandFailure.PrerequisitesNotMet;
            error = "Quest prerequisites are not met.";
            return false;
        }

        // A RequiredLevel of 0 or below is treated as 1, so every quest needs at least level 1.
        int requiredLevel = Math.Max(1, quest.RequiredLevel);
        if (player.Progression.Level < requiredLevel)
        {
            failure = QuestCommandFailure.LevelTooLow;
            error = "Level requirement not met.";
            return false;
        }

        // Progress starts as one zeroed counter per objective; InitializeObjectiveProgress may
        // then credit objectives the player already meets.
        var state = new QuestProgressState(questId, quest.Objectives.Count, QuestLifecycleState.Active)
        {
            LastUpdatedTick = currentTick
        };

        InitializeObjectiveProgress(player, quest, state, currentTick);
        // A quest whose objectives are all met at acceptance (for example a ReachLevel objective
        // the player has already reached) goes straight to Ready and can be claimed at once.
        if (IsQuestComplete(quest, state))
        {
            state.State = QuestLifecycleState.Ready;
        }

        player.Quests.Active[questId] = state;
        return true;
    }

    /// <summary>
    /// Same checks and state creation as TryAccept, but with no NPC interaction or offer check, so
    /// it can hand out a quest without the player standing at an NPC.
    /// </summary>
    public bool TryGrantDirect(
        PlayerState player,
        int questId,
        int currentTick,
        out QuestCommandFailure failure,
        out string? error)
    {
        failure = QuestCommandFailure.None;
        error = null;

        if (player is null || !player.IsSpawned)
        {
            failure = QuestCommandFailure.PlayerNotReady;
            error = "Player not ready.";
            return false;
        }

        if (!_data.TryGetQuest(questId, out QuestDefinition quest))
        {
            failure = QuestCommandFailure.QuestNotFound;
            error = "Quest not found.";
            return false;
        }

        if (quest.IsRetired)
        {
            failure = QuestCommandFailure.QuestNotFound;
            error = "This introduction has been replaced by First Watch.";
            return false;
        }

        if (player.Quests.Active.ContainsKey(questId))
        {
            failure = QuestCommandFailure.AlreadyActive;
            error = "Quest is already active.";
            return false;
        }

        if (!quest.IsRepeatable && player.Quests.Completed.Contains(questId))
        {
            failure = QuestCommandFailure.AlreadyCompleted;
            error = "Quest already completed.";
            return false;
        }

        if (!ArePrerequisitesSatisfied(player, quest))
        {
            failure = QuestCommandFailure.PrerequisitesNotMet;
            error = "Quest prerequisites are not met.";
            return false;
        }

        int requiredLevel = Math.Max(1, quest.RequiredLevel);
        if (player.Progression.Level < requiredLevel)
        {
            failure = QuestCommandFailure.LevelTooLow;
            error = "Level requirement not met.";
            return false;
        }

        var state = new QuestProgressState(questId, quest.Objectives.Count, QuestLifecycleState.Active)
        {
            LastUpdatedTick = currentTick
        };

        InitializeObjectiveProgress(player, quest, state, currentTick);
        if (IsQuestComplete(quest, state))
        {
            state.State = QuestLifecycleState.Ready;
        }

        player.Quests.Active[questId] = state;
        return true;
    }

    /// <summary>
    /// Succeeds only for an active quest in the Ready state handled by the given NPC; item rewards
    /// are checked and applied before experience and money, so an inventory failure leaves the
    /// quest Ready and grants nothing.
    /// </summary>
    public bool TryClaim(
        PlayerState player,
        int npcId,
        int questId,
        int currentTick,
        out QuestCommandFailure failure,
        out string? error)
    {
        failure = QuestCommandFailure.None;
        error = null;

        if (player is null || !player.IsSpawned)
        {
            failure = QuestCommandFailure.PlayerNotReady;
            error = "Player not ready.";
            return false;
        }

        if (!TryValidateNpcContext(player, npcId, currentTick, out _, out failure, out error))
        {
            return false;
        }

        if (!_data.TryGetQuest(questId, out QuestDefinition quest))
        {
            failure = QuestCommandFailure.QuestNotFound;
            error = "Quest not found.";
            return false;
        }

        // Claiming uses the same offer list as accepting, so a quest must be turned in to an NPC
        // that lists it.
        if (!NpcOffersQuest(npcId, questId))
        {
            failure = QuestCommandFailure.NpcDoesNotOfferQuest;
            error = "That NPC does not handle this quest.";
            return false;
        }

        if (!player.Quests.Active.TryGetValue(questId, out QuestProgressState state))
        {
            failure = QuestCommandFailure.QuestNotActive;
            error = "Quest is not active.";
            return false;
        }

        if (state.State != QuestLifecycleState.Ready)
        {
            failure = QuestCommandFailure.QuestNotClaimable;
            error = "Quest is not claimable yet.";
            return false;
        }

        // Rewards are staged on a scratch inventory whose slot array is a fresh copy, so several
        // reward items are checked against space already taken by earlier ones in the same claim.
        InventoryComponent inventoryScratch = CloneInventoryState(player.InventoryState);

        foreach (QuestRewardItem rewardItem in quest.Rewards.Items)
        {
            // Negative quantities clamp to 0 and, with non-positive template ids, are skipped
            // rather than failing the claim.
            int quantity = Math.Max(0, rewardItem.Quantity);
            if (rewardItem.ItemTemplateId <= 0 || quantity <= 0)
            {
                continue;
            }

            // CanFitBag is checked first, and the amount AddBagItem actually added is compared as
            // well; either shortfall aborts the claim before the scratch inventory is assigned to
            // the player.
            if (!_inventorySystem.CanFitBag(inventoryScratch, rewardItem.ItemTemplateId, quantity))
            {
                failure = QuestCommandFailure.RewardInventoryFull;
                error = "Not enough inventory space for rewards.";
                return false;
            }

            int added = _inventorySystem.AddBagItem(
                ref inventoryScratch,
                player.PlayerId,
                rewardItem.ItemTemplateId,
                quantity,
                false,
                currentTick);

            if (added != quantity)
            {
                failure = QuestCommandFailure.RewardInventoryFull;
                error = "Not enough inventory space for rewards.";
                return false;
            }
        }

        // The scratch inventory becomes the player's only after every reward item fits; UI slots
        // are refreshed from it right away.
        player.InventoryState = inventoryScratch;
        player.ProjectInventoryToUiSlots();

        // Experience and money are granted only when positive; the money credit carries the quest
        // id and QuestReward reason.
        if (quest.Rewards.Experience > 0)
        {
            _progressionSystem.GrantExperience(player, quest.Rewards.Experience, currentTick);
        }

        if (quest.Rewards.Money > 0)
        {
            _walletService.Credit(player, quest.Rewards.Money, WalletTransactionReason.QuestReward, questId, currentTick);
        }

        // The quest leaves Active in every successful claim; only non-repeatable quests are
        // recorded as completed, so repeatable ones can be accepted again.
        player.Quests.Active.Remove(questId);
        if (!quest.IsRepeatable)
        {
            player.Quests.Completed.Add(questId);
        }

        return true;
    }

    /// <summary>
    /// Adjusts an in-progress quest 24 once per player: Ready quests are left untouched, and the
    /// scenario flag guards against running again, since Add returns false when the flag is already
    /// set.
    /// </summary>
    public void ReconcileLegacyProgress(PlayerState player)
    {
        if (!player.Quests.Active.TryGetValue(24, out QuestProgressState legacy))
        {
            return;
        }

        if (legacy.State == QuestLifecycleState.Ready)
        {
            return;
        }

        if (!player.Scenario.Flags.Add("chapter1.quest24.materials.v2"))
        {
            return;
        }

        // The quest needs at least four objective counters; objective 3 is zeroed and then
        // InitializeObjectiveProgress recomputes it (and the others) from current level, encounter
        // flags and inventory.
        if (legacy.ObjectiveProgress.Length <= 3)
        {
            return;
        }

        legacy.ObjectiveProgress[3] = 0;

        if (_data.TryGetQuest(24, out QuestDefinition quest))
        {
            InitializeObjectiveProgress(player, quest, legacy, _context.CurrentTick);
        }
    }

    /// <summary>
    /// Produces the journal view for one player; an unspawned or null player gets
    /// QuestStateSnapshot.Empty.
    /// </summary>
    public QuestStateSnapshot BuildSnapshot(PlayerState player)
    {
        if (player is null || !player.IsSpawned)
        {
            return QuestStateSnapshot.Empty;
        }

        // questOpen and questNpcId describe whether the player's active NPC is currently
        // interactable and offers any quests.
        bool questOpen = TryResolveQuestOpenState(player, _context.CurrentTick, out int questNpcId);

        var entries = new List<QuestEntrySnapshot>(_data.Quests.Count);
        // Quests with a journal group come first, sorted by group name ordinally, then by
        // SuggestedOrder and id; quests with no group sort after all grouped ones.
        foreach (QuestDefinition quest in _data.Quests.Values
                     .OrderBy(static q => string.IsNullOrEmpty(q.JournalGroup) ? 1 : 0)
                     .ThenBy(static q => q.JournalGroup, StringComparer.Ordinal)
                     .ThenBy(static q => q.SuggestedOrder)
                     .ThenBy(static q => q.Id))
        {
            if (!_questNpcIndex.TryGetValue(quest.Id, out int resolvedNpcId))
            {
                continue;
            }

            QuestLifecycleState lifecycle;
            int[] progress;

            // Active state wins over everything; a non-repeatable completed quest shows as Claimed
            // with full progress; otherwise the quest is hidden if retired, blocked by
            // prerequisites or above the player's level, and shown as Available with zero progress
            // if not.
            if (player.Quests.Active.TryGetValue(quest.Id, out QuestProgressState active))
            {
                lifecycle = active.State;
                progress = active.ObjectiveProgress;
            }
            else if (!quest.IsRepeatable && player.Quests.Completed.Contains(quest.Id))
            {
                lifecycle = QuestLifecycleState.Claimed;
                progress = BuildCompletedObjectiveProgress(quest);
            }
            else if (quest.IsRetired || !ArePrerequisitesSatisfied(player, quest) ||
                     player.Progression.Level < Math.Max(1, quest.RequiredLevel))
            {
                continue;
            }
            else
            {
                lifecycle = QuestLifecycleState.Available;
                progress = new int[quest.Objectives.Count];
            }

            var objectiveSnapshots = new QuestObjectiveProgressSnapshot[quest.Objectives.Count];
            for (int objectiveIndex = 0; objectiveIndex < quest.Objectives.Count; objectiveIndex++)
            {
                QuestObjectiveDefinition objective = quest.Objectives[objectiveIndex];
                // Progress is clamped into 0..required for display and missing counters read as 0;
                // for example a stored 7 against a Count of 5 shows 5 of 5.
                int required = Math.Max(1, objective.Count);
                int current = objectiveIndex < progress.Length
                    ? Math.Clamp(progress[objectiveIndex], 0, required)
                    : 0;

                objectiveSnapshots[objectiveIndex] = new QuestObjectiveProgressSnapshot(objective.Type, objective.TargetId, current, required);
            }

            entries.Add(new QuestEntrySnapshot(quest.Id, resolvedNpcId, quest.Title, quest.Description, lifecycle, objectiveSnapshots, quest.Rewards.Experience, quest.Rewards.Money));
        }

        // An empty result uses Array.Empty rather than the allocated list.
        return new QuestStateSnapshot(questOpen, questNpcId, entries.Count > 0 ? entries : Array.Empty<QuestEntrySnapshot>());
    }

    /// <summary>
    /// Resolves whether a quest dialog can be open: the player's ActiveNpcId must be positive,
    /// TryInteract must succeed for it, and the NPC state must list at least one quest id.
    /// </summary>
    private bool TryResolveQuestOpenState(PlayerState player, int currentTick, out int npcId)
    {
        npcId = 0;
        if (player is null || !player.IsSpawned || player.ActiveNpcId <= 0)
        {
            return false;
        }

        // The NPC id returned is taken from the interaction event rather than from ActiveNpcId
        // directly.
        if (!_npcSystem.TryInteract(player.PlayerId, player.ActiveNpcId, currentTick, out NpcInteractionEvent evt, out string? _))
        {
            return false;
        }

        NpcState? npc = _context.GetNpcIfExists(evt.NpcId);
        if (npc is null || npc.QuestIds is null || npc.QuestIds.Length == 0)
        {
            return false;
        }

        npcId = evt.NpcId;
        return true;
    }

    /// <summary>
    /// Two paths: when the dead entity has an AI agent and either carries credit ids or is not a
    /// player, every resolved PvE participant gets creature-kill credit using the agent's template
    /// id; otherwise only the killer, if a player with active quests, is credited.
    /// </summary>
    private void OnEntityDied(EntityDiedEvent evt)
    {
        AIAgentState? agent = _context.GetAgentIfExists(evt.EntityId);
        if (agent is not null && (evt.PlayerCreditIds is not null || _context.GetPlayerIfExists(evt.EntityId) is null))
        {
            foreach (int playerId in PveParticipation.ResolveRecipients(_context, evt, agent))
            {
                PlayerState? recipient = _context.GetPlayerIfExists(playerId);
                if (recipient is not null)
                {
                    ProgressDeathObjectives(recipient, evt, agent.CreatureTemplateId, targetWasPlayer: false);
                }
            }
            return;
        }

        // A non-positive killer id means there is no one to credit on the fallback path.
        if (evt.KillerEntityId <= 0)
            return;

        PlayerState? player = _context.GetPlayerIfExists(evt.KillerEntityId);
        if (player is null || player.Quests.Active.Count == 0)
            return;

        // On the fallback path the creature template id is 0, so a non-player victim without an
        // agent only advances KillCreature objectives whose TargetId is 0 or below.
        bool targetWasPlayer = _context.GetPlayerIfExists(evt.EntityId) is not null;
        ProgressDeathObjectives(player, evt, creatureTemplateId: 0, targetWasPlayer);
    }

    /// <summary>
    /// Adds one to each matching kill objective of every active quest: KillCreature when the target
    /// was not a player and the template matches, KillPlayer when it was and the entity id matches;
    /// a TargetId of 0 or below matches any target.
    /// </summary>
    private void ProgressDeathObjectives(
        PlayerState player,
        EntityDiedEvent evt,
        int creatureTemplateId,
        bool targetWasPlayer)
    {
        foreach (QuestProgressState state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out QuestDefinition quest))
                continue;

            bool changed = false;
            for (int i = 0; i < quest.Objectives.Count; i++)
            {
                QuestObjectiveDefinition objective = quest.Objectives[i];
                int required = Math.Max(1, objective.Count);

                if (!targetWasPlayer && objective.Type == QuestObjectiveType.KillCreature)
                {
                    if (objective.TargetId <= 0 || objective.TargetId == creatureTemplateId)
                    {
                        changed |= IncreaseObjectiveProgress(state, i, amount: 1, required);
                    }
                }
                else if (objective.Type == QuestObjectiveType.KillPlayer && targetWasPlayer)
                {
                    if (objective.TargetId <= 0 || objective.TargetId == evt.EntityId)
                    {
                        changed |= IncreaseObjectiveProgress(state, i, amount: 1, required);
                    }
                }
            }

            // The tick and completion state are only touched when some counter actually moved.
            if (changed)
            {
                state.LastUpdatedTick = evt.Tick;
                UpdateQuestCompletionState(quest, state);
            }
        }
    }

    /// <summary>
    /// For ReachLevel objectives, TargetId holds the level and Count the progress units; reaching
    /// the level fills the objective in one step. Example: TargetId 5, Count 1, NewLevel 6 sets
    /// progress to 1.
    /// </summary>
    private void OnLevelUp(LevelUpEvent evt)
    {
        PlayerState? player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player is null || player.Quests.Active.Count == 0)
            return;

        foreach (QuestProgressState state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out QuestDefinition quest))
                continue;

            bool changed = false;
            for (int i = 0; i < quest.Objectives.Count; i++)
            {
                QuestObjectiveDefinition objective = quest.Objectives[i];
                if (objective.Type != QuestObjectiveType.ReachLevel)
                    continue;

                int requiredLevel = Math.Max(1, objective.TargetId);
                int required = Math.Max(1, objective.Count);
                if (evt.NewLevel >= requiredLevel)
                {
                    changed |= IncreaseObjectiveProgress(state, i, amount: required, required: required);
                }
            }

            if (changed)
            {
                state.LastUpdatedTick = evt.Tick;
                UpdateQuestCompletionState(quest, state);
            }
        }
    }

    /// <summary>
    /// Adds one to each TalkToNpc objective whose TargetId matches the interacted NPC, or to any
    /// TalkToNpc objective with TargetId 0 or below.
    /// </summary>
    private void OnNpcInteraction(NpcInteractionEvent evt)
    {
        PlayerState? player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player is null || player.Quests.Active.Count == 0)
            return;

        foreach (QuestProgressState state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out QuestDefinition quest))
                continue;

            bool changed = false;
            for (int i = 0; i < quest.Objectives.Count; i++)
            {
                QuestObjectiveDefinition objective = quest.Objectives[i];
                if (objective.Type != QuestObjectiveType.TalkToNpc)
                    continue;

                int required = Math.Max(1, objective.Count);
                if (objective.TargetId <= 0 || objective.TargetId == evt.NpcId)
                {
                    changed |= IncreaseObjectiveProgress(state, i, amount: 1, required);
                }
            }

            if (changed)
            {
                state.LastUpdatedTick = evt.Tick;
                UpdateQuestCompletionState(quest, state);
            }
        }
    }

    /// <summary>
    /// Adds the collected quantity to matching CollectItem objectives, capped at the required
    /// count; quantities of 0 or below change nothing.
    /// </summary>
    private void OnItemCollected(ItemCollectedEvent evt)
    {
        PlayerState? player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player is null || player.Quests.Active.Count == 0)
            return;

        foreach (QuestProgressState state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out QuestDefinition quest))
                continue;

            bool changed = false;
            for (int i = 0; i < quest.Objectives.Count; i++)
            {
                QuestObjectiveDefinition objective = quest.Objectives[i];
                if (objective.Type != QuestObjectiveType.CollectItem)
                    continue;

                int required = Math.Max(1, objective.Count);
                if (objective.TargetId <= 0 || objective.TargetId == evt.ItemTemplateId)
                {
                    changed |= IncreaseObjectiveProgress(state, i, evt.Quantity, required);
                }
            }

            if (changed)
            {
                state.LastUpdatedTick = evt.Tick;
                UpdateQuestCompletionState(quest, state);
            }
        }
    }

    /// <summary>
    /// Adds the crafted quantity to matching CraftRecipe objectives, matched by recipe id or by a
    /// wildcard TargetId of 0 or below.
    /// </summary>
    private void OnRecipeCrafted(RecipeCraftedEvent evt)
    {
        PlayerState? player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player is null || player.Quests.Active.Count == 0)
            return;

        foreach (QuestProgressState state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out QuestDefinition quest))
                continue;

            bool changed = false;
            for (int i = 0; i < quest.Objectives.Count; i++)
            {
                QuestObjectiveDefinition objective = quest.Objectives[i];
                if (objective.Type != QuestObjectiveType.CraftRecipe)
                    continue;

                int required = Math.Max(1, objective.Count);
                if (objective.TargetId <= 0 || objective.TargetId == evt.RecipeId)
                {
                    changed |= IncreaseObjectiveProgress(state, i, evt.Quantity, required);
                }
            }

            if (changed)
            {
                state.LastUpdatedTick = evt.Tick;
                UpdateQuestCompletionState(quest, state);
            }
        }
    }

    /// <summary>
    /// Adds one per placed piece to PlaceBuildPiece objectives matched by build piece template id
    /// or wildcard.
    /// </summary>
    private void OnBuildPiecePlaced(BuildPiecePlacedEvent evt)
    {
        PlayerState? player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player is null || player.Quests.Active.Count == 0)
            return;

        foreach (QuestProgressState state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out QuestDefinition quest))
                continue;

            bool changed = false;
            for (int i = 0; i < quest.Objectives.Count; i++)
            {
                QuestObjectiveDefinition objective = quest.Objectives[i];
                if (objective.Type != QuestObjectiveType.PlaceBuildPiece)
                    continue;

                int required = Math.Max(1, objective.Count);
                if (objective.TargetId <= 0 || objective.TargetId == evt.BuildPieceTemplateId)
                {
                    changed |= IncreaseObjectiveProgress(state, i, amount: 1, required);
                }
            }

            if (changed)
            {
                state.LastUpdatedTick = evt.Tick;
                UpdateQuestCompletionState(quest, state);
            }
        }
    }

    /// <summary>
    /// Adds one to MakeChoice objectives matched by decision point id or wildcard; the option
    /// chosen is not inspected.
    /// </summary>
    private void OnDecisionChosen(DecisionChosenEvent evt)
    {
        PlayerState? player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player is null || player.Quests.Active.Count == 0)
            return;

        foreach (QuestProgressState state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out QuestDefinition quest))
                continue;

            bool changed = false;
            for (int i = 0; i < quest.Objectives.Count; i++)
            {
                QuestObjectiveDefinition objective = quest.Objectives[i];
                if (objective.Type != QuestObjectiveType.MakeChoice)
                    continue;

                int required = Math.Max(1, objective.Count);
                if (objective.TargetId <= 0 || objective.TargetId == evt.DecisionPointId)
                {
                    changed |= IncreaseObjectiveProgress(state, i, amount: 1, required);
                }
            }

            if (changed)
            {
                state.LastUpdatedTick = evt.Tick;
                UpdateQuestCompletionState(quest, state);
            }
        }
    }

    private void OnPlayerWaveCompleted(PlayerWaveCompletedEvent evt)
    {
        PlayerState? player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player is null || player.Quests.Active.Count == 0)
            return;

        // Arena indexes are zero-based while objective targets are wave numbers, so ArenaIndex 0
        // matches a CompleteWave objective with TargetId 1.
        int waveNumber = evt.ArenaIndex + 1;
        foreach (QuestProgressState state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out QuestDefinition quest))
                continue;

            bool changed = false;
            for (int i = 0; i < quest.Objectives.Count; i++)
            {
                QuestObjectiveDefinition objective = quest.Objectives[i];
                if (objective.Type != QuestObjectiveType.CompleteWave)
                    continue;

                int required = Math.Max(1, objective.Count);
                if (objective.TargetId <= 0 || objective.TargetId == waveNumber)
                {
                    changed |= IncreaseObjectiveProgress(state, i, amount: 1, required);
                }
            }

            if (changed)
            {
                state.LastUpdatedTick = evt.Tick;
                UpdateQuestCompletionState(quest, state);
            }
        }
    }

    /// <summary>
    /// Confirms the requested NPC is the player's active interaction partner and still
    /// interactable; once the id has matched, any later failure also clears the player's
    /// interaction context so stale state is dropped.
    /// </summary>
    private bool TryValidateNpcContext(
        PlayerState player,
        int npcId,
        int currentTick,
        out NpcState? npc,
        out QuestCommandFailure failure,
        out string? error)
    {
        npc = null;
        failure = QuestCommandFailure.None;
        error = null;

        if (npcId <= 0 || player.ActiveNpcId != npcId)
        {
            failure = QuestCommandFailure.NpcContextInvalid;
            error = "No active NPC interaction.";
            return false;
        }

        // NpcSystem's own error text is passed through when it gives one, with a default message
        // otherwise.
        if (!_npcSystem.TryInteract(player.PlayerId, npcId, currentTick, out _, out string? npcValidationError))
        {
            player.ClearInteractionContext();
            failure = QuestCommandFailure.NpcContextInvalid;
            error = npcValidationError ?? "NPC interaction expired.";
            return false;
        }

        npc = _context.GetNpcIfExists(npcId);
        if (npc is null)
        {
            player.ClearInteractionContext();
            failure = QuestCommandFailure.NpcContextInvalid;
            error = "NPC not found.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Adds amount to one counter and clamps the result into 0..required, returning true only when
    /// the stored value changed. Example: current 3, amount 5, required 5 stores 5 and returns
    /// true; a further call with amount 1 clamps back to 5 and returns false.
    /// </summary>
    private static bool IncreaseObjectiveProgress(QuestProgressState state, int objectiveIndex, int amount, int required)
    {
        // An out-of-range index or missing progress array is ignored rather than thrown, which
        // protects against counters shorter than the definition's objective list.
        if (state.ObjectiveProgress is null || objectiveIndex < 0 || objectiveIndex >= state.ObjectiveProgress.Length)
            return false;

        if (amount <= 0)
            return false;

        int current = state.ObjectiveProgress[objectiveIndex];
        int cappedRequired = Math.Max(1, required);
        int next = Math.Clamp(current + amount, 0, cappedRequired);
        if (next == current)
            return false;

        state.ObjectiveProgress[objectiveIndex] = next;
        return true;
    }

    /// <summary>
    /// Builds progress for a claimed quest with each objective at its required count, with a Count
    /// of 0 or below shown as 1.
    /// </summary>
    private static int[] BuildCompletedObjectiveProgress(QuestDefinition quest)
    {
        if (quest.Objectives.Count == 0)
        {
            return Array.Empty<int>();
        }

        int[] progress = new int[quest.Objectives.Count];
        for (int i = 0; i < quest.Objectives.Count; i++)
        {
            progress[i] = Math.Max(1, quest.Objectives[i].Count);
        }

        return progress;
    }

    /// <summary>
    /// Builds the scenario flag used to remember an encounter, for example id 7 gives
    /// "chapter1.encounter.7"; RecordEncounter sets it and InitializeObjectiveProgress reads it.
    /// </summary>
    internal static string EncounterFlag(int id) => $"chapter1.encounter.{id}";

    // Maps a legacy prerequisite id to the quest that replaced it.
    private static int LegacyReplacement(int id)
    {
        // Ids not listed map to themselves, so ArePrerequisitesSatisfied then checks the same id
        // twice.
        return id switch
        {
            1 => 57,
            27 => 57,
            2 => 49,
            28 => 49,
            35 => 49,
            3 => 50,
            29 => 50,
            4 => 50,
            30 => 51,
            36 => 51,
            37 => 48,
            _ => id,
        };
    }

    /// <summary>
    /// Handles an encounter once per player: if the flag was already present, nothing else runs.
    /// ReachEncounter objectives match only an exact TargetId here, with no wildcard.
    /// </summary>
    public void RecordEncounter(PlayerState player, int encounterId, int tick)
    {
        if (!player.Scenario.Flags.Add(EncounterFlag(encounterId)))
            return;

        foreach (QuestProgressState state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out QuestDefinition quest))
                continue;

            for (int i = 0; i < quest.Objectives.Count; i++)
            {
                if (quest.Objectives[i].Type == QuestObjectiveType.ReachEncounter &&
                    quest.Objectives[i].TargetId == encounterId)
                {
                    IncreaseObjectiveProgress(state, i, 1, Math.Max(1, quest.Objectives[i].Count));
                }
            }

            // Every active quest gets the new tick and a completion check, whether or not one of
            // its objectives matched.
            state.LastUpdatedTick = tick;
            UpdateQuestCompletionState(quest, state);
        }
    }

    /// <summary>
    /// Each required quest id must be completed, either itself or through its LegacyReplacement
    /// mapping; for example a prerequisite of 2 is also met by having completed 49. A null or empty
    /// list means no prerequisites.
    /// </summary>
    private static bool ArePrerequisitesSatisfied(PlayerState player, QuestDefinition quest)
    {
        if (quest.RequiredQuestIds is null || quest.RequiredQuestIds.Length == 0)
        {
            return true;
        }

        for (int i = 0; i < quest.RequiredQuestIds.Length; i++)
        {
            int prerequisite = quest.RequiredQuestIds[i];
            if (!player.Quests.Completed.Contains(prerequisite) &&
                !player.Quests.Completed.Contains(LegacyReplacement(prerequisite)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A quest with no objectives counts as complete at once; otherwise each counter must reach
    /// max(1, Count), with missing counters read as 0.
    /// </summary>
    private static bool IsQuestComplete(QuestDefinition quest, QuestProgressState state)
    {
        if (quest.Objectives.Count == 0)
        {
            return true;
        }

        for (int i = 0; i < quest.Objectives.Count; i++)
        {
            int required = Math.Max(1, quest.Objectives[i].Count);
            int current = state.ObjectiveProgress is not null && i < state.ObjectiveProgress.Length
                ? state.ObjectiveProgress[i]
                : 0;

            if (current < required)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Moves state forward to Ready only; a Ready quest is never set back, even if later progress
    /// data would no longer meet the objectives.
    /// </summary>
    private static void UpdateQuestCompletionState(QuestDefinition quest, QuestProgressState state)
    {
        if (state.State == QuestLifecycleState.Ready)
        {
            return;
        }

        if (IsQuestComplete(quest, state))
        {
            state.State = QuestLifecycleState.Ready;
        }
    }

    /// <summary>
    /// Checks the NPC's static definition, not its runtime state, for the quest id; an unknown NPC
    /// or a null list means no quests are offered.
    /// </summary>
    private bool NpcOffersQuest(int npcId, int questId)
    {
        if (!_data.TryGetNpc(npcId, out NpcDefinition npcDef))
            return false;

        return npcDef.QuestIds is not null && Array.IndexOf(npcDef.QuestIds, questId) >= 0;
    }

    /// <summary>
    /// Credits objectives the player already meets when a quest starts or is re-checked: ReachLevel
    /// and flagged ReachEncounter objectives are filled, and CollectItem counts items already held.
    /// Other objective types keep their stored value.
    /// </summary>
    private void InitializeObjectiveProgress(PlayerState player, QuestDefinition quest, QuestProgressState state, int currentTick)
    {
        for (int i = 0; i < quest.Objectives.Count; i++)
        {
            QuestObjectiveDefinition objective = quest.Objectives[i];
            int required = Math.Max(1, objective.Count);

            if (objective.Type == QuestObjectiveType.ReachLevel)
            {
                int requiredLevel = Math.Max(1, objective.TargetId);
                if (player.Progression.Level >= requiredLevel)
                {
                    state.ObjectiveProgress[i] = required;
                }
            }
            else if (objective.Type == QuestObjectiveType.ReachEncounter &&
                     player.Scenario.Flags.Contains(EncounterFlag(objective.TargetId)))
            {
                state.ObjectiveProgress[i] = required;
            }
            else if (objective.Type == QuestObjectiveType.CollectItem)
            {
                // Held items count toward collection up to the requirement. Example: slots holding
                // 2 and 5 of the template against a Count of 4 set progress to 4.
                int count = CountInventoryItem(player, objective.TargetId);
                if (count > 0)
                {
                    state.ObjectiveProgress[i] = Math.Min(required, count);
                }
            }
        }

        state.LastUpdatedTick = currentTick;
        UpdateQuestCompletionState(quest, state);
    }

    /// <summary>
    /// Sums quantities of the template across non-empty inventory slots; a template id of 0 or
    /// below, or no slot array, yields 0.
    /// </summary>
    private static int CountInventoryItem(PlayerState player, int templateId)
    {
        if (templateId <= 0 || player.InventoryState.Slots is null)
        {
            return 0;
        }

        int total = 0;
        foreach (ItemInstance item in player.InventoryState.Slots)
        {
            if (!item.IsEmpty && item.TemplateId == templateId)
            {
                total += item.Quantity;
            }
        }

        return total;
    }

    /// <summary>
    /// Returns a copy of the inventory whose Slots is a new array with the same items, or an empty
    /// array when the source has none, so the caller can pass it by ref to AddBagItem.
    /// </summary>
    private static InventoryComponent CloneInventoryState(InventoryComponent source)
    {
        InventoryComponent clone = source;
        if (source.Slots is null)
        {
            clone.Slots = Array.Empty<ItemInstance>();
            return clone;
        }

        clone.Slots = new ItemInstance[source.Slots.Length];
        Array.Copy(source.Slots, clone.Slots, source.Slots.Length);
        return clone;
    }

    /// <summary>
    /// When several NPCs list the same quest, the NPC enumerated last wins; quest ids of 0 or below
    /// are skipped.
    /// </summary>
    private void BuildQuestNpcIndex()
    {
        _questNpcIndex.Clear();
        foreach (NpcDefinition npc in _data.Npcs.Values)
        {
            if (npc.QuestIds is null)
                continue;

            for (int i = 0; i < npc.QuestIds.Length; i++)
            {
                int questId = npc.QuestIds[i];
                if (questId > 0)
                {
                    _questNpcIndex[questId] = npc.Id;
                }
            }
        }
    }
}
