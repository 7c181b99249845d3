using BrileTec.Shared.Events;
using BrileTec.Shared.GameData.Scenario;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Spawning;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Scenario;

/// <summary>
/// Server-authoritative runtime for data-authored decision points (see
/// docs/quest-and-scenario-system.md "Architecture -> Scenario"). It owns trigger
/// evaluation, the one-open-decision-per-player latch, server-side option-requirement
/// revalidation and effect application. The client only renders projected state and
/// sends an opaque (DecisionPointId, OptionId) - the server never trusts a client-owned
/// condition, flag, money balance or inventory edit.
///
/// Trigger evaluation is deliberately decoupled from the general-purpose EventBus: EventBus
/// is a synchronous fan-out with no compile-time payload-type safety, so adding new
/// high-frequency event types for every condition would bloat its dispatch table with
/// events nothing else in the simulation needs. Polled triggers (wave, hp, arena) are
/// re-evaluated on a fixed cadence from data the simulation already owns
/// (WaveSystem/PlayerVitalsComponent); only the explicit NPC-interaction reaction flows
/// through the EventBus orchestration pass.
/// </summary>
public sealed class DecisionPointSystem
{
    /// <summary>
    /// Coarse re-evaluation cadence (in fixed-simulation ticks) for triggers that are
    /// conditions on already-existing state (wave reached, hp threshold, arena entry), rather
    /// than reactions to a discrete detected action. 25 ticks = 500 ms at the 50 Hz fixed
    /// step - human conversation cadence, and the authored content cannot distinguish a changed
    /// option 250 ms from now. Keeps a player standing in an eligible state from re-firing the
    /// same point every tick. An explicitly detected action is response-critical and is handled
    /// in the EventBus pass instead (see class doc).
    /// </summary>
    private const int PolledTriggerCadenceTicks = 25;

    /// <summary>
    /// Sole reference to the per-tick state read for current tick, players and event dispatch.
    /// </summary>
    private readonly SimulationContext _context;
    private readonly ScenarioConditionEvaluator _evaluator;
    private readonly DecisionPointCatalog _catalog;
    private readonly WaveSystem? _waveSystem;
    private readonly IWalletService _walletService;
    private readonly QuestSystem? _questSystem;
    private readonly InventorySystem? _inventorySystem;
    private readonly DamageSystem? _damageSystem;
    /// <summary>
    /// Ticks per second; converts authored seconds into ticks for TTL, cooldown and remaining time.
    /// </summary>
    private readonly int _tickRate;

    public DecisionPointSystem(
        SimulationContext context,
        int tickRate,
        IWalletService walletService,
        DecisionPointCatalog? catalog = null,
        WaveSystem? waveSystem = null,
        QuestSystem? questSystem = null,
        InventorySystem? inventorySystem = null,
        DamageSystem? damageSystem = null)
    {
        _context = context;
        _tickRate = tickRate;
        _catalog = catalog ?? DecisionPointCatalog.Shared;
        // The wallet is the only required collaborator. Every other system may be null, and the
        // effects that need it then fail or do nothing.
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
        _evaluator = new ScenarioConditionEvaluator(context, waveSystem);
        _waveSystem = waveSystem;
        _questSystem = questSystem;
        _inventorySystem = inventorySystem;
        _damageSystem = damageSystem;

        // NPC interactions open prompts synchronously inside the EventBus pass instead of waiting
        // for the polled cadence.
        context.EventBus.Subscribe<NpcInteractionEvent>(OnNpcInteraction, priority: 40, debugName: nameof(OnNpcInteraction));
    }

    public void Update(SimulationGameTime simTime)
    {
        _ = simTime;
        var tick = _context.CurrentTick;

        // Reaping runs before trigger evaluation, so a player whose prompt closes here can be
        // offered a new one in the same tick.
        foreach (var player in OrderedPlayers())
        {
            // Reap a dialog that outlived its TTL or whose player stopped being able to hear it
            // (disconnect/death). An answered/closed/pre-empted dialog is gone at once; an open
            // one must still emit exactly one terminal so no client renders a dead question.
            if (!player.Dialog.IsOpen)
                continue;
            // Losing the player is reported as Dismissed with option 0, the same shape as a
            // voluntary dismiss.
            if (!player.IsAlive || !player.IsSpawned)
            {
                EmitChoiceResolved(player, player.Dialog.ActiveDecisionPointId,
                    player.Dialog.DialogInstanceId, 0, DialogChoiceOutcome.Dismissed);
                player.Dialog.Close();
            }
            else if (HasExpired(player, tick))
            {
                // Expiry is logged but death or despawn is not, so a timed-out prompt can be told
                // apart from one that lost its player.
                SimLogger.Event($"[scenario] Player {player.PlayerId} dialog {player.Dialog.ActiveDecisionPointId} expired (ttl) at tick {tick}");
                EmitChoiceResolved(player, player.Dialog.ActiveDecisionPointId,
                    player.Dialog.DialogInstanceId, 0, DialogChoiceOutcome.Expired);
                player.Dialog.Close();
            }
        }

        // Polled triggers run only on ticks divisible by 25, e.g. ticks 0, 25 and 50, and are
        // skipped entirely when the catalog is empty.
        if (_catalog.Count == 0 || tick % PolledTriggerCadenceTicks != 0)
            return;

        foreach (var player in OrderedPlayers())
        {
            if (!player.IsSpawned || !player.IsAlive || player.Dialog.IsOpen)
                continue;

            // Catalog is already sorted wire-stably (Priority desc, Id asc); the first point
            // that both matches its trigger and passes the fire gates is this player's one
            // open decision for the tick.
            foreach (var point in EligiblePointsByPriority())
            {
                if (!MatchesPolledTrigger(point, player))
                    continue;
                if (!PassesFireGates(point, player, tick))
                    continue;

                OpenDialog(player, point, tick);
                // At most one prompt opens per player per tick. Lower-priority points wait for a
                // later cadence tick.
                break;
            }
        }
    }

    private void OnNpcInteraction(NpcInteractionEvent evt)
    {
        var player = _context.GetPlayerIfExists(evt.PlayerId);
        // An NPC interaction never pre-empts an open prompt. It is dropped, not queued.
        if (player is null || !player.IsSpawned || !player.IsAlive || player.Dialog.IsOpen)
            return;

        var tick = _context.CurrentTick;
        foreach (var point in EligiblePointsByPriority())
        {
            // Only Npc-kind points react here. MatchesPolledTrigger returns false for Npc, so the
            // two paths never open the same kind.
            if (point.Trigger.Kind != ScenarioTriggerKind.NpcInteract ||
                point.Trigger.NpcId != evt.NpcId ||
                !PassesFireGates(point, player, tick))
            {
                continue;
            }

            OpenDialog(player, point, tick);
            return;
        }
    }

    /// <summary>True when the player's open dialog has outlived its trigger's TTL. A zero TTL
    /// persists until answered or the player goes away.</summary>
    private bool HasExpired(PlayerState player, int tick)
    {
        // A point missing from the catalog never expires here. TryChoose closes it when answered,
        // and BuildEntryForPlayer stops projecting it.
        if (!_catalog.TryGet(player.Dialog.ActiveDecisionPointId, out var point))
            return false;

        // With TtlSeconds 30 at 50 ticks per second, a prompt opened at tick 1000 expires on the
        // first reap at or after tick 2500.
        return point.TtlSeconds > 0 &&
            tick - player.Dialog.OpenedTick >= point.TtlSeconds * _tickRate;
    }

    /// <summary>
    /// Without a wave system the wave reads as 0. HP fires only strictly below the threshold: 30 of
    /// 120 is 25 %, which fires for ThresholdPct 26 but not 25. A zero MaxHealth never fires and
    /// never divides.
    /// </summary>
    private bool MatchesPolledTrigger(DecisionPointDefinition point, PlayerState player) =>
        point.Trigger.Kind switch
        {
            ScenarioTriggerKind.WaveStarted => (_waveSystem?.GetSnapshotForArena(player.ArenaIndex).WaveNumber ?? 0) >= point.Trigger.MinWave,
            ScenarioTriggerKind.HealthBelowPct => player.Vitals.MaxHealth > 0f &&
                player.Vitals.Health * 100.0 / player.Vitals.MaxHealth < point.Trigger.ThresholdPct,
            ScenarioTriggerKind.EnterArena => player.ArenaIndex == point.Trigger.ArenaIndex,
            _ => false
        };

    /// <summary>
    /// Fire gates: once-per-player and cooldown read
    /// <c>ScenarioProgressComponent.LastFiredTick</c>, which the requirement DSL (a pure
    /// condition language) cannot express; everything else is the point's own conditions.
    /// </summary>
    private bool PassesFireGates(DecisionPointDefinition point, PlayerState player, int tick)
    {
        // A point that has never fired for this player skips both gates and goes straight to its
        // conditions.
        if (player.Scenario.LastFiredTick.TryGetValue(point.Id, out var lastFiredTick))
        {
            if (point.OncePerPlayer)
                return false;
            // With CooldownSeconds 10 at 50 ticks per second, a point last fired at tick 1000 can
            // fire again from tick 1500.
            if (point.CooldownSeconds > 0 && tick - lastFiredTick < point.CooldownSeconds * _tickRate)
                return false;
        }

        return _evaluator.Evaluate(point.Conditions, player);
    }

    private void OpenDialog(PlayerState player, DecisionPointDefinition point, int tick)
    {
        // The fire tick is recorded at open, not at answer, so the cooldown runs from when the
        // prompt was shown.
        player.Scenario.LastFiredTick[point.Id] = tick;
        player.Dialog.ActiveDecisionPointId = point.Id;
        // Every open, including a chained re-prompt, bumps the instance, so a reply to the
        // previous prompt is then stale.
        player.Dialog.DialogInstanceId++;
        player.Dialog.OpenedTick = tick;
        // Both content stamps are captured here so TryChoose can refuse an answer if the catalog
        // changed while the prompt was open.
        player.Dialog.ContentRevision = _catalog.Revision;
        player.Dialog.ContentGeneration = _catalog.Generation;

        SimLogger.Event($"[scenario] Player {player.PlayerId} dialog opened: {point.Id} ('{point.Name}') instance {player.Dialog.DialogInstanceId}");
    }

    /// <summary>
    /// Resolves a player's answer. <paramref name="decisionPointId"/>/<paramref name="dialogInstanceId"/>
    /// are echoed from the reply the client was last sent; a stale instance (answered an
    /// old dialog that has since been replaced) is rejected without applying anything, so a
    /// player cannot double-fire a consequence by answering the same prompt twice.
    /// </summary>
    /// <param name="contentRevision">
    /// Optional client-selected authored-content revision. Null means "answer the server's current
    /// current prompt" and remains the protocol-v5-compatible fallback. A present mismatch rejects
    /// before any requirement/effect/chain evaluation.
    /// </param>
    public bool TryChoose(
        PlayerState player,
        int decisionPointId,
        int optionId,
        int dialogInstanceId,
        out DialogCommandFailure failure,
        out string? error,
        string? contentRevision = null)
    {
        failure = DialogCommandFailure.None;
        error = null;

        var tick = _context.CurrentTick;

        if (player is null || !player.IsSpawned || !player.IsAlive)
        {
            failure = DialogCommandFailure.PlayerNotReady;
            error = "Player not ready.";
            if (player is not null)
                EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Rejected);
            return false;
        }

        // Mismatched or stale replies leave the real open prompt untouched, so it can still be
        // answered.
        if (!player.Dialog.IsOpen || player.Dialog.ActiveDecisionPointId != decisionPointId)
        {
            failure = DialogCommandFailure.NoActiveDialog;
            error = "No matching open dialog.";
            EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Rejected);
            return false;
        }

        if (player.Dialog.DialogInstanceId != dialogInstanceId)
        {
            failure = DialogCommandFailure.StaleDialogInstance;
            error = "Dialog instance is stale.";
            EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Rejected);
            return false;
        }

        if (!_catalog.TryGet(decisionPointId, out var point))
        {
            // A prompt whose point has vanished can never be answered, so it is closed rather than
            // left open.
            player.Dialog.Close();
            failure = DialogCommandFailure.DecisionPointNotFound;
            error = "Decision point no longer exists.";
            EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Rejected);
            return false;
        }

        // Option 0 is reserved for dismiss. It is handled before the content check, so a prompt
        // can still be dismissed after content changed.
        if (optionId == 0)
        {
            if (!point.Dismissable)
            {
                failure = DialogCommandFailure.NotDismissable;
                error = "This dialog cannot be dismissed.";
                EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Rejected);
                return false;
            }

            player.Dialog.Close();
            EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Dismissed);
            return true;
        }

        // A null client revision skips only the client comparison. The server-side generation and
        // revision must still match the values stamped at open.
        if (player.Dialog.ContentGeneration != _catalog.Generation ||
            player.Dialog.ContentRevision != _catalog.Revision ||
            contentRevision is not null && contentRevision != player.Dialog.ContentRevision)
        {
            player.Dialog.Close();
            failure = DialogCommandFailure.ContentChanged;
            error = "This conversation has changed. Speak to the character again.";
            EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Rejected);
            return false;
        }

        // Duplicate option ids resolve to the first match.
        var option = point.Dialog.Options.FirstOrDefault(o => o.Id == optionId);
        if (option is null)
        {
            failure = DialogCommandFailure.OptionNotFound;
            error = "Unknown option.";
            EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Rejected);
            return false;
        }

        // Requirements are rechecked against live state. A refusal keeps the prompt open so
        // another option can be picked.
        if (!_evaluator.Evaluate(option.Requires, player))
        {
            failure = DialogCommandFailure.OptionDisabled;
            error = "Option requirements not met.";
            EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Rejected);
            return false;
        }

        // The chain target is checked before any effect is prepared, so a broken chain closes the
        // prompt with nothing applied.
        if (option.NextDialogId != 0 && !_catalog.TryGet(option.NextDialogId, out var nextPoint))
        {
            player.Dialog.Close();
            failure = DialogCommandFailure.ChainBroken;
            error = "The follow-up dialog no longer exists.";
            SimLogger.Event($"[scenario] Player {player.PlayerId} choice on {point.Id} refused: nextDialogId {option.NextDialogId} no longer exists (closed, no effects)");
            EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.ChainBroken);
            return false;
        }

        // A failed prepare or commit keeps the prompt open, so the player can free bag space and
        // answer again. The error text comes from whichever step failed.
        if (!TryPrepareChoice(player, option, tick, out var prepared, out error) ||
            !TryCommitChoice(player, prepared!, decisionPointId, tick, out error))
        {
            failure = DialogCommandFailure.EffectsUnavailable;
            EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Rejected);
            return false;
        }

        // Closing happens before the event is published, so synchronous subscribers see no open
        // prompt.
        player.Dialog.Close();

        // A chosen option resolves the question immediately, even when the consequences
        // re-prompt (nextDialogId) within the same fixed tick.
        foreach (var effect in option.Effects)
        {
            if (effect.Type is ScenarioEffectType.SendMessage)
                SendTargetedMessage(player, effect.Text!, tick);
        }

        _context.EventBus.Publish(new DecisionChosenEvent(player.PlayerId, decisionPointId, optionId, tick));
        SimLogger.Event($"[scenario] Player {player.PlayerId} chose option {optionId} on {point.Id} ('{point.Name}')");
        EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Applied);

        // The chained prompt opens without the fire gates. Its conditions were already checked
        // against the prepared clone.
        if (option.NextDialogId != 0 && _catalog.TryGet(option.NextDialogId, out var nextPoint2))
            OpenDialog(player, nextPoint2, tick);

        return true;
    }

    /// <summary>
    /// Builds and fully validates a cloned consequence bundle (quest grant + granted-item
    /// deposit + money + scenario flags) without touching the live player. Any failure rejects
    /// with an actionable message and leaves the quest, wallet, inventory and flags atomically
    /// unchanged; commit below only applies a bundle that validated to completion.
    /// </summary>
    private bool TryPrepareChoice(
        PlayerState player,
        ScenarioDialogOption option,
        int tick,
        out PlayerState? prepared,
        out string? error)
    {
        prepared = null;
        error = null;

        // Only these fields are copied. The clone exists so every effect can be tried without
        // touching the live player.
        var clone = new PlayerState(player.PlayerId)
        {
            IsSpawned = player.IsSpawned,
            Vitals = player.Vitals,
            ArenaIndex = player.ArenaIndex,
            Money = player.Money,
            InventoryState = player.InventoryState
        };
        var clonedInventory = clone.InventoryState;
        // The slot array is cloned so AddBagItem cannot write into the live array. A null array
        // becomes empty.
        clonedInventory.Slots = clonedInventory.Slots is null
            ? Array.Empty<Components.ItemInstance>()
            : (Components.ItemInstance[])clonedInventory.Slots.Clone();
        clone.InventoryState = clonedInventory;
        clone.Progression.Level = player.Progression.Level;
        clone.Scenario.Flags.UnionWith(player.Scenario.Flags);
        clone.Quests.Completed.UnionWith(player.Quests.Completed);
        foreach (var activeQuest in player.Quests.Active)
            clone.Quests.Active.Add(activeQuest.Key, activeQuest.Value);

        foreach (var effect in option.Effects)
        {
            switch (effect.Type)
            {
                case ScenarioEffectType.GrantQuest:
                    if (_questSystem is null)
                    {
                        error = "Quest service is unavailable.";
                        return false;
                    }

                    // A granted quest already active/completed (background/tutorial grant, or
                    // another option's nextDialogId chain) is a no-op, not a broken bundle -
                    // the rest of the answer (item, money, flags, follow-up prompt) still
                    // applies. Anything else aborts the whole bundle.
                    if (!_questSystem.TryGrantDirect(clone, effect.QuestId, tick,
                            out var grantFailure, out error) &&
                        grantFailure is not (QuestCommandFailure.AlreadyActive or QuestCommandFailure.AlreadyCompleted))
                    {
                        return false;
                    }

                    // Clears the message from a tolerated already-active or already-completed
                    // grant so it cannot leak into a successful result.
                    error = null;

                    break;
                case ScenarioEffectType.GiveItem:
                    var inventoryState = clone.InventoryState;
                    // A partial stack counts as failure. Quantity must be positive, and the
                    // partial add only ever touched the clone.
                    if (_inventorySystem is null || effect.Quantity <= 0 ||
                        _inventorySystem.AddBagItem(ref inventoryState, player.PlayerId,
                            effect.ItemTemplateId, effect.Quantity, false, tick) != effect.Quantity)
                    {
                        error = "Make room in your bags, then try again.";
                        return false;
                    }

                    clone.InventoryState = inventoryState;

                    break;
                case ScenarioEffectType.GiveGold:
                    // The sum is taken in long to catch overflow, e.g. int.MaxValue - 10 plus 20
                    // is refused rather than wrapping negative.
                    if (effect.Amount <= 0 || (long)clone.Money + effect.Amount > int.MaxValue)
                    {
                        error = "Your purse cannot hold this reward.";
                        return false;
                    }

                    clone.Money += effect.Amount;

                    break;
                // Flag effects apply in authored order, so SetFlag followed by ClearFlag of the
                // same flag leaves it cleared.
                case ScenarioEffectType.SetFlag:
                    clone.Scenario.Flags.Add(effect.Flag!);
                    break;
                case ScenarioEffectType.ClearFlag:
                    clone.Scenario.Flags.Remove(effect.Flag!);
                    break;
                case ScenarioEffectType.None:
                    break;
                case ScenarioEffectType.SendMessage:
                    // Delivered by the caller after commit only. Failed preparation never sends it.
                    break;
                default:
                    error = "This answer contains an unsupported action.";
                    return false;
            }
        }

        // The next point's conditions see the clone, so flags and quests granted by this option
        // already count.
        if (option.NextDialogId != 0)
        {
            if (!_catalog.TryGet(option.NextDialogId, out var nextPoint) ||
                !_evaluator.Evaluate(nextPoint.Conditions, clone))
            {
                error = "The next conversation is not available yet.";
                return false;
            }
        }

        prepared = clone;
        return true;
    }

    /// <summary>Applies a successfully prepared bundle. Money is credited first; a failed credit
    /// leaves wallet, inventory, quests and flags untouched.</summary>
    private bool TryCommitChoice(
        PlayerState player,
        PlayerState prepared,
        int pointId,
        int tick,
        out string? error)
    {
        error = null;

        // Money is committed first because the credit is the only step here that can fail. Only a
        // positive delta is credited, drawn from the mint account through the wallet and not
        // copied from the clone.
        var moneyDelta = prepared.Money - player.Money;
        if (moneyDelta > 0 && !_walletService.TryCreditFromAccount(
                EconomyAccountRef.Mint,
                player,
                moneyDelta,
                WalletTransactionReason.ScenarioReward,
                pointId,
                tick))
        {
            error = "The reward could not be applied. Try again.";
            return false;
        }

        // The prepared inventory replaces the live one wholesale, then the UI slots are
        // re-projected from it.
        player.InventoryState = prepared.InventoryState;
        player.ProjectInventoryToUiSlots();
        // TryAdd keeps already-active entries. Only newly granted quests are added, and the
        // clone's completed set is not written back.
        foreach (var activeQuest in prepared.Quests.Active)
            player.Quests.Active.TryAdd(activeQuest.Key, activeQuest.Value);

        // Flags are replaced, not merged, so ClearFlag effects reach the live set.
        player.Scenario.Flags.Clear();
        player.Scenario.Flags.UnionWith(prepared.Scenario.Flags);

        return true;
    }

    /// <summary>Every decision-point resolution emits exactly one
    /// terminal. Best-effort telemetry; the server has already applied or refused authority.</summary>
    private void EmitChoiceResolved(
        PlayerState player,
        int decisionPointId,
        int dialogInstanceId,
        int optionId,
        DialogChoiceOutcome outcome) =>
        _damageSystem?.EmitSimulationEvent(SimulationEventPayload.DialogChoiceResolved(
            player.PlayerId, decisionPointId, dialogInstanceId, optionId, outcome));

    private void SendTargetedMessage(PlayerState player, string text, int tick)
    {
        // With no wave system, Message effects send nothing.
        _waveSystem?.SendGameMessage(new GameMessageEvent(
            GameMessageType.Info,
            text,
            DurationSeconds: 5f,
            Tick: tick,
            TargetPlayerId: player.PlayerId));
    }

    /// <summary>
    /// Projects <paramref name="player"/>'s currently open decision point into the read-only
    /// wire form, or null when the player isn't in dialog. Option <c>enabled</c> and
    /// <c>disabledReasonKey</c> are precomputed server-side so the client never re-evaluates
    /// requirements - it only renders what this method decided. This is a pure read off
    /// committed state, safe to call repeatedly. Content text is static-lower-layer
    /// (<c>*.gamedata.json</c>), not runtime invalidation; <see cref="PlayerDialogEntry.ContentRevision"/>
    /// is present for a future strict consumer and is not produced by hidden live reload.
    /// </summary>
    public PlayerDialogEntry? BuildEntryForPlayer(PlayerState player)
    {
        if (!player.Dialog.IsOpen || !_catalog.TryGet(player.Dialog.ActiveDecisionPointId, out var point))
            return null;

        var options = new List<DialogOptionEntry>(point.Dialog.Options.Count);
        foreach (var option in point.Dialog.Options)
        {
            // Enabled state is computed from live committed state. Every disabled option gets the
            // same reason key.
            var enabled = _evaluator.Evaluate(option.Requires, player);
            // An option counts as having a real effect only if it does more than None or Message.
            var hasRealEffect = option.Effects.Any(e =>
                e.Type is not (ScenarioEffectType.None or ScenarioEffectType.SendMessage));
            options.Add(new DialogOptionEntry(
                option.Id,
                option.Label,
                enabled,
                hasRealEffect,
                enabled ? string.Empty : "dialog.requirements"));
        }

        return new PlayerDialogEntry(
            player.PlayerId,
            point.Id,
            player.Dialog.DialogInstanceId,
            point.Dialog.Speaker,
            point.Dialog.SpeakerNpcId,
            point.Dialog.Text,
            point.Dismissable,
            options,
            point.ResolveLocking(),
            point.ResolveAutoOpen(),
            ResolveRemainingTicks(point, player, _context.CurrentTick),
            player.Dialog.ContentRevision);
    }

    private int ResolveRemainingTicks(DecisionPointDefinition point, PlayerState player, int tick)
    {
        // Zero remaining means no timer. Past the TTL the value clamps to 0, e.g. TTL 30 at 50
        // ticks per second with 1600 ticks elapsed gives 0.
        if (point.TtlSeconds <= 0)
            return 0;

        var elapsed = tick - player.Dialog.OpenedTick;
        return Math.Max(0, point.TtlSeconds * _tickRate - elapsed);
    }

    /// <summary>
    /// Every journal entry today's definitions unlock for <paramref name="player"/>, evaluated
    /// server-side (the client only sees the already-filtered set - never a hidden-flag leak).
    /// Unlocked means "has the flag", never "clock reached the step": rendered in the
    /// existing <see cref="DialogStateSnapshot"/> sync pass.
    /// </summary>
    public PlayerStoryJournal BuildStoryForPlayer(PlayerState player)
    {
        // An entry with no UnlockWhen is never shown. Ordering is by Order, then Id, so equal
        // orders stay deterministic.
        var entries = _catalog.Points.Values
            .SelectMany(p => p.JournalEntries)
            .Where(e => e.UnlockWhen is not null && _evaluator.Evaluate(e.UnlockWhen, player))
            .OrderBy(e => e.Order)
            .ThenBy(e => e.Id)
            .Select(e => new StoryJournalEntry(e.Id, e.Title, e.Summary, e.Order))
            .ToArray();

        return new PlayerStoryJournal(player.PlayerId, entries);
    }

    /// <summary>
    /// Captures the once-per-sync dialog + story snapshot over <b>every</b> connected
    /// player, through the same per-player builders the reply and fanout paths already
    /// use - one server-authored scenario truth, no client-owned copy that could
    /// diverge. A dialog entry is listed for each player with an open dialog; a journal is
    /// emitted for every spawned player, even when empty.
    /// </summary>
    public DialogStateSnapshot BuildGlobalSnapshot()
    {
        // The dialog list is allocated only once some player has an open prompt.
        List<PlayerDialogEntry>? dialogs = null;
        var stories = new List<PlayerStoryJournal>();
        foreach (var player in OrderedPlayers())
        {
            var entry = BuildEntryForPlayer(player);
            if (entry is not null)
                (dialogs ??= new List<PlayerDialogEntry>()).Add(entry);

            // Journal entries are only meaningful to an actively-playing character
            // (they gate on in-world flags, never the game clock).
            if (player.IsSpawned)
                stories.Add(BuildStoryForPlayer(player));
        }

        return new DialogStateSnapshot(dialogs ?? new List<PlayerDialogEntry>(), stories);
    }

    /// <summary>Stable per-PlayerId order so multi-player scheduling fairness (and therefore the
    /// wire order of projected dialog transitions) doesn't depend on session-join order.</summary>
    private IEnumerable<PlayerState> OrderedPlayers() =>
        _context.GetAllPlayers().OrderBy(p => p.PlayerId);

    /// <summary>The catalog already stores this order; re-sorting here is defense in depth
    /// that costs one LINQ pass over a tiny (handful of points) list.</summary>
    private IEnumerable<DecisionPointDefinition> EligiblePointsByPriority() =>
        _catalog.Points.Values
            .OrderByDescending(p => p.Priority)
            .ThenBy(p => p.Id);
}
