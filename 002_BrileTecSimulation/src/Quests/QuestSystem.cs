/*
 * Keeps each player's quest journal: it accepts or grants quests, advances objectives from
 * gameplay events, and pays out rewards when a finished quest is claimed. The constructor builds a
 * quest-to-NPC lookup from the catalog and subscribes eight event handlers. Each handler walks the
 * player's active quests, raises matching objective counters through IncreaseObjectiveProgress,
 * then calls UpdateQuestCompletionState, which moves a quest to Claimable once every counter
 * reaches its required count. All per-player state lives on the player (Quests.Active,
 * Quests.Completed, Scenario.Flags). The only per-player data this class keeps is the First Watch
 * movement tally, and the First Watch intro quest must have its objectives finished in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Networking;
using Player = BrileTec.Simulation.PlayerState;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Progression;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.Npcs;

namespace BrileTec.Simulation.Quests;

public sealed class QuestSystem
{
    /// <summary>
    /// Quest whose objectives are gated in order by IsFirstWatchObjectiveReady; every other quest
    /// lets objectives progress in any order.
    /// </summary>
    internal const int FirstWatchIntroQuestId = 63;
    /// <summary>
    /// Encounter recorded by ObserveFirstWatchMovement once the player has moved
    /// FirstWatchMovementMeters.
    /// </summary>
    internal const int FirstWatchMovementEncounterId = 106;
    /// <summary>
    /// Encounter recorded by ObserveFirstWatchMovement when a jumpable fence is cleared after the
    /// movement objective is done.
    /// </summary>
    internal const int FirstWatchFenceEncounterId = 107;
    /// <summary>
    /// Total distance needed, summed from per-call displacements, before the movement encounter is
    /// recorded.
    /// </summary>
    internal const float FirstWatchMovementMeters = 10f;

    private readonly SimulationContext _context;
    private readonly GameDataCatalog _data;
    private readonly InventorySystem _inventorySystem;
    private readonly ProgressionSystem _progressionSystem;
    private readonly NpcSystem _npcSystem;
    private readonly IWalletService _walletService;
    /// <summary>
    /// Quest id to the NPC that lists it, filled once by BuildQuestNpcIndex; BuildSnapshot leaves
    /// out any quest with no entry here.
    /// </summary>
    private readonly Dictionary<int, int> _questNpcIndex = new();
    /// <summary>
    /// Running movement total per player id. The stored PlayerState reference lets a total left by
    /// another player object under the same id be ignored instead of carried over.
    /// </summary>
    private readonly Dictionary<int, (PlayerState Player, float Meters)> _firstWatchMovement = new();

    /// <summary>
    /// Arguments are player id, quest id, milestone name ("Accepted", "Granted" or "Claimed") and
    /// the tick.
    /// </summary>
    public event Action<int, int, string, int>? MilestoneReached;

    /// <summary>
    /// Feeds per-move displacement into the First Watch intro quest: it accumulates distance toward
    /// the movement encounter, and after that encounter it turns a cleared fence into the fence
    /// encounter.
    /// </summary>
    public void ObserveFirstWatchMovement(int playerId, float displacement, bool clearedJumpableFence)
    {
        // Any failed precondition drops the player's movement total, so distance walked while
        // dead, unspawned, outside arena 0 or without the active intro quest never counts later.
        var p = _context.GetPlayerIfExists(playerId);
        if (p is null || !p.IsAlive || !p.IsSpawned || p.ArenaIndex != 0
            || !p.Quests.Active.TryGetValue(FirstWatchIntroQuestId, out var state)
            || state.State != QuestLifecycleState.Active || state.ObjectiveProgress.Length < 4
            || !_data.TryGetQuest(FirstWatchIntroQuestId, out var quest)) { _firstWatchMovement.Remove(playerId); return; }
        // Displacements that are NaN, infinite, zero, negative or above 2 are ignored without
        // resetting the total gathered so far.
        if (!float.IsFinite(displacement) || displacement <= 0f || displacement > 2f) return;
        // Objective 0's progress decides which phase applies; the required count is floored at 1,
        // so a Count of 0 still needs one unit.
        var movementComplete = state.ObjectiveProgress[0] >= Math.Max(1, quest.Objectives[0].Count);
        if (!movementComplete)
        {
            // Starts from zero when there is no entry or the entry belongs to a different player
            // object. Example: 4.5 stored plus 0.8 gives 5.3, still under 10.
            float meters = _firstWatchMovement.TryGetValue(playerId, out var m) && ReferenceEquals(m.Player, p) ? m.Meters : 0f;
            meters += displacement;
            _firstWatchMovement[playerId] = (p, meters);
            // Crossing the threshold records the encounter once. The total is then dropped, and
            // because RecordEncounter adds a scenario flag, later moves cannot record it twice.
            if (meters >= FirstWatchMovementMeters)
            {
                RecordEncounter(p, FirstWatchMovementEncounterId, _context.CurrentTick);
                _firstWatchMovement.Remove(playerId);
            }
        }
        // The fence only counts after movement is complete and objective 1 is reachable in order;
        // RecordEncounter's flag check keeps repeated fence clears from counting more than once.
        if (movementComplete && clearedJumpableFence && IsFirstWatchObjectiveReady(quest, state, 1))
            RecordEncounter(p, FirstWatchFenceEncounterId, _context.CurrentTick);
    }

    /// <summary>
    /// For the intro quest, objective index is ready only when the quest is Active, index is within
    /// the progress array, and every earlier objective has reached max(1, Count). Example: index 2
    /// needs progress[0] and progress[1] both full. Any other quest id returns true at once.
    /// </summary>
    private static bool IsFirstWatchObjectiveReady(QuestDefinition quest, QuestProgressState state, int index)
    {
        if (quest.Id != FirstWatchIntroQuestId) return true;
        if (state.State != QuestLifecycleState.Active || index >= state.ObjectiveProgress.Length) return false;
        for (var i = 0; i < index; i++)
            if (i >= state.ObjectiveProgress.Length || state.ObjectiveProgress[i] < Math.Max(1, quest.Objectives[i].Count)) return false;
        return true;
    }

    /// <summary>
    /// All six dependencies are required. The NPC index is built before any handler can run,
    /// because BuildSnapshot depends on it.
    /// </summary>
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
        BuildQuestNpcIndex();

        // All eight handlers subscribe with the same value 30 and use the method name as the
        // subscription label.
        _context.EventBus.Subscribe<EntityDiedEvent>(OnEntityDied, 30, nameof(OnEntityDied));
        _context.EventBus.Subscribe<LevelUpEvent>(OnLevelUp, 30, nameof(OnLevelUp));
        _context.EventBus.Subscribe<NpcInteractionEvent>(OnNpcInteraction, 30, nameof(OnNpcInteraction));
        _context.EventBus.Subscribe<ItemCollectedEvent>(OnItemCollected, 30, nameof(OnItemCollected));
        _context.EventBus.Subscribe<RecipeCraftedEvent>(OnRecipeCrafted, 30, nameof(OnRecipeCrafted));
        _context.EventBus.Subscribe<PlayerWaveCompletedEvent>(OnPlayerWaveCompleted, 30, nameof(OnPlayerWaveCompleted));
        _context.EventBus.Subscribe<BuildPiecePlacedEvent>(OnBuildPiecePlaced, 30, nameof(OnBuildPiecePlaced));
        _context.EventBus.Subscribe<DecisionChosenEvent>(OnDecisionChosen, 30, nameof(OnDecisionChosen));
    }

    /// <summary>
    /// Starts a quest through an NPC the player is talking to. Checks run in a fixed order and the
    /// first failure sets both the failure code and the message; the player's quest lists change
    /// only on success.
    /// </summary>
    public bool TryAccept(
        Player player,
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

        // Checks that the interaction context is still valid; on some failures it also clears the
        // player's interaction context.
        if (!TryValidateNpcContext(player, npcId, currentTick, out var npc, out failure, out error))
        {
            return false;
        }

        if (!_data.TryGetQuest(questId, out var quest))
        {
            failure = QuestCommandFailure.QuestNotFound;
            error = "Quest not found.";
            return false;
        }

        // Retired quests are reported as QuestNotFound with a message of their own.
        if (quest.IsRetired)
        {
            failure = QuestCommandFailure.QuestNotFound;
            error = "This introduction has been replaced by First Watch.";
            return false;
        }

        // Uses the catalog NPC definition, so the NPC must list this quest id among its authored
        // quests.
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

        // Repeatable quests are never added to Completed by TryClaim, so this check only blocks
        // one-shot quests.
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

        // A RequiredLevel of 0 or below is treated as 1.
        if (player.Progression.Level < Math.Max(1, quest.RequiredLevel))
        {
            failure = QuestCommandFailure.LevelTooLow;
            error = "Level requirement not met.";
            return false;
        }

        // Progress starts as one zeroed counter per objective.
        var state = new QuestProgressState(questId, quest.Objectives.Count, QuestLifecycleState.Active)
        {
            LastUpdatedTick = currentTick
        };
        // Credits what the player already has: levels reached, encounter flags already set and
        // matching items already in the inventory.
        InitializeObjectiveProgress(player, quest, state, currentTick);
        // A quest whose objectives are already met, or that has none, is stored directly as
        // Claimable.
        if (IsQuestComplete(quest, state))
        {
            state.State = QuestLifecycleState.Claimable;
        }

        player.Quests.Active[questId] = state;
        MilestoneReached?.Invoke(player.PlayerId, questId, "Accepted", currentTick);
        return true;
    }

    /// <summary>
    /// Same checks and setup as TryAccept without the NPC context and offer checks, so callers can
    /// hand out a quest with no interaction; it raises the "Granted" milestone.
    /// </summary>
    public bool TryGrantDirect(
        Player player,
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

        if (!_data.TryGetQuest(questId, out var quest))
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

        if (player.Progression.Level < Math.Max(1, quest.RequiredLevel))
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
            state.State = QuestLifecycleState.Claimable;
        }

        player.Quests.Active[questId] = state;
        MilestoneReached?.Invoke(player.PlayerId, questId, "Granted", currentTick);
        return true;
    }

    /// <summary>
    /// Hands out rewards for a Claimable quest through an NPC that lists it. Items are staged
    /// first, so a full bag fails the claim before any experience, money or quest-state change.
    /// </summary>
    public bool TryClaim(
        Player player,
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

        if (!TryValidateNpcContext(player, npcId, currentTick, out var npc, out failure, out error))
        {
            return false;
        }

        if (!_data.TryGetQuest(questId, out var quest))
        {
            failure = QuestCommandFailure.QuestNotFound;
            error = "Quest not found.";
            return false;
        }

        if (!NpcOffersQuest(npcId, questId))
        {
            failure = QuestCommandFailure.NpcDoesNotOfferQuest;
            error = "That NPC does not handle this quest.";
            return false;
        }

        if (!player.Quests.Active.TryGetValue(questId, out var state))
        {
            failure = QuestCommandFailure.QuestNotActive;
            error = "Quest is not active.";
            return false;
        }

        if (state.State != QuestLifecycleState.Claimable)
        {
            failure = QuestCommandFailure.QuestNotClaimable;
            error = "Quest is not claimable yet.";
            return false;
        }

        // The working copy gets its own slots array. The player's InventoryState is replaced only
        // after every item reward has been added.
        var workingInventory = CloneInventoryState(player.InventoryState);
        foreach (var reward in quest.Rewards.Items)
        {
            // Negative quantities clamp to 0, and zero-quantity or invalid-template rewards are
            // skipped.
            var qty = Math.Max(0, reward.Quantity);
            if (reward.ItemTemplateId <= 0 || qty <= 0)
            {
                continue;
            }

            // CanFitBag is checked against the working copy, so earlier rewards in this loop
            // already take up space.
            if (!_inventorySystem.CanFitBag(workingInventory, reward.ItemTemplateId, qty))
            {
                failure = QuestCommandFailure.RewardInventoryFull;
                error = "Not enough inventory space for rewards.";
                return false;
            }

            // allowPartial is false, so anything short of the full quantity fails the claim and
            // the working copy is discarded.
            var added = _inventorySystem.AddBagItem(ref workingInventory, player.PlayerId, reward.ItemTemplateId, qty, allowPartial: false, currentTick: currentTick);
            if (added != qty)
            {
                failure = QuestCommandFailure.RewardInventoryFull;
                error = "Not enough inventory space for rewards.";
                return false;
            }
        }

        // Commit point: from here on the claim always succeeds.
        player.InventoryState = workingInventory;
        foreach (var reward in quest.Rewards.Items)
        {
            if (reward.ItemTemplateId > 0 && reward.Quantity > 0)
            {
                // Item flow is logged only when a WorldLab is present.
                _context.WorldLab?.RecordItemFlow(reward.ItemTemplateId, reward.Quantity, "quest reward");
            }
        }

        // Rebuilds the UI slot view from the newly assigned inventory.
        player.ProjectInventoryToUiSlots();

        if (quest.Rewards.Experience > 0)
        {
            _progressionSystem.GrantExperience(player, quest.Rewards.Experience, currentTick);
        }

        if (quest.Rewards.Money > 0)
        {
            _walletService.Credit(player, quest.Rewards.Money, WalletTransactionReason.QuestReward, questId, currentTick);
        }

        // The quest leaves Active. Only non-repeatable quests enter Completed, which leaves
        // repeatable quests available to accept again.
        player.Quests.Active.Remove(questId);
        if (!quest.IsRepeatable)
        {
            player.Quests.Completed.Add(questId);
        }

        MilestoneReached?.Invoke(player.PlayerId, questId, "Claimed", currentTick);
        return true;
    }

    /// <summary>
    /// One-time adjustment for players holding quest 24. Flags.Add is true only the first time, so
    /// objective 3 is reset and progress re-derived at most once per player, and never once the
    /// quest is Claimable.
    /// </summary>
    public void ReconcileLegacyProgress(Player player)
    {
        if (!player.Quests.Active.TryGetValue(24, out var q24)
            || q24.State == QuestLifecycleState.Claimable)
            return;

        if (player.Scenario.Flags.Add("chapter1.quest24.materials.v2") && q24.ObjectiveProgress.Length > 3)
        {
            // Objective 3 is zeroed first so InitializeObjectiveProgress can recount it from
            // current state. Objectives of types it does not handle keep their existing progress.
            q24.ObjectiveProgress[3] = 0;
            if (_data.TryGetQuest(24, out var quest))
                InitializeObjectiveProgress(player, quest, q24, _context.CurrentTick);
        }
    }

    /// <summary>
    /// Builds the journal view for a player: each quest with an NPC entry appears as
    /// Active/Claimable, Completed or Available, and quests meeting none of these are left out.
    /// </summary>
    public QuestStateSnapshot BuildSnapshot(Player player)
    {
        if (player is null || !player.IsSpawned)
        {
            return QuestStateSnapshot.Empty;
        }

        // Also reports whether the player currently has an open quest-giving NPC interaction and
        // which NPC it is.
        var hasOpenState = TryResolveQuestOpenState(player, _context.CurrentTick, out var questNpcId);
        // Quests with a journal group sort before ungrouped ones, and groups compare with ordinal
        // string order.
        var entries = new List<QuestEntrySnapshot>(_data.Quests.Count);
        // Grouped quests first, by group, then suggested order and id.
        foreach (QuestDefinition quest in _data.Quests.Values
            .OrderBy(q => string.IsNullOrEmpty(q.JournalGroup) ? 1 : 0)
            .ThenBy(q => q.JournalGroup, StringComparer.Ordinal)
            .ThenBy(q => q.SuggestedOrder)
            .ThenBy(q => q.Id))
        {
            if (!_questNpcIndex.TryGetValue(quest.Id, out var npcId))
            {
                continue;
            }

            QuestLifecycleState questState;
            int[] objectiveProgress;
            // An active entry wins even for a completed quest, so a repeatable quest in progress
            // shows its live counters.
            if (player.Quests.Active.TryGetValue(quest.Id, out var active))
            {
                questState = active.State;
                objectiveProgress = active.ObjectiveProgress;
            }
            else if (!quest.IsRepeatable && player.Quests.Completed.Contains(quest.Id))
            {
                questState = QuestLifecycleState.Completed;
                objectiveProgress = BuildCompletedObjectiveProgress(quest);
            }
            else if (!quest.IsRetired && ArePrerequisitesSatisfied(player, quest) && player.Progression.Level >= Math.Max(1, quest.RequiredLevel))
            {
                questState = QuestLifecycleState.Available;
                objectiveProgress = new int[quest.Objectives.Count];
            }
            else
            {
                continue;
            }

            var objectives = new QuestObjectiveProgressSnapshot[quest.Objectives.Count];
            for (var i = 0; i < quest.Objectives.Count; i++)
            {
                var objective = quest.Objectives[i];
                // Displayed progress is clamped into 0..required, and missing array entries show
                // as 0.
                var required = Math.Max(1, objective.Count);
                var progress = i < objectiveProgress.Length
                    ? Math.Clamp(objectiveProgress[i], 0, required)
                    : 0;
                objectives[i] = new QuestObjectiveProgressSnapshot(
                    objective.Type,
                    objective.TargetId,
                    progress,
                    required);
            }

            entries.Add(new QuestEntrySnapshot(
                quest.Id,
                npcId,
                quest.Title,
                quest.Description,
                questState,
                objectives,
                quest.Rewards.Experience,
                quest.Rewards.Money));
        }

        // An empty journal returns the shared empty array instead of the list.
        return new QuestStateSnapshot(hasOpenState, questNpcId, entries.Count == 0 ? Array.Empty<QuestEntrySnapshot>() : entries);
    }

    /// <summary>
    /// True only when the player has an active NPC, NpcSystem.TryInteract accepts the interaction
    /// now, and the runtime NPC lists at least one quest.
    /// </summary>
    private bool TryResolveQuestOpenState(Player player, int currentTick, out int npcId)
    {
        npcId = 0;
        if (player is null || !player.IsSpawned || player.ActiveNpcId <= 0)
        {
            return false;
        }

        if (!_npcSystem.TryInteract(player.PlayerId, player.ActiveNpcId, currentTick, out var interactionEvent, out _))
        {
            return false;
        }

        var npc = _context.GetNpcIfExists(interactionEvent.NpcId);
        if (npc is null || npc.QuestIds is null || npc.QuestIds.Length == 0)
        {
            return false;
        }

        npcId = interactionEvent.NpcId;
        return true;
    }

    /// <summary>
    /// Two credit paths. If the victim is an agent and either credit ids were supplied or the
    /// victim is not a player, every recipient from PveParticipation gets creature-kill credit with
    /// the victim's template. Otherwise only a player killer is credited, and KillPlayer objectives
    /// count when the victim is a player.
    /// </summary>
    private void OnEntityDied(EntityDiedEvent evt)
    {
        var victim = _context.GetAgentIfExists(evt.EntityId);
        if (victim is not null && (evt.PlayerCreditIds is not null || _context.GetPlayerIfExists(evt.EntityId) is null))
        {
            foreach (var playerId in Combat.PveParticipation.ResolveRecipients(_context, evt, victim))
            {
                var player = _context.GetPlayerIfExists(playerId);
                // Recipients that no longer exist as players are skipped.
                if (player is not null) ProgressDeathObjectives(player, evt, victim.CreatureTemplateId, targetWasPlayer: false);
            }
            return;
        }

        if (evt.KillerEntityId <= 0)
        {
            return;
        }

        var killerPlayer = _context.GetPlayerIfExists(evt.KillerEntityId);
        if (killerPlayer is null || killerPlayer.Quests.Active.Count == 0)
        {
            return;
        }

        var targetIsPlayer = _context.GetPlayerIfExists(evt.EntityId) is not null;
        // Template 0 is passed, so on this path KillCreature objectives only match when their
        // TargetId is 0 or below.
        ProgressDeathObjectives(killerPlayer, evt, 0, targetIsPlayer);
    }

    /// <summary>
    /// Adds one kill to each ready objective that matches, in every active quest. KillCreature
    /// matches by template (TargetId at or below 0 means any) and needs a site match; KillPlayer
    /// matches by victim entity id.
    /// </summary>
    private void ProgressDeathObjectives(Player player, EntityDiedEvent evt, int creatureTemplateId, bool targetWasPlayer)
    {
        foreach (var state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out var quest))
            {
                continue;
            }

            var changed = false;
            for (var i = 0; i < quest.Objectives.Count; i++)
            {
                if (!IsFirstWatchObjectiveReady(quest, state, i)) continue;
                var objective = quest.Objectives[i];
                var required = Math.Max(1, objective.Count);
                if (!targetWasPlayer &&
                    objective.Type == QuestObjectiveType.KillCreature &&
                    (objective.TargetId <= 0 || objective.TargetId == creatureTemplateId))
                {
                    // Kills outside the authored site are skipped for the quests tied to a site.
                    if (!MatchesAuthoredSite(quest.Id, evt.EntityId)) continue;
                    changed |= IncreaseObjectiveProgress(state, i, 1, required);
                    continue;
                }

                if (objective.Type == QuestObjectiveType.KillPlayer &&
                    targetWasPlayer &&
                    (objective.TargetId <= 0 || objective.TargetId == evt.EntityId))
                {
                    changed |= IncreaseObjectiveProgress(state, i, 1, required);
                }
            }

            if (changed)
            {
                // The tick and completion state are updated only for quests whose counters
                // actually moved.
                state.LastUpdatedTick = evt.Tick;
                UpdateQuestCompletionState(quest, state);
            }
        }
    }

    /// <summary>
    /// Quests 49, 59 and 60 accept only victims spawned from their named neutral spawn area while
    /// in that area's arena. Any other quest id accepts every victim, and a victim that no longer
    /// exists fails.
    /// </summary>
    private bool MatchesAuthoredSite(int questId, int victimId)
    {
        var siteId = questId switch { 49 => "supply_camp", 59 => "road_checkpoint", 60 => "wolf_den", _ => null };
        if (siteId is null) return true;
        var victim = _context.GetAgentIfExists(victimId);
        return victim is not null && victim.NeutralSpawnAreaId == siteId &&
               _data.NeutralSpawnAreas.TryGetValue(siteId, out var area) && victim.ArenaIndex == area.ArenaIndex;
    }

    /// <summary>
    /// ReachLevel objectives store the level in TargetId, floored at 1, and jump straight to full
    /// progress. Example: TargetId 5, Count 1, NewLevel 6 sets the counter to 1.
    /// </summary>
    private void OnLevelUp(LevelUpEvent evt)
    {
        var player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player is null || player.Quests.Active.Count == 0)
        {
            return;
        }

        foreach (var state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out var quest))
            {
                continue;
            }

            var changed = false;
            for (var i = 0; i < quest.Objectives.Count; i++)
            {
                var objective = quest.Objectives[i];
                if (objective.Type != QuestObjectiveType.ReachLevel)
                {
                    continue;
                }

                var requiredLevel = Math.Max(1, objective.TargetId);
                var required = Math.Max(1, objective.Count);
                if (evt.NewLevel >= requiredLevel)
                {
                    changed |= IncreaseObjectiveProgress(state, i, required, required);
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
    /// Adds one to each ready InteractNpc objective naming this NPC, or naming none when TargetId
    /// is 0 or below.
    /// </summary>
    private void OnNpcInteraction(NpcInteractionEvent evt)
    {
        var player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player is null || player.Quests.Active.Count == 0)
        {
            return;
        }

        foreach (var state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out var quest))
            {
                continue;
            }

            var changed = false;
            for (var i = 0; i < quest.Objectives.Count; i++)
            {
                if (!IsFirstWatchObjectiveReady(quest, state, i)) continue;
                var objective = quest.Objectives[i];
                if (objective.Type != QuestObjectiveType.InteractNpc)
                {
                    continue;
                }

                var required = Math.Max(1, objective.Count);
                if (objective.TargetId <= 0 || objective.TargetId == evt.NpcId)
                {
                    changed |= IncreaseObjectiveProgress(state, i, 1, required);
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
    /// count. Zero or negative quantities change nothing, and later losing items never lowers the
    /// counter.
    /// </summary>
    private void OnItemCollected(ItemCollectedEvent evt)
    {
        var player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player is null || player.Quests.Active.Count == 0)
        {
            return;
        }

        foreach (var state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out var quest))
            {
                continue;
            }

            var changed = false;
            for (var i = 0; i < quest.Objectives.Count; i++)
            {
                var objective = quest.Objectives[i];
                if (objective.Type != QuestObjectiveType.CollectItem)
                {
                    continue;
                }

                var required = Math.Max(1, objective.Count);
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
    /// Counts the crafted quantity toward CraftRecipe objectives that match by recipe id, or that
    /// have no target.
    /// </summary>
    private void OnRecipeCrafted(RecipeCraftedEvent evt)
    {
        var player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player is null || player.Quests.Active.Count == 0) return;

        foreach (var state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out var quest)) continue;
            var changed = false;
            for (var i = 0; i < quest.Objectives.Count; i++)
            {
                var objective = quest.Objectives[i];
                if (objective.Type != QuestObjectiveType.CraftRecipe) continue;
                var required = Math.Max(1, objective.Count);
                if (objective.TargetId <= 0 || objective.TargetId == evt.RecipeId)
                    changed |= IncreaseObjectiveProgress(state, i, evt.Quantity, required);
            }
            if (changed) { state.LastUpdatedTick = evt.Tick; UpdateQuestCompletionState(quest, state); }
        }
    }

    /// <summary>
    /// Each placement adds one to PlaceBuildPiece objectives that match by template or have no
    /// target.
    /// </summary>
    private void OnBuildPiecePlaced(BuildPiecePlacedEvent evt)
    {
        var player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player is null || player.Quests.Active.Count == 0) return;
        foreach (var state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out var quest)) continue;
            var changed = false;
            for (var i = 0; i < quest.Objectives.Count; i++)
            {
                var objective = quest.Objectives[i];
                if (objective.Type != QuestObjectiveType.PlaceBuildPiece) continue;
                var required = Math.Max(1, objective.Count);
                if (objective.TargetId <= 0 || objective.TargetId == evt.BuildPieceTemplateId)
                    changed |= IncreaseObjectiveProgress(state, i, 1, required);
            }
            if (changed) { state.LastUpdatedTick = evt.Tick; UpdateQuestCompletionState(quest, state); }
        }
    }

    /// <summary>
    /// Each chosen decision adds one to DecisionPoint objectives that match by decision point id or
    /// have no target.
    /// </summary>
    private void OnDecisionChosen(DecisionChosenEvent evt)
    {
        var player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player is null || player.Quests.Active.Count == 0) return;
        foreach (var state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out var quest)) continue;
            var changed = false;
            for (var i = 0; i < quest.Objectives.Count; i++)
            {
                var objective = quest.Objectives[i];
                if (objective.Type != QuestObjectiveType.DecisionPoint) continue;
                var required = Math.Max(1, objective.Count);
                if (objective.TargetId <= 0 || objective.TargetId == evt.DecisionPointId)
                    changed |= IncreaseObjectiveProgress(state, i, 1, required);
            }
            if (changed) { state.LastUpdatedTick = evt.Tick; UpdateQuestCompletionState(quest, state); }
        }
    }

    private void OnPlayerWaveCompleted(PlayerWaveCompletedEvent evt)
    {
        var player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player is null || player.Quests.Active.Count == 0) return;
        // Objectives name zones starting at 1 while arenas start at 0. Example: TargetId 2 matches
        // a wave completed in arena 1.
        var zoneId = evt.ArenaIndex + 1;
        foreach (var state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out var quest)) continue;
            var changed = false;
            for (var i = 0; i < quest.Objectives.Count; i++)
            {
                var obj = quest.Objectives[i];
                if (obj.Type != QuestObjectiveType.CompleteWave) continue;
                var required = Math.Max(1, obj.Count);
                if (obj.TargetId <= 0 || obj.TargetId == zoneId)
                    changed |= IncreaseObjectiveProgress(state, i, 1, required);
            }
            if (changed)
            {
                state.LastUpdatedTick = evt.Tick;
                UpdateQuestCompletionState(quest, state);
            }
        }
    }

    /// <summary>
    /// Passes only when npcId is positive and is the player's active NPC, NpcSystem.TryInteract
    /// accepts it at currentTick, and the runtime NPC exists. The last two failures clear the
    /// player's interaction context.
    /// </summary>
    private bool TryValidateNpcContext(Player player, int npcId, int currentTick, out NpcState? npc, out QuestCommandFailure failure, out string? error)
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

        if (!_npcSystem.TryInteract(player.PlayerId, npcId, currentTick, out _, out var interactionError))
        {
            player.ClearInteractionContext();
            failure = QuestCommandFailure.NpcContextInvalid;
            // Uses NpcSystem's reason when it gives one.
            error = interactionError ?? "NPC interaction expired.";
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
    /// Adds amount to one counter and clamps it into 0..max(1, required). Returns true only when
    /// the stored value changed. Example: current 2, amount 5, required 3 stores 3 and returns
    /// true; a second call computes 3 again and returns false.
    /// </summary>
    private static bool IncreaseObjectiveProgress(QuestProgressState state, int objectiveIndex, int amount, int required)
    {
        if (state.ObjectiveProgress is null || objectiveIndex < 0 || objectiveIndex >= state.ObjectiveProgress.Length)
        {
            return false;
        }

        // Non-positive amounts are rejected, so event quantities of zero or less never change
        // progress.
        if (amount <= 0)
        {
            return false;
        }

        var current = state.ObjectiveProgress[objectiveIndex];
        var cap = Math.Max(1, required);
        var next = Math.Clamp(current + amount, 0, cap);
        if (next == current)
        {
            return false;
        }

        state.ObjectiveProgress[objectiveIndex] = next;
        return true;
    }

    /// <summary>
    /// Full counters for a finished quest: each entry is max(1, Count), and an empty array when
    /// there are no objectives.
    /// </summary>
    private static int[] BuildCompletedObjectiveProgress(QuestDefinition quest)
    {
        if (quest.Objectives.Count == 0)
        {
            return Array.Empty<int>();
        }

        var progress = new int[quest.Objectives.Count];
        for (var i = 0; i < quest.Objectives.Count; i++)
        {
            progress[i] = Math.Max(1, quest.Objectives[i].Count);
        }

        return progress;
    }

    /// <summary>
    /// Scenario flag key for an encounter. RecordEncounter writes it, and
    /// InitializeObjectiveProgress reads it to credit encounters that happened before a quest was
    /// accepted.
    /// </summary>
    internal static string EncounterFlag(int id) => $"chapter1.encounter.{id}";
    // Maps an old quest id to the quest that replaced it, so a completed old
    // quest still satisfies prerequisites naming either id.
    private static int LegacyReplacement(int id) => id switch { 1 or 27 => 57, 2 or 28 or 35 => 49, 3 or 29 => 50, 4 => 50, 30 or 36 => 51, 37 => 48, _ => id };

    /// <summary>
    /// The flag doubles as a once-per-player guard, so a second call for the same encounter does
    /// nothing.
    /// </summary>
    public void RecordEncounter(Player player, int encounterId, int tick)
    {
        if (!player.Scenario.Flags.Add(EncounterFlag(encounterId))) return;
        foreach (var state in player.Quests.Active.Values)
        {
            if (!_data.TryGetQuest(state.QuestId, out var q)) continue;
            for (var i = 0; i < q.Objectives.Count; i++)
                if (q.Objectives[i].Type == QuestObjectiveType.CompleteEncounter && q.Objectives[i].TargetId == encounterId)
                    IncreaseObjectiveProgress(state, i, 1, Math.Max(1, q.Objectives[i].Count));
            // Sets the tick and rechecks completion on every active quest found in the catalog,
            // including quests with no matching objective. First Watch ordering is not checked
            // here, so callers gate it themselves.
            state.LastUpdatedTick = tick; UpdateQuestCompletionState(q, state);
        }
    }

    /// <summary>
    /// Every listed id must be satisfied by itself or by its replacement. Example: requiring 2 is
    /// satisfied by a completed 2 or a completed 49.
    /// </summary>
    private static bool ArePrerequisitesSatisfied(Player player, QuestDefinition quest)
    {
        if (quest.RequiredQuestIds is null || quest.RequiredQuestIds.Length == 0)
        {
            return true;
        }

        for (var i = 0; i < quest.RequiredQuestIds.Length; i++)
        {
            var requiredQuestId = quest.RequiredQuestIds[i];
            if (!player.Quests.Completed.Contains(requiredQuestId) && !player.Quests.Completed.Contains(LegacyReplacement(requiredQuestId)))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A quest with no objectives counts as complete. A missing or short progress array counts as 0
    /// for the missing entries.
    /// </summary>
    private static bool IsQuestComplete(QuestDefinition quest, QuestProgressState state)
    {
        if (quest.Objectives.Count == 0)
        {
            return true;
        }

        for (var i = 0; i < quest.Objectives.Count; i++)
        {
            var required = Math.Max(1, quest.Objectives[i].Count);
            var progress = state.ObjectiveProgress is not null && i < state.ObjectiveProgress.Length
                ? state.ObjectiveProgress[i]
                : 0;
            if (progress < required)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Only moves a quest toward Claimable and never back, so later progress changes cannot undo a
    /// Claimable state.
    /// </summary>
    private static void UpdateQuestCompletionState(QuestDefinition quest, QuestProgressState state)
    {
        if (state.State == QuestLifecycleState.Claimable)
        {
            return;
        }

        if (IsQuestComplete(quest, state))
        {
            state.State = QuestLifecycleState.Claimable;
        }
    }

    /// <summary>
    /// Reads the authored NPC definition from the catalog rather than the runtime NPC.
    /// </summary>
    private bool NpcOffersQuest(int npcId, int questId)
    {
        if (!_data.TryGetNpc(npcId, out var npc))
        {
            return false;
        }

        return npc.QuestIds is not null && Array.IndexOf(npc.QuestIds, questId) >= 0;
    }

    /// <summary>
    /// Pre-fills counters from the player's current state for three objective types: ReachLevel by
    /// current level, CompleteEncounter by existing flag, and CollectItem by items held. Other
    /// types keep whatever value the state already has.
    /// </summary>
    private void InitializeObjectiveProgress(Player player, QuestDefinition quest, QuestProgressState state, int currentTick)
    {
        for (var i = 0; i < quest.Objectives.Count; i++)
        {
            var objective = quest.Objectives[i];
            var required = Math.Max(1, objective.Count);

            if (objective.Type == QuestObjectiveType.ReachLevel)
            {
                var requiredLevel = Math.Max(1, objective.TargetId);
                if (player.Progression.Level >= requiredLevel)
                {
                    state.ObjectiveProgress[i] = required;
                }

                continue;
            }

            if (objective.Type == QuestObjectiveType.CompleteEncounter && player.Scenario.Flags.Contains(EncounterFlag(objective.TargetId)))
            {
                state.ObjectiveProgress[i] = required;
                continue;
            }

            if (objective.Type != QuestObjectiveType.CollectItem)
            {
                continue;
            }

            // Items already held count toward collection. Example: 7 held with Count 5 stores 5,
            // and none held leaves the counter unchanged.
            var current = CountInventoryItem(player, objective.TargetId);
            if (current <= 0)
            {
                continue;
            }

            state.ObjectiveProgress[i] = Math.Min(required, current);
        }

        state.LastUpdatedTick = currentTick;
        UpdateQuestCompletionState(quest, state);
    }

    /// <summary>
    /// Adds up stack quantities across all non-empty slots holding the template; a template id of 0
    /// or below, or no slots array, gives 0.
    /// </summary>
    private static int CountInventoryItem(Player player, int templateId)
    {
        if (templateId <= 0 || player.InventoryState.Slots is null)
        {
            return 0;
        }

        var total = 0;
        foreach (var slot in player.InventoryState.Slots)
        {
            if (!slot.IsEmpty && slot.TemplateId == templateId)
            {
                total += slot.Quantity;
            }
        }

        return total;
    }

    /// <summary>
    /// The copy gets its own slots array, so adding reward items to it does not write into the
    /// player's current array; a null array becomes an empty one.
    /// </summary>
    private static InventoryComponent CloneInventoryState(InventoryComponent source)
    {
        var clone = source;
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
    /// Only positive quest ids are indexed. When several NPCs list the same quest, the one
    /// enumerated last is kept.
    /// </summary>
    private void BuildQuestNpcIndex()
    {
        _questNpcIndex.Clear();
        foreach (var npc in _data.Npcs.Values)
        {
            if (npc.QuestIds is null)
            {
                continue;
            }

            for (var i = 0; i < npc.QuestIds.Length; i++)
            {
                var questId = npc.QuestIds[i];
                if (questId > 0)
                {
                    _questNpcIndex[questId] = npc.Id;
                }
            }
        }
    }
}
