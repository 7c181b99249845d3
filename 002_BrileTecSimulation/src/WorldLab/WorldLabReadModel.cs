/*
 * Builds serializable anonymous-object snapshots of the active world scenario. Capture projects
 * cities, clans, residents, shipments, enemies, loot containers, item ledgers and the retained
 * event history into arrays and nested objects, with each read collection materialized through
 * ToArray. It also converts the player-workload capture into a JsonElement. CaptureMap separately
 * projects map data: items, placed NPCs, spawn areas, arenas and route spans. Only Capture
 * requires an active world scenario.
 */
namespace BrileTec.Simulation.WorldLab;

using System.Text.Json;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Simulation.Core;

/// <summary>Loss-aware snapshot with simulation-owned collections; safe to capture on the tick thread.</summary>
public static class WorldLabReadModel
{
    /// <summary>
    /// Web defaults give camelCase property names. They are used only to turn the player-workload
    /// capture into a JsonElement that holds no references to its source objects.
    /// </summary>
    private static readonly JsonSerializerOptions DetachedJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The anonymous property names below become the serialized shape, so renaming any of them
    /// changes the output consumers read.
    /// </summary>
    public static object Capture(SimulationContext context)
    {
        // Throws InvalidOperationException when WorldLab is null, before any other state is read.
        var world = context.WorldLab ?? throw new InvalidOperationException("No world scenario is active.");
        var players = context.GetAllPlayers();
        // Reports zero when no player workload is attached.
        int managedPlayers = context.PlayerWorkload?.State.Actors.Count ?? 0;
        int tick = context.CurrentTick;
        // Divides ticks by 72000, so tick 144000 reports hour 2.0.
        double hour = context.CurrentTick / 72000d;
        string seed = world.State.Seed.ToString();
        string scenario = world.State.ScenarioKey;
        // The TryGetCharter result is ignored, so charter is null when missing. In that case
        // Treasury and TreasuryCover use 0 and UpkeepState reads "Missing charter". Upkeep is
        // quoted from the count of towers whose SettlementId equals the city id, which rescans
        // every tower once per city. Shortages counts stock entries below 12, so values 5, 12 and
        // 30 give 1.
        var cities = world.State.Cities.Select(c =>
        {
            context.Settlements.TryGetCharter(c.Id, out var charter);
            var towers = context.GetAllTowers().Count(t => t.SettlementId == c.Id);
            var upkeep = BrileTec.Simulation.Settlement.SettlementSystem.QuoteUpkeep(towers);
            return new
            {
                c.Id, c.Name, c.ClanId, c.ArenaIndex, c.X, c.Z, c.Capacity,
                Stock = c.Stock.ToArray(),
                Treasury = charter?.TreasuryBalance ?? 0L,
                Reserves = world.CaptureStockReserves(c),
                TreasuryFlows = c.TreasuryFlows.ToArray(), c.TreasuryReceipts, c.TreasuryExpenses,
                WorkMaterialCost = c.WorkMaterialCost,
                ShipmentAcquisitionCost = c.ShipmentAcquisitionCost, c.ShipmentRevenue, c.ShipmentLossCost,
                LocalPrice = upkeep.GoldPerPeriod,
                TreasuryCover = upkeep.TreasuryCover(charter?.TreasuryBalance ?? 0L),
                UpkeepState = charter?.UpkeepState.ToString() ?? "Missing charter",
                DebtPeriods = charter?.UpkeepDebtPeriods, DueTick = charter?.UpkeepPaidThroughWorldTick,
                c.UsefulWork, c.BlockedWork, c.Deliveries,
                c.ReceivedDeliveries, c.MerchantDeliveries, c.Losses, c.Deaths, c.Raids,
                c.Crafts, c.Sales, c.LastArtisanOutcome, c.LastRepairOutcome,
                PendingRepair = c.PendingRepairTowerId,
                Shortages = c.Stock.Count(s => s.Value < 12)
            };
        }).ToArray();
        // A clan's treasury sums the charter balances of the cities it owns. Cities without a
        // charter add 0.
        var clans = world.Definition.Clans.Select(c => new
        {
            c.Id, c.Name, c.Color, Priority = world.Priority(c.Id).ToString(),
            Treasury = world.State.Cities.Where(city => city.ClanId == c.Id).Sum(city =>
                context.Settlements.TryGetCharter(city.Id, out var charter) ? charter.TreasuryBalance : 0L)
        }).ToArray();
        // Each resident is matched to its first job, and to the first in-transit or returning
        // shipment where it is courier or escort.
        var residents = world.State.Residents.Select(r =>
        {
            var player = context.GetPlayerIfExists(r.ActorId);
            var job = world.State.Jobs.FirstOrDefault(j => j.ActorId == r.ActorId);
            var shipment = world.State.Shipments.FirstOrDefault(s => s.Status is WorldLabShipmentStatus.InTransit or WorldLabShipmentStatus.Returning &&
                (s.CourierId == r.ActorId || s.EscortId == r.ActorId));
            // A job takes precedence over a shipment, and either gives its last progress tick plus
            // 3000, so progress at 10000 shows 13000. Otherwise a positive WorkDeadlineTick is
            // used, else null.
            long? visibleDeadline = job != null ? job.LastProgressTick + 3000
                : shipment != null ? shipment.LastProgressTick + 3000
                : r.WorkDeadlineTick > 0 ? r.WorkDeadlineTick : null;
            // Takes the earliest of the four timers strictly after the current tick, or null if
            // none is later. At tick 500, timers 400, 900, 700 and 0 give 700.
            var nextWorldEvent = new[]{r.NextDecisionTick,r.PickupRetryTick,r.NextLootAttemptTick,r.NextRecoveryTick}.Where(t=>t>tick).Select(t=>(long?)t).Min();
            // BlockedTicks adds the open blocked span to the completed total, with Max(0) clamping
            // a BlockedSinceTick later than the current tick. Recovery status reads
            // awaiting_respawn when the player is missing or dead. Otherwise a nonpositive
            // RecoveryItemId falls back to the last outcome or not_exercised. Potions sums the
            // quantities of template ids 1001 and 1009, and Inventory keeps only non-empty slots.
            return new {
                r.ActorId, r.Name, r.CityId, Role=r.Role.ToString(), Duty=r.Duty.ToString(),
                Activity=r.Brain.Activity.ToString(), Outcome=r.Brain.LastOutcome, Reason=r.Reason,
                LastFailure=r.LastCommandFailure, LastFailureTick=r.LastCommandFailureTick,
                NextAction = job != null ? $"{job.Duty} at NPC {job.NpcId}; {(job.Returning?"returning":"in progress")}"
                    : shipment != null ? $"{r.Duty} shipment {shipment.Id}: {shipment.Status}"
                    : r.Brain.Goal?.ExpectedResult ?? r.Duty.ToString(),
                BlockedReason = r.Reason, r.MissingPrerequisite,
                ExpectedObservationState = r.LastWorkObservationTick == default ? "unknown" : r.MissingPrerequisite == null ? "none_observed" : "blocked",
                LastObservationTick = r.LastWorkObservationTick == default ? null : r.LastWorkObservationTick,
                NextObservationTick = nextWorldEvent,
                VisibleDeadlineTick = visibleDeadline,
                Timers = new { r.NextDecisionTick, r.PickupRetryTick, r.NextLootAttemptTick, r.NextRecoveryTick },
                DeadlineOwner = job != null || shipment != null ? "route_progress_timeout" : "work_selection_deadline",
                BlockedTicks = r.CompletedBlockedTicks +
                    (r.BlockedSinceTick is { } blocked ? Math.Max(0, context.CurrentTick - blocked) : 0),
                CurrentBlockedTicks = r.BlockedSinceTick is { } since ? Math.Max(0, context.CurrentTick - since) : 0,
                r.LastObservedEffect, r.LastObservedEffectTick,
                r.ObservedWorkEffects, r.RefusedCommands,
                System = new { r.ObservedWorkEffects, CarryingCompletion = job != null || shipment != null,
                    Limitation = "Observed work receipts; issued commands and safe returns do not count as completion" },
                Recovery = new { r.RecoveryItemId, r.NextRecoveryTick, r.RecoveryEffects,
                    HealingEffects=r.RecoveryHealingEffects, Pending=r.PendingRecovery,
                    r.LastRecoveryOutcome, r.LastRecoveryTick, r.LastRecoveryHealthGain,
                    Potions=(player?.InventoryState.GetQuantity(1001) ?? 0) + (player?.InventoryState.GetQuantity(1009) ?? 0),
                    MaxHealth=player is null ? default : BrileTec.Simulation.Combat.LimbInjuryRuntime.HealthLimit(player),
                    Status = player?.IsAlive != true ? "awaiting_respawn" :
                        r.RecoveryItemId <= 0 ? r.LastRecoveryOutcome ?? "not_exercised" : "awaiting_item_receipt",
                    Observation = r.LastRecoveryOutcome == "healing_observed" ? "item decrease and health increase observed on the next owner tick" :
                        "unknown; no completed consumption-plus-health-gain receipt" },
                r.LastTransitionSequence,
                LastTransitionKind=r.LastTransitionKind.ToString(),
                X=player?.X, Y=player?.Y, Health=player?.Vitals.Health, MaxHealth=player?.Vitals.MaxHealth,
                IsAlive=player?.IsAlive ?? false, Money=player?.Money, TargetX=r.TargetX, TargetZ=r.TargetZ,
                Inventory=player?.InventoryState.Slots.Where(s=>!s.IsEmpty).Select(s=>new{TemplateId=s.TemplateId,Quantity=s.Quantity}).ToArray()
            };
        }).ToArray();
        // Copies the day records so the calendar cannot change after capture.
        var timeline = world.State.Days.ToArray();
        var events = world.State.Events.Select(e => new { e.Sequence, e.Tick, e.CityId, e.ActorId, e.Outcome, Kind = e.Kind.ToString() }).ToArray();
        // Uses the first retained event's sequence. With no events it falls back to
        // NextEventSequence, so an empty history reports first equal to next.
        long firstRetained = world.State.Events.FirstOrDefault()?.Sequence ?? world.State.NextEventSequence;
        // Destination is an NPC name when DestinationNpcId is positive, otherwise the destination
        // city's name. Either is null when the lookup fails.
        var shipments = world.State.Shipments.Select(s => new
        {
            s.Id, s.X, s.Z,
            s.CourierId, s.SourceCityId, s.DestinationCityId, s.DestinationNpcId,
            Destination = s.DestinationNpcId > 0 ? context.GameData.Npcs.GetValueOrDefault(s.DestinationNpcId)?.Name
                : world.State.Cities.FirstOrDefault(c => c.Id == s.DestinationCityId)?.Name,
            Status = s.Status.ToString(),
            Cargo = s.Cargo.ToArray(), s.SalePrice, s.Outcome
        }).ToArray();
        // Only living agents are listed.
        var enemies = context.GetAllAgents().Where(a => a.IsAlive).Select(a => new { a.EntityId, a.DisplayName, a.X, a.Z, Health=a.Vitals.Health, MaxHealth=a.Vitals.MaxHealth }).ToArray();
        // Items reports the total quantity across a container's entries, not the number of
        // distinct entries.
        var loot = context.GetAllLootContainers().Select(b =>
            new { b.ContainerId, X = b.Position.X, Z = b.Position.Z, Items = b.Items.Sum(i => i.Quantity) }).ToArray();
        // Sums production, consumption and destruction across every item account.
        var ledger = new { Produced = world.State.Items.Values.Sum(a => a.Production), Consumed = world.State.Items.Values.Sum(a => a.Consumption), Destroyed = world.State.Items.Values.Sum(a => a.Destruction) };
        // RuntimeOwned is player entities minus residents minus managed players, clamped at zero:
        // 40, 30 and 6 give 4. OtherPlayers counts living agents, the same set listed as enemies.
        var liveness = new
        {
            world.State.Residents.Count,
            Observed = world.State.Residents.Count(r => context.GetPlayerIfExists(r.ActorId)?.IsAlive == true),
            PlayerEntities = players.Count,
            ManagedPlayers = managedPlayers,
            RuntimeOwned = Math.Max(0, players.Count - world.State.Residents.Count - managedPlayers),
            OtherPlayers = context.GetAllAgents().Count(a => a.IsAlive),
            ProtocolConnections = (int?)null,
            Connections = "unknown in simulation read model; player entities are not network connections"
        };
        // All fields here are fixed strings except RecoveryOutcome. It reads healing_observed if
        // any resident has a healing effect, unconfirmed if any has a recovery outcome, and
        // otherwise not_exercised.
        var workLiveness = new
        {
            WorldLiveness = "observed",
            WorkCompletion = "not_exercised_by_this_frame",
            WorldBalance = "not_reported_by_this_frame",
            RecoveryOutcome = world.State.Residents.Any(r => r.RecoveryHealingEffects > 0) ? "healing_observed"
                : world.State.Residents.Any(r => r.LastRecoveryOutcome is not null) ? "unconfirmed" : "not_exercised",
            ObservationBasis = "source_sink_counters_observed; balance_verdict_requires_reconciliation"
        };
        // Groups residents by duty in enum order and counts those with at least one observed work
        // effect.
        var dutyCounts = world.State.Residents.GroupBy(r => r.Duty).OrderBy(g => g.Key).Select(g =>
            new { Duty = g.Key.ToString(), Count = g.Count(), Observed = g.Count(r => r.ObservedWorkEffects > 0) }).ToArray();
        // One entry per item account, with its flow list copied.
        var itemSeries = world.State.Items.Select(p => new
        {
            ItemId = p.Key, p.Value.Opening, p.Value.Production, p.Value.Consumption, p.Value.Destruction,
            Flows = p.Value.Flows.ToArray()
        }).ToArray();
        var goldFlows = world.State.GoldFlows.ToArray();
        // Turns transition-kind keys into strings paired with their counts.
        var transitions = world.State.TransitionCounts.Select(p => new { Kind = p.Key.ToString(), Count = p.Value }).ToArray();
        // Aggregates across residents and cities; UsefulTransitions sums every transition count
        // regardless of kind.
        var concern = new
        {
            UsefulTransitions = world.State.TransitionCounts.Values.Sum(),
            ObservedWork = world.State.Residents.Sum(r => r.ObservedWorkEffects),
            Recoveries = world.State.Residents.Sum(r => r.RecoveryEffects),
            HealingObserved = world.State.Residents.Sum(r => r.RecoveryHealingEffects),
            Blocks = world.State.Cities.Sum(c => c.BlockedWork),
            Refusals = world.State.Residents.Sum(r => r.RefusedCommands)
        };
        // The player workload is serialized at capture time, so later changes to its state do not
        // reach this snapshot. It is null when no workload exists.
        System.Text.Json.JsonElement? playerWorkload = context.PlayerWorkload is { } playerLab
            ? JsonSerializer.SerializeToElement(playerLab.Capture(), DetachedJsonOptions) : null;
        // SourceSinkIgnoredJoins sums the sequence gaps between consecutive retained events, so
        // sequences 4, 5 and 9 give 0 + 3 = 3. CompactionThreshold is reported as the constant
        // 128.
        return new
        {
            Tick = tick, Hour = hour, Seed = seed, Scenario = scenario,
            Cities = cities, Clans = clans, Residents = residents,
            Shipments = shipments,
            Enemies = enemies,
            LootContainers = loot,
            Ledger = ledger, Liveness = liveness, WorkLiveness = workLiveness, DutyCounts = dutyCounts,
            ItemSeries = itemSeries, GoldFlows = goldFlows, Transitions = transitions, Concern = concern,
            PlayerWorkload = playerWorkload,
            Calendar = timeline, Events = events,
            FirstRetainedSequence = firstRetained, NextSequence = world.State.NextEventSequence,
            OmittedEvents = world.State.OmittedEvents, CompactionThreshold = 128,
            SourceSinkIgnoredJoins = world.State.Events.Zip(world.State.Events.Skip(1), (a,b)=>Math.Max(0,b.Sequence-a.Sequence-1)).Sum()
        };
    }

    /// <summary>
    /// Reads only context data and never touches WorldLab, so it works without an active scenario.
    /// </summary>
    public static object CaptureMap(SimulationContext context)
    {
        // Every list is sorted by id, with spawn ids compared ordinally, so output order is
        // stable. NPCs at the origin, with both X and Z zero, are dropped, and blank spawn names
        // become "Wildlife area". Arena i pairs ArenaCenters[i] with ArenaSizes[i] and falls back
        // to "Province i" when no theme exists.
        return new {
            Items = context.ItemTemplates.All.OrderBy(i=>i.TemplateId).Select(i=>new{i.TemplateId,i.Name}).ToArray(),
            Npcs = context.GameData.Npcs.Values.Where(n=>n.X!=0f||n.Z!=0f).OrderBy(n=>n.Id).Select(n=>new{n.Id,n.Name,n.X,n.Z}).ToArray(),
            Spawns = context.GameData.NeutralSpawnAreas.Values.OrderBy(a=>a.Id,StringComparer.Ordinal).Select(a=>new{Id=a.Id,Name=string.IsNullOrWhiteSpace(a.Name)?"Wildlife area":a.Name,a.X,a.Z,Radius=a.Radius}).ToArray(),
            Arenas = context.MultiArena.ArenaCenters.Select((p,i)=>new{Index=i,X=p.X,Z=p.Z,Radius=context.MultiArena.ArenaSizes[i],Name=context.GameData.ArenaThemes.GetValueOrDefault(i)?.Name??$"Province {i}"}).ToArray(),
            RoutesByArena = ArenaRouteCatalog.Resolve(null).Select(r => {
                // The route's ArenaIndex selects its center, so every route index must lie within
                // ArenaCenters.
                var center = context.MultiArena.ArenaCenters[r.ArenaIndex];
                // The catalog is resolved again per route and passed whole to CompileShaped. The
                // center's Z goes into the vector's second component, which is why spans map A.Y
                // and B.Y to Az and Bz.
                var spans = RouteGeometry.CompileShaped(r, new(center.X, center.Z), ArenaRouteCatalog.Resolve(null).ToArray()).Spans;
                return spans.Select(s => new { Ax=s.A.X, Az=s.A.Y, Bx=s.B.X, Bz=s.B.Y }).ToArray();
            }).ToArray()
        };
    }
}
