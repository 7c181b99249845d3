/*
 * Charges each settlement charter's periodic upkeep, turns unpaid periods into an upkeep state,
 * and expires or resolves aggression incidents. Update is called every tick and expires stale
 * incidents on each call. At most once every 3,000 ticks it counts spawned structures per
 * settlement, moves upkeep gold from each treasury to the sink, audits state changes, opens gates
 * on abandonment and removes released charters. Handlers attached to the damage system close
 * incidents with a bounty when an aggressor dies, and give salvage when a settlement's owner
 * destroys one of its structures. Tuning lives in static fields, so every instance shares it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Shared.Networking;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Settlement;
using BrileTec.Shared.Navigation;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;

namespace BrileTec.Simulation.Settlement;

public sealed class SettlementSystem
{
    /// <summary>
    /// Caps how many owed periods one charter pays per check: a charter owing 100 periods pays 64
    /// now and the rest at a later check.
    /// </summary>
    private const int MaxPeriodsPerSweep = 64;

    private readonly SimulationContext _context;
    private readonly IWalletService _wallet;
    private readonly InventorySystem? _inventory;
    /// <summary>
    /// Scratch map from settlement id to spawned structure count, cleared and refilled at each
    /// upkeep check.
    /// </summary>
    private readonly Dictionary<int, int> _structureCounts = new();
    /// <summary>
    /// Starts at zero, so the first Update runs an upkeep check.
    /// </summary>
    private int _nextCheckTick;
    /// <summary>
    /// Defaults used until ApplyTuning runs; ApplyTuning replaces all six.
    /// </summary>
    private static int s_upkeepPeriodTicks = 180000;
    private static int s_upkeepBaseCostGold = 60;
    private static int s_upkeepCostPerStructureGold = 3;
    private static int s_aggressionMemoryTicks = 45000;
    private static int s_defenseBountyGold = 25;
    private static float s_structureSalvageFraction = 0.25f;

    /// <summary>
    /// Set only by ApplyFoundingCost, not by ApplyTuning.
    /// </summary>
    public static int FoundingCostGold { get; private set; } = 250;

    public SettlementSystem(
        SimulationContext context,
        IWalletService wallet,
        DamageSystem? damageSystem = null,
        InventorySystem? inventory = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _wallet = wallet ?? throw new ArgumentNullException(nameof(wallet));
        _inventory = inventory;
        if (damageSystem != null)
        {
            // Bounties and incident defeats need a damage system; salvage also needs an inventory
            // system.
            damageSystem.PlayerDied += HandlePlayerDied;
            damageSystem.DamageResolved += HandleDamageResolved;
        }
    }

    /// <summary>
    /// A null tuning falls back to a default definition. The period floor of 50 ticks keeps the
    /// divisor in Update non-zero. A non-finite salvage fraction becomes 0, and a finite one is
    /// clamped to 0..1.
    /// </summary>
    public static void ApplyTuning(GameplayTuningDefinition? tuning)
    {
        var effective = tuning ?? new GameplayTuningDefinition();
        s_upkeepPeriodTicks = Math.Max(50, effective.SettlementUpkeepPeriodTicks);
        s_upkeepBaseCostGold = Math.Max(0, effective.SettlementUpkeepBaseCostGold);
        s_upkeepCostPerStructureGold = Math.Max(0, effective.SettlementUpkeepCostPerStructureGold);
        s_aggressionMemoryTicks = Math.Max(1, effective.AggressionMemoryTicks);
        s_defenseBountyGold = Math.Max(0, effective.SettlementDefenseBountyGold);
        s_structureSalvageFraction = float.IsFinite(effective.SettlementStructureSalvageFraction)
            ? Math.Clamp(effective.SettlementStructureSalvageFraction, 0f, 1f)
            : 0f;
    }

    // The bounty and salvage tunings are runtime config: expose the validated,
    // defaulted values set by ApplyTuning.
    internal static int DefenseBountyGold => s_defenseBountyGold;

    internal static float StructureSalvageFraction => s_structureSalvageFraction;

    internal static void ApplyFoundingCost(GameplayTuningDefinition? tuning)
    {
        // A negative configured cost becomes 0.
        FoundingCostGold = Math.Max(0, (tuning ?? new GameplayTuningDefinition())
            .SettlementFoundingCostGold);
    }

    /// <summary>The upkeep bill of a settlement with this many structures, per upkeep period.</summary>
    public static SettlementUpkeepQuote QuoteUpkeep(int structureCount)
        => new(s_upkeepBaseCostGold + (Math.Max(0, structureCount) * s_upkeepCostPerStructureGold), s_upkeepPeriodTicks);

    /// <summary>
    /// Upkeep is measured in settlement world age, not raw ticks, and is compared with each
    /// charter's UpkeepPaidThroughWorldTick.
    /// </summary>
    public void Update(SimulationContext context)
    {
        var tick = context.CurrentTick;
        var service = context.Settlements;
        var charters = service.GetChartersOrdered();
        var worldAge = service.WorldAgeTicks(tick);
        // Runs before the throttle, so incidents expire on every call.
        ResolveExpiredIncidents(service, charters, worldAge);

        if (tick < _nextCheckTick)
        {
            return;
        }

        _nextCheckTick = tick + 3_000;
        if (charters.Count == 0)
        {
            return;
        }

        // Only spawned towers that belong to a settlement (non-zero id) count toward upkeep.
        _structureCounts.Clear();
        foreach (var tower in context.GetAllTowers())
        {
            if (tower.SettlementId != 0 && tower.IsSpawned)
            {
                _structureCounts[tower.SettlementId] =
                    _structureCounts.GetValueOrDefault(tower.SettlementId) + 1;
            }
        }

        foreach (var charter in charters)
        {
            var structureCount = _structureCounts.GetValueOrDefault(charter.SettlementId);
            // With the defaults, 10 structures cost 60 + 10 × 3 = 90 gold. Every period paid in
            // this sweep uses the current count.
            var cost = s_upkeepBaseCostGold + (structureCount * s_upkeepCostPerStructureGold);
            var periodsSwept = 0;
            // Keeps paying while paid-through lags world age by at least one full period.
            while (periodsSwept < MaxPeriodsPerSweep
                && worldAge - charter.UpkeepPaidThroughWorldTick >= s_upkeepPeriodTicks)
            {
                var paid = _wallet.TryTransferAccounts(
                    EconomyAccountRef.SettlementTreasury(charter.SettlementId),
                    EconomyAccountRef.Sink,
                    cost,
                    WalletTransactionReason.SettlementUpkeep,
                    charter.SettlementId,
                    tick);
                // A failed transfer stops the sweep, and the remaining periods count as debt
                // below.
                if (!paid)
                {
                    break;
                }

                // Each successful payment moves paid-through forward by exactly one period.
                charter.UpkeepPaidThroughWorldTick += s_upkeepPeriodTicks;
                periodsSwept++;
            }

            // Whole periods still unpaid, rounded down. With a 180,000-tick period and a lag of
            // 5,000,000 ticks, this gives 27.
            var missedPeriods = Math.Max(
                0L,
                (worldAge - charter.UpkeepPaidThroughWorldTick) / s_upkeepPeriodTicks);
            // Clamped so a very large lag cannot overflow the int field.
            charter.UpkeepDebtPeriods = (int)Math.Min(
                missedPeriods,
                int.MaxValue);
            // A charter still catching up after a full sweep defers its state change
            // while its treasury can cover the next period.
            if (periodsSwept == MaxPeriodsPerSweep
                && missedPeriods > 0
                && !(cost > 0 && charter.TreasuryBalance < cost))
            {
                continue;
            }

            // A state chosen here may be Released only if the treasury can be emptied first.
            var state = ResolveState(missedPeriods);
            // If the forfeit fails, the charter keeps its old state and stays registered, so the
            // release is tried again at the next check.
            if (state == SettlementUpkeepState.Released
                && !TryForfeitReleaseTreasury(charter, tick))
            {
                SimLogger.Warn(
                    $"Settlement '{charter.Name}' (id {charter.SettlementId}) release deferred: treasury forfeit failed.");
                continue;
            }

            // Nothing is audited when the state is unchanged. A charter already in Released state
            // is released here.
            if (state == charter.UpkeepState)
            {
                if (state == SettlementUpkeepState.Released)
                {
                    ReleaseCharter(context, charter, tick);
                }

                continue;
            }

            var previous = charter.UpkeepState;
            charter.UpkeepState = state;
            // The audit detail records old state, new state and unpaid periods, for example
            // "InDebt -> Abandoned (170 unpaid)".
            service.RaiseAudit(new SettlementAuditEvent(
                charter.SettlementId,
                worldAge,
                charter.FounderKey,
                state == SettlementUpkeepState.Released
                    ? SettlementAuditAction.Release
                    : SettlementAuditAction.UpkeepTransition,
                TargetKey: null,
                Detail: $"{previous} -> {state} ({missedPeriods} unpaid)"));
            // Gates are latched only on entry into Abandoned. A jump straight to Released from a
            // lower state skips the latch.
            if (state == SettlementUpkeepState.Abandoned)
            {
                LatchGatesOpen(context, charter.SettlementId, tick);
            }
            else if (previous == SettlementUpkeepState.Abandoned
                && state < SettlementUpkeepState.Abandoned)
            {
                // Set when the charter recovers from Abandoned to any lower state.
                charter.GatesLatchedOpenByAbandonment = true;
            }

            if (state == SettlementUpkeepState.Released)
            {
                ReleaseCharter(context, charter, tick);
            }
        }
    }

    /// <summary>
    /// Empties the treasury into the sink before release. A balance of zero or less succeeds
    /// without a transfer.
    /// </summary>
    private bool TryForfeitReleaseTreasury(SettlementCharter charter, int tick)
    {
        var balance = charter.TreasuryBalance;
        if (balance <= 0)
        {
            return true;
        }

        // The transfer amount is an int, so a balance above int.MaxValue returns false and the
        // release stays deferred.
        return balance <= int.MaxValue
            && _wallet.TryTransferAccounts(
                EconomyAccountRef.SettlementTreasury(charter.SettlementId),
                EconomyAccountRef.Sink,
                (int)balance,
                WalletTransactionReason.SettlementReleaseForfeit,
                charter.SettlementId,
                tick);
    }

    /// <summary>
    /// Closes active incidents whose last hostile act is at least one aggression-memory span old,
    /// and audits each closure.
    /// </summary>
    private static void ResolveExpiredIncidents(
        SettlementService settlements,
        IReadOnlyList<SettlementCharter> charters,
        long worldAge)
    {
        foreach (var charter in charters)
        {
            // Keys are sorted with an ordinal comparison and copied to an array. The sort gives a
            // stable audit order, and the copy lets SetIncident change the dictionary during the
            // loop.
            foreach (var key in charter.Incidents.Keys
                .OrderBy(key => key, StringComparer.Ordinal)
                .ToArray())
            {
                var incident = charter.Incidents[key];
                // With a memory of 45,000 ticks, an incident last hostile at 100,000 expires once
                // world age reaches 145,000.
                if (incident.Status != SettlementIncidentStatus.Active
                    || worldAge - incident.LastHostileWorldTick < s_aggressionMemoryTicks)
                {
                    continue;
                }

                charter.SetIncident(
                    incident with
                    {
                        Status = SettlementIncidentStatus.Resolved,
                        ResolvedWorldTick = worldAge,
                        Resolution = SettlementIncidentResolution.Expired
                    });
                // The incident key is both the actor and the target of the audit event.
                settlements.RaiseAudit(new SettlementAuditEvent(
                    charter.SettlementId,
                    worldAge,
                    key,
                    SettlementAuditAction.IncidentExpired,
                    key,
                    "aggression memory expired"));
            }
        }
    }

    /// <summary>
    /// The dead player must exist and resolve to a settler key, because incidents are keyed by
    /// settler.
    /// </summary>
    private void HandlePlayerDied(
        int deadPlayerId,
        int killerEntityId,
        DamageSourceKind killerKind)
    {
        var deadPlayer = _context.GetPlayerIfExists(deadPlayerId);
        if (deadPlayer == null || !_context.Settlements.TryResolveSettlerKey(
                deadPlayerId,
                out var deadSettlerKey))
        {
            return;
        }

        var killer = ResolveBountyRecipient(killerEntityId, killerKind, deadPlayerId);
        // If the killer is missing or not a settler, the audit records "system" as the aggressor.
        string? aggressorKey = killer != null
            && _context.Settlements.TryResolveSettlerKey(killer.PlayerId, out var key)
                ? key
                : "system";
        var worldAge = _context.Settlements.WorldAgeTicks(_context.CurrentTick);
        foreach (var charter in _context.Settlements.GetChartersOrdered())
        {
            // Only charters in the dead player's arena with an active incident for that settler
            // are affected.
            if (charter.ArenaIndex != deadPlayer.ArenaIndex
                || !charter.Incidents.TryGetValue(deadSettlerKey, out var incident)
                || incident.Status != SettlementIncidentStatus.Active)
            {
                continue;
            }

            // Each matching charter pays its own bounty, so a killer can be credited once per
            // charter. The amount Credit returns decides the audit wording.
            var bounty = killer == null
                ? 0
                : _wallet.Credit(
                    killer,
                    s_defenseBountyGold,
                    WalletTransactionReason.SettlementDefenseBounty,
                    charter.SettlementId,
                    _context.CurrentTick);
            charter.SetIncident(
                incident with
                {
                    Status = SettlementIncidentStatus.Resolved,
                    ResolvedWorldTick = worldAge,
                    Resolution = SettlementIncidentResolution.Defeated
                });
            _context.Settlements.RaiseAudit(
                new SettlementAuditEvent(
                    charter.SettlementId,
                    worldAge,
                    aggressorKey,
                    SettlementAuditAction.IncidentDefeated,
                    deadSettlerKey,
                    bounty > 0
                        ? $"aggressor defeated; bounty {bounty}g"
                        : "aggressor defeated; no bounty recipient"));
        }
    }

    /// <summary>
    /// Finds the player to reward for a kill. A player kill rewards the killer. A tower kill
    /// rewards the tower's owner. Other damage kinds reward no one.
    /// </summary>
    private PlayerState? ResolveBountyRecipient(
        int killerEntityId,
        DamageSourceKind killerKind,
        int deadPlayerId)
    {
        if (killerKind == DamageSourceKind.Player)
        {
            // The killer must have a positive id, must not be the victim, and must exist and be
            // spawned.
            return killerEntityId > 0 && killerEntityId != deadPlayerId
                && _context.GetPlayerIfExists(killerEntityId)
                    is var player
                && player is { IsSpawned: true }
                ? player
                : null;
        }

        if (killerKind != DamageSourceKind.Tower
            || !SimulationEntityId.TryDecodeTower(killerEntityId, out var towerId))
        {
            return null;
        }

        var tower = _context.GetTowerIfExists(towerId);
        // The tower must exist and have a positive owner who is not the victim.
        if (tower == null || tower.OwnerPlayerId <= 0 || tower.OwnerPlayerId == deadPlayerId)
        {
            return null;
        }

        return _context.GetPlayerIfExists(tower.OwnerPlayerId) is { IsSpawned: true } owner
            ? owner
            : null;
    }

    /// <summary>
    /// Acts only on lethal hits with positive damage, and only when an inventory system was
    /// provided.
    /// </summary>
    private void HandleDamageResolved(ResolvedDamageEvent resolved)
    {
        if (_inventory == null || !resolved.WasLethal || resolved.FinalDamage <= 0f)
        {
            return;
        }

        // Only player hits on entities that decode as towers can give salvage.
        if (resolved.Request.SourceKind != DamageSourceKind.Player
            || !SimulationEntityId.TryDecodeTower(resolved.Request.TargetId, out var towerId))
        {
            return;
        }

        var tower = _context.GetTowerIfExists(towerId);
        var attacker = _context.GetPlayerIfExists(resolved.Request.SourceId);
        // Salvage needs all of these: a settlement tower whose materials were not waived and that
        // is not under construction, an attacker who is a settler, a charter that exists, an
        // attacker with the Owner role in it, and a known build piece.
        if (tower == null
            || tower.MaterialsWaived
            || attacker == null
            || tower.SettlementId <= 0
            || tower.IsUnderConstruction(_context.CurrentTick)
            || !_context.Settlements.TryResolveSettlerKey(
                attacker.PlayerId,
                out var attackerSettlerKey)
            || !_context.Settlements.TryGetCharter(tower.SettlementId, out var charter)
            || charter.ResolveRole(attackerSettlerKey) != SettlementRole.Owner
            || !_context.GameData.TryGetBuildPiece(tower.BuildTemplateId, out var piece))
        {
            return;
        }

        // The salvage share of the piece's materials is set by the tuned fraction.
        var salvage = SettlementConflictRules.ComputeSalvage(
            piece.Materials,
            s_structureSalvageFraction);
        // The inventory is a local copy passed by ref. It is written back only if something was
        // stored.
        var inventory = attacker.InventoryState;
        var awarded = new List<(int ItemId, int Quantity)>(salvage.Count);
        foreach (var material in salvage)
        {
            // allowPartial lets a nearly full inventory take part of a stack. The stored count can
            // be less than asked for.
            var stored = _inventory.AddLootItem(
                ref inventory,
                attacker.PlayerId,
                material.TemplateId,
                material.Quantity,
                allowPartial: true,
                _context.CurrentTick);
            if (stored > 0)
            {
                awarded.Add((material.TemplateId, stored));
            }
        }

        if (awarded.Count == 0)
        {
            // The attacker's inventory absorbed nothing.
            return;
        }

        attacker.InventoryState = inventory;
        // Refreshes the UI slots after the inventory changes.
        attacker.ProjectInventoryToUiSlots();
        var salvageDetail = string.Join(
            ", ",
            awarded.Select(item => $"{item.Quantity}x item {item.ItemId}"));
        _context.Settlements.RaiseAudit(
            new SettlementAuditEvent(
                charter.SettlementId,
                _context.Settlements.WorldAgeTicks(_context.CurrentTick),
                attackerSettlerKey,
                SettlementAuditAction.StructureSalvaged,
                tower.OwnerSettlerKey,
                $"structure {tower.StructureId}: {salvageDetail}"));
    }

    /// <summary>
    /// Maps missed periods to a state. With the thresholds used here, 23 gives Funded, 24 InDebt,
    /// 168 Abandoned and 504 Released.
    /// </summary>
    private static SettlementUpkeepState ResolveState(long missedPeriods)
    {
        return missedPeriods >= 504
            ? SettlementUpkeepState.Released
            : missedPeriods >= 168
                ? SettlementUpkeepState.Abandoned
                : missedPeriods >= 24
                    ? SettlementUpkeepState.InDebt
                    : SettlementUpkeepState.Funded;
    }

    /// <summary>
    /// Opens every closed door of the settlement and clears the grid cells it blocked.
    /// </summary>
    private static void LatchGatesOpen(
        SimulationContext context,
        int settlementId,
        int tick)
    {
        foreach (var tower in context.GetAllTowers())
        {
            if (tower.SettlementId != settlementId
                || tower.BuildPieceKind != BuildPieceKind.Door
                || tower.GateOpen)
            {
                continue;
            }

            tower.GateOpen = true;
            // A door whose position does not resolve to an arena grid is still marked open, but no
            // cells change.
            if (!context.TryResolveArenaGrid(
                    tower.Position.X,
                    tower.Position.Z,
                    out var arenaIndex,
                    out var grid)
                || grid == null)
            {
                continue;
            }

            foreach (var (cellX, cellZ) in tower.BlockedCells)
            {
                // Only cells that are still Blocked are changed; cells in any other state keep it.
                if (grid.GetCell(cellX, cellZ) == CellState.Blocked)
                {
                    grid.SetCell(cellX, cellZ, CellState.Open);
                }
            }
        }

        // Runs once after the loop, even if no door changed.
        context.MarkBuildEnvironmentDirty("settlementAbandoned");
    }

    /// <summary>
    /// Detaches every tower of the settlement by setting its id to 0 and leaves the towers in the
    /// world. The charter is removed afterwards.
    /// </summary>
    private static void ReleaseCharter(
        SimulationContext context,
        SettlementCharter charter,
        int tick)
    {
        foreach (var tower in context.GetAllTowers())
        {
            if (tower.SettlementId == charter.SettlementId)
            {
                tower.SettlementId = 0;
            }
        }

        context.Settlements.RemoveCharter(charter.SettlementId);
    }
}
