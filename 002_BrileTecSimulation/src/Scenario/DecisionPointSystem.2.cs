/*
 * Offers authored decision-point dialogs to players and resolves the choices they send back.
 * Dialogs open on two paths: NpcInteracted points fire from the event bus subscription, and the
 * other trigger kinds are polled in Update every 25 ticks. On both paths the highest-priority
 * point that matches and passes its fire gates opens, and the fire tick is recorded in the
 * player's scenario state. Update also closes dialogs of dead or despawned players and dialogs
 * past their TTL. TryChoose checks a choice against the open dialog, closes it, applies the
 * option's effects and may chain into a follow-up dialog. BuildEntryForPlayer and
 * BuildGlobalSnapshot project open dialogs for replication.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData.Scenario;
using BrileTec.Shared.Networking;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Quests;
using BrileTec.Simulation.Systems;

namespace BrileTec.Simulation.Scenario;

public sealed class DecisionPointSystem
{
    // Non-event triggers poll on a fixed short cadence, independent of the tick rate.
    private const int PolledTriggerCadenceTicks = 25;

    private readonly SimulationContext _context;
    private readonly ScenarioConditionEvaluator _evaluator;
    private readonly DecisionPointCatalog _catalog;
    private readonly IWalletService _walletService;
    /// <summary>
    /// Ticks per second, used to turn the authored TtlSeconds and CooldownSeconds into tick counts:
    /// a 10-second cooldown at 20 ticks per second is 200 ticks.
    /// </summary>
    private readonly int _tickRate;

    // Optional collaborators — wired post-construction like every other simulation
    // system. Null => the corresponding effect/condition degrades to a no-op/false.
    private Spawning.WaveSystem? _waveSystem;
    private QuestSystem? _questSystem;
    private Systems.InventorySystem? _inventorySystem;
    private Combat.DamageSystem? _damageSystem;

    public DecisionPointSystem(
        SimulationContext context,
        int tickRate,
        IWalletService walletService,
        DecisionPointCatalog? catalog = null)
    {
        _context = context;
        _tickRate = tickRate;
        // With no catalog given, the shared catalog is used.
        _catalog = catalog ?? DecisionPointCatalog.Shared;
        _walletService = walletService ?? throw new ArgumentNullException(nameof(walletService));
        _evaluator = new ScenarioConditionEvaluator(context);
        // NPC interactions open a dialog at once from the event handler rather than waiting for
        // the polled cadence.
        _context.EventBus.Subscribe<NpcInteractionEvent>(OnNpcInteraction, 40);
    }

    public void SetWaveSystem(Spawning.WaveSystem waveSystem)
    {
        _waveSystem = waveSystem;
        // The evaluator keeps its own reference; without it, waveNumber conditions read 0 even
        // though WaveReached triggers here see the real wave.
        _evaluator.SetWaveSystem(waveSystem);
    }

    public void SetQuestSystem(QuestSystem questSystem) => _questSystem = questSystem;

    public void SetInventorySystem(Systems.InventorySystem inventorySystem) => _inventorySystem = inventorySystem;

    public void SetDamageSystem(Combat.DamageSystem damageSystem) => _damageSystem = damageSystem;

    /// <summary>
    /// Cleanup runs before polling, so a dialog closed in step 1 frees its player for a new offer
    /// in step 2 of the same tick.
    /// </summary>
    public void Update(SimulationGameTime simTime)
    {
        int tick = _context.CurrentTick;

        // 1. Close dialogs of dead or despawned players and dialogs whose TTL ran out,
        //    without applying any effects.
        foreach (var player in OrderedPlayers())
        {
            if (!player.Dialog.IsOpen) continue;
            if (!player.IsAlive || !player.IsSpawned)
            {
                // Closes forced by the system are reported with option id 0, the same id a player
                // uses to dismiss.
                EmitChoiceResolved(player, player.Dialog.ActiveDecisionPointId, player.Dialog.DialogInstanceId, 0,
                    DialogChoiceOutcome.Dismissed);
                player.Dialog.Close();
                continue;
            }
            // A dialog whose point is no longer in the catalog never expires here; it stays open
            // until a choice on it fails with DecisionPointNotFound.
            if (!HasExpired(player, tick)) continue;
            SimLogger.Event($"[scenario] Player {player.PlayerId} dialog {player.Dialog.ActiveDecisionPointId} expired (ttl) at tick {tick}");
            EmitChoiceResolved(player, player.Dialog.ActiveDecisionPointId, player.Dialog.DialogInstanceId, 0,
                DialogChoiceOutcome.TtlExpired);
            player.Dialog.Close();
        }

        // 2. Polled triggers, on the constant cadence.
        if (_catalog.Count == 0 || tick % PolledTriggerCadenceTicks != 0) return;

        // Polling runs only on ticks divisible by 25, such as 50 but not 51, and never while the
        // catalog is empty.
        foreach (var player in OrderedPlayers())
        {
            // Skipping players with an open dialog keeps at most one dialog per player.
            if (!player.IsSpawned || !player.IsAlive || player.Dialog.IsOpen) continue;
            // Points are tried by descending Priority with ties broken by ascending Id, and the
            // first that matches and passes the gates wins.
            foreach (var point in EligiblePointsByPriority())
            {
                if (!MatchesPolledTrigger(point, player)) continue;
                if (!PassesFireGates(point, player, tick)) continue;

                OpenDialog(player, point, tick);
                break; // one offer per player per cadence window
            }
        }
    }

    private void OnNpcInteraction(NpcInteractionEvent evt)
    {
        // The event can name a player who no longer exists or is not spawned, alive and free of
        // dialogs; such events are ignored.
        PlayerState? player = _context.GetPlayerIfExists(evt.PlayerId);
        if (player is null || !player.IsSpawned || !player.IsAlive || player.Dialog.IsOpen) return;

        int tick = _context.CurrentTick;
        foreach (var point in EligiblePointsByPriority())
        {
            // Only NpcInteracted points for this NPC are considered here; MatchesPolledTrigger
            // treats that kind as unmatched, so the two paths never offer the same point.
            if (point.Trigger.Kind != ScenarioTriggerKind.NpcInteracted) continue;
            if (point.Trigger.NpcId != evt.NpcId) continue;
            if (!PassesFireGates(point, player, tick)) continue;
            OpenDialog(player, point, tick);
            return;
        }
    }

    private bool HasExpired(PlayerState player, int tick)
    {
        if (!_catalog.TryGet(player.Dialog.ActiveDecisionPointId, out var point)) return false;
        if (point.TtlSeconds <= 0) return false;
        // Example: TtlSeconds 30 at 20 ticks per second gives 600 ticks, so a dialog opened at
        // tick 1000 expires at tick 1600.
        return tick - player.Dialog.OpenedTick >= point.TtlSeconds * _tickRate;
    }

    private bool MatchesPolledTrigger(DecisionPointDefinition point, PlayerState player)
    {
        // Without a wave system, WaveReached reads wave 0. HpBelow with 30 of 200 health gives
        // 15%, which passes a threshold of 20; a MaxHealth of 0 never matches.
        return point.Trigger.Kind switch
        {
            ScenarioTriggerKind.WaveReached =>
                (_waveSystem?.GetSnapshotForArena(player.ArenaIndex).WaveNumber ?? 0) >= point.Trigger.MinWave,
            ScenarioTriggerKind.HpBelow =>
                player.Vitals.MaxHealth > 0
                && player.Vitals.Health * 100.0 / player.Vitals.MaxHealth < point.Trigger.ThresholdPct,
            ScenarioTriggerKind.EnteredArena =>
                player.ArenaIndex == point.Trigger.ArenaIndex,
            _ => false,
        };
    }

    // Gates that never bypass: one-per-player, cooldown, conditions.
    private bool PassesFireGates(DecisionPointDefinition point, PlayerState player, int tick)
    {
        // A point that has never fired skips the once-per-player and cooldown checks, but its
        // conditions are still evaluated.
        if (player.Scenario.LastFiredTick.TryGetValue(point.Id, out int lastTick))
        {
            if (point.OncePerPlayer) return false;
            // Example: CooldownSeconds 10 at 20 ticks per second, last fired at tick 500, stays
            // blocked through tick 699 and may fire from tick 700.
            if (point.CooldownSeconds > 0 && tick - lastTick < point.CooldownSeconds * _tickRate) return false;
        }
        return _evaluator.Evaluate(point.Conditions, player);
    }

    private void OpenDialog(PlayerState player, DecisionPointDefinition point, int tick)
    {
        // The fire is recorded when the offer opens, so cooldowns count from the offer, not from
        // the choice.
        player.Scenario.LastFiredTick[point.Id] = tick;
        player.Dialog.ActiveDecisionPointId = point.Id;
        // Because the id grows on each offer, a choice sent for an earlier offer of the same point
        // fails as stale.
        player.Dialog.DialogInstanceId++; // every distinct offer gets its own id
        player.Dialog.OpenedTick = tick;
        SimLogger.Event($"[scenario] Player {player.PlayerId} dialog opened: {point.Id} ('{point.Name}') instance {player.Dialog.DialogInstanceId}");
    }

    // ------------------------------------------------------------------
    // Commands
    // ------------------------------------------------------------------

    public bool TryChoose(PlayerState player, int decisionPointId, int optionId, int dialogInstanceId, out DialogCommandFailure failure, out string error)
    {
        failure = DialogCommandFailure.None;
        error = null;
        int tick = _context.CurrentTick;

        // Checks run in a fixed order and each failure sets failure and error. Every failure
        // except a null player also emits an Invalid or ChainBroken outcome. Only
        // DecisionPointNotFound and ChainBroken close the dialog; the other failures leave it open
        // for another try.
        if (player is null || !player.IsSpawned)
        {
            failure = DialogCommandFailure.PlayerNotReady;
            error = "Player not ready.";
            if (player is not null) EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Invalid);
            return false;
        }
        // Both an open dialog and a matching decision point id are required before the instance id
        // is compared.
        if (!player.Dialog.IsOpen || player.Dialog.ActiveDecisionPointId != decisionPointId)
        {
            failure = DialogCommandFailure.NoActiveDialog;
            error = "No matching open dialog.";
            EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Invalid);
            return false;
        }
        if (player.Dialog.DialogInstanceId != dialogInstanceId)
        {
            failure = DialogCommandFailure.StaleDialogInstance;
            error = "Dialog instance is stale.";
            EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Invalid);
            return false;
        }
        // The point left the catalog while the dialog was open, so nothing can resolve it and it
        // is closed.
        if (!_catalog.TryGet(decisionPointId, out var point))
        {
            player.Dialog.Close();
            failure = DialogCommandFailure.DecisionPointNotFound;
            error = "Decision point no longer exists.";
            EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Invalid);
            return false;
        }

        // Option 0 closes the dialog without choosing, if the dialog allows it.
        if (optionId == 0)
        {
            if (!point.Dismissable)
            {
                failure = DialogCommandFailure.NotDismissable;
                error = "This dialog cannot be dismissed.";
                EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Invalid);
                return false;
            }
            player.Dialog.Close();
            EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Dismissed);
            return true;
        }

        // Options are matched by Id; if ids repeat, the first option in authored order is used.
        var option = point.Dialog.Options.FirstOrDefault(o => o.Id == optionId);
        if (option is null)
        {
            failure = DialogCommandFailure.OptionNotFound;
            error = "Unknown option.";
            EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Invalid);
            return false;
        }
        // Requirements are checked again at choose time, since they may have changed after the
        // entry was sent with its enabled flag.
        if (!_evaluator.Evaluate(option.Requires, player))
        {
            failure = DialogCommandFailure.OptionDisabled;
            error = "Option requirements not met.";
            EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.Invalid);
            return false;
        }

        // Resolve the follow-up BEFORE the use-up point: if the chain is broken the
        // dialog closes and nothing has been consumed.
        if (option.NextDialogId != 0 && !_catalog.TryGet(option.NextDialogId, out var nextPoint))
        {
            player.Dialog.Close();
            failure = DialogCommandFailure.ChainBroken;
            error = "The follow-up dialog no longer exists.";
            SimLogger.Event($"[scenario] Player {player.PlayerId} choice on {point.Id} refused: nextDialogId {option.NextDialogId} no longer exists (closed, no effects)");
            EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId, DialogChoiceOutcome.ChainBroken);
            return false;
        }

        // The dialog closes before the effects run, so an effect fails only on its own and does
        // not reopen or repeat the choice.
        player.Dialog.Close(); // the use-up point
        bool rewardReceived = false;
        foreach (var effect in option.Effects)
        {
            // The non-short-circuit |= runs every effect; the outcome is RewardReceived if any
            // effect reports gold or items.
            rewardReceived |= ApplyEffect(effect, player, tick, decisionPointId);
        }
        // DecisionChosenEvent is published only after all effects have been applied.
        _context.EventBus.Publish(new DecisionChosenEvent(player.PlayerId, decisionPointId, optionId, tick));
        SimLogger.Event($"[scenario] Player {player.PlayerId} chose option {optionId} on {point.Id} ('{point.Name}')");
        EmitChoiceResolved(player, decisionPointId, dialogInstanceId, optionId,
            rewardReceived ? DialogChoiceOutcome.RewardReceived : DialogChoiceOutcome.LorePayoffSeen);

        // The follow-up lookup already succeeded above. Opening it this way bypasses the fire
        // gates, but it still records LastFiredTick and assigns a new instance id.
        if (option.NextDialogId != 0 && _catalog.TryGet(option.NextDialogId, out var followUp))
        {
            OpenDialog(player, followUp, tick);
        }
        return true;
    }

    /// <summary>
    /// Applies one effect.
    /// </summary>
    private bool ApplyEffect(ScenarioEffect effect, PlayerState player, int tick, int decisionPointId)
    {
        // Gold and delivered items, whole or in part, return true. Quests, flags and messages fall
        // through and return false.
        switch (effect.Type)
        {
            // With no quest system the grant is skipped silently; a refused grant is only reported
            // to the player as a message.
            case ScenarioEffectType.GrantQuest:
                if (_questSystem is not null
                    && !_questSystem.TryGrantDirect(player, effect.QuestId, tick, out _, out string grantError))
                {
                    SendTargetedMessage(player, $"Quest could not be granted: {grantError}", tick);
                }
                break;

            case ScenarioEffectType.GiveGold:
                // The decision point id is passed with the credit as the reason's reference,
                // alongside the tick.
                _walletService.Credit(player, effect.Amount, WalletTransactionReason.ScenarioReward, decisionPointId, tick);
                return true;

            case ScenarioEffectType.GiveItem:
                if (_inventorySystem is not null)
                {
                    var inv = player.InventoryState;
                    // The inventory state is changed through a local passed by ref, then assigned
                    // back and projected to the UI slots.
                    int added = _inventorySystem.AddBagItem(ref inv, player.PlayerId, effect.ItemTemplateId, effect.Quantity, true, tick);
                    player.InventoryState = inv;
                    player.ProjectInventoryToUiSlots();
                    // Example: a quantity of 5 with room for 3 adds 3, sends the bags-full
                    // message, and still counts as a reward.
                    if (added < effect.Quantity)
                    {
                        SendTargetedMessage(player, "Your bags are full — part of the gift was left behind.", tick);
                    }
                    return true; // the fact that the gift was offered still counts
                }
                break;

            case ScenarioEffectType.SetFlag:
                // Flags is a set, so setting a flag twice or clearing an absent one changes
                // nothing.
                player.Scenario.Flags.Add(effect.Flag);
                break;

            case ScenarioEffectType.ClearFlag:
                player.Scenario.Flags.Remove(effect.Flag);
                break;

            case ScenarioEffectType.Message:
                SendTargetedMessage(player, effect.Text, tick);
                break;
        }
        return false;
    }

    /// <summary>
    /// One replication event for the outcome the player sees.
    /// </summary>
    private void EmitChoiceResolved(PlayerState player, int decisionPointId, int dialogInstanceId, int optionId, DialogChoiceOutcome outcome)
        => _damageSystem?.EmitSimulationEvent(SimulationEventPayload.DialogChoiceResolved(player.PlayerId, decisionPointId, dialogInstanceId, optionId, outcome));

    private void SendTargetedMessage(PlayerState player, string text, int tick)
    {
        // Nothing is sent when no wave system has been set.
        _waveSystem?.SendGameMessage(new GameMessageEvent(
            Shared.Events.GameMessageType.Info, text, 5f, tick, player.PlayerId));
    }

    // ------------------------------------------------------------------
    // Dialog state projection
    // ------------------------------------------------------------------

    /// <summary>Per-player dialog entry, or null when the player has no open dialog.</summary>
    public PlayerDialogEntry? BuildEntryForPlayer(PlayerState player)
    {
        // Returns null when no dialog is open or when its point is gone from the catalog, so such
        // a dialog is not shown.
        if (!player.Dialog.IsOpen || !_catalog.TryGet(player.Dialog.ActiveDecisionPointId, out var point))
            return null;

        var options = new List<DialogOptionEntry>(point.Dialog.Options.Count);
        foreach (var option in point.Dialog.Options)
        {
            // The enabled flag is the option's Requires evaluated now; the last value tells
            // whether the option has any effects.
            options.Add(new DialogOptionEntry(
                option.Id,
                option.Label,
                _evaluator.Evaluate(option.Requires, player),
                option.Effects.Count > 0));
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
            ResolveRemainingTicks(point, player, _context.CurrentTick));
    }

    private int ResolveRemainingTicks(DecisionPointDefinition point, PlayerState player, int tick)
    {
        if (point.TtlSeconds <= 0) return 0;
        int elapsed = tick - player.Dialog.OpenedTick;
        // Example: TtlSeconds 30 at 20 ticks per second, opened at tick 1000, gives 150 remaining
        // ticks at tick 1450 and is clamped to 0 after tick 1600; 0 is also returned when there is
        // no TTL.
        return Math.Max(0, point.TtlSeconds * _tickRate - elapsed);
    }

    /// <summary>Dialog entries of all players that have an open dialog.</summary>
    public DialogStateSnapshot BuildGlobalSnapshot()
    {
        // The list is created only when a first entry exists, so a tick with no open dialogs
        // returns the shared Empty snapshot.
        List<PlayerDialogEntry>? entries = null;
        foreach (var player in OrderedPlayers())
        {
            var entry = BuildEntryForPlayer(player);
            if (entry is null) continue;
            (entries ??= new List<PlayerDialogEntry>()).Add(entry);
        }
        return entries is null ? DialogStateSnapshot.Empty : new DialogStateSnapshot(entries);
    }

    // ------------------------------------------------------------------

    private IEnumerable<PlayerState> OrderedPlayers()
        => _context.GetAllPlayers().OrderBy(p => p.PlayerId);

    /// <summary>
    /// This order sets which point wins when several are eligible at once.
    /// </summary>
    private IEnumerable<DecisionPointDefinition> EligiblePointsByPriority()
        => _catalog.Points.Values
            .OrderByDescending(p => p.Priority)
            .ThenBy(p => p.Id);
}
