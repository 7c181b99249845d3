/*
 * Builds read-only snapshots of a running world scenario as anonymous objects, which serialize to
 * plain field names. Capture reads the live scenario state, settlement charters, players, agents
 * and loot containers on each call, and copies every collection with ToArray, so later simulation
 * ticks do not change a snapshot already taken. CaptureMap reads only game data and arena layout,
 * and does not need an active scenario. The class keeps no state between calls.
 */
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.World;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Generators;
using BrileTec.Shared.GameData.Scenario;
using BrileTec.Shared.Navigation;
using Stride.Core.Mathematics;

namespace BrileTec.Simulation.WorldLab;

public static class WorldLabReadModel
{
    /// <summary>
    /// Throws InvalidOperationException when no scenario is active, so callers must start a world
    /// scenario first.
    /// </summary>
    public static object Capture(SimulationContext context)
    {
        WorldLabWorld world = context.WorldLab ?? throw new InvalidOperationException("No world scenario is active.");
        // simHours is the tick divided by 72000, so tick 144000 reads as 2.0. A city without a
        // charter reports a treasury of 0, the state "Missing charter", and null debt and
        // paid-through values. Its upkeep is still quoted from the count of towers whose
        // SettlementId matches the city. criticalItems counts stock entries below 12. A clan's
        // treasury sums its cities' charters, and missing charters add 0. A resident with no
        // player entity has null position and vitals, and alive is false. A shipment's destination
        // uses the NPC name when DestinationNpcId is positive, or null if that NPC is unknown.
        // Otherwise it uses the destination city's name. oldestEvent falls back to 1 when the
        // event list is empty.
        return new
        {
            tick = context.CurrentTick,
            simHours = context.CurrentTick / 72000d,
            seed = world.State.Seed.ToString(),
            scenarioKey = world.State.ScenarioKey,
            cities = world.State.Cities.Select(c => { context.Settlements.TryGetCharter(c.Id, out BrileTec.Simulation.Settlement.SettlementCharter? charter); int towers = context.GetAllTowers().Count(t => t.SettlementId == c.Id); var upkeep = BrileTec.Simulation.Settlement.SettlementSystem.QuoteUpkeep(towers); return new { c.Id,
                c.Name,
                c.ClanId,
                c.ArenaIndex,
                c.X,
                c.Z,
                c.Capacity,
                stock = c.Stock.ToArray(),
                treasury = charter?.TreasuryBalance ?? 0,
                upkeep = upkeep.GoldPerPeriod,
                reserveRuns = upkeep.TreasuryCover(charter?.TreasuryBalance ?? 0),
                upkeepState = charter?.UpkeepState.ToString() ?? "Missing charter",
                debtPeriods = charter?.UpkeepDebtPeriods,
                paidThrough = charter?.UpkeepPaidThroughWorldTick,
                c.UsefulWork,
                c.BlockedWork,
                c.Deliveries,
                c.ReceivedDeliveries,
                c.MerchantDeliveries,
                c.Losses,
                c.Deaths,
                c.Raids,
                c.Crafts,
                c.Sales,
                c.LastArtisanOutcome,
                c.LastRepairOutcome,
                c.PendingRepairTowerId,
                criticalItems = c.Stock.Count(s => s.Value < 12) };
            }).ToArray(),
            clans = world.Definition.Clans.Select(c => new
            {
                c.Id,
                c.Name,
                c.Color,
                priority = world.Priority(c.Id).ToString(),
                treasury = world.State.Cities.Where(city => city.ClanId == c.Id).Sum(city => context.Settlements.TryGetCharter(city.Id, out BrileTec.Simulation.Settlement.SettlementCharter? charter) ? charter.TreasuryBalance : 0L)
            }).ToArray(),
            residents = world.State.Residents.Select(r => { PlayerState p = context.GetPlayerIfExists(r.ActorId); return new
            {
                id = r.ActorId,
                r.Name,
                r.CityId,
                role = r.Role.ToString(),
                duty = r.Duty.ToString(),
                activity = r.Brain.Activity.ToString(),
                outcome = r.Brain.LastOutcome,
                reason = r.Reason,
                failure = r.LastCommandFailure,
                failureTick = r.LastCommandFailureTick,
                x = p?.X,
                z = p?.Y,
                health = p?.Vitals.Health,
                maxHealth = p?.Vitals.MaxHealth,
                alive = p?.IsAlive ?? false,
                money = p?.Money,
                targetX = r.TargetX,
                targetZ = r.TargetZ,
                stack = p?.InventoryState.Slots.Where(s => !s.IsEmpty).Select(s => new { s.TemplateId, s.Quantity }).ToArray()
            }; }).ToArray(),
            shipments = world.State.Shipments.Select(s => new { s.Id, s.X, s.Z, s.CourierId, s.SourceCityId, s.DestinationCityId, s.DestinationNpcId, destination = s.DestinationNpcId > 0 ? context.GameData.Npcs.TryGetValue(s.DestinationNpcId, out NpcDefinition? npc) ? npc.Name : null : world.State.Cities.FirstOrDefault(c => c.Id == s.DestinationCityId)?.Name, status = s.Status.ToString(), cargo = s.Cargo.ToArray(), s.SalePrice, s.Outcome }).ToArray(),
            actors = context.GetAllAgents().Where(a => a.IsAlive).Select(a => new { id = a.EntityId, name = a.DisplayName, x = a.X, y = a.Z, health = a.Vitals.Health, maxHealth = a.Vitals.MaxHealth }).ToArray(),
            containers = context.GetAllLootContainers().Select(b => new { id = b.ContainerId, x = b.Position.X, z = b.Position.Z, items = b.Items.Sum(i => i.Quantity) }).ToArray(),
            itemLedger = new { production = world.State.Items.Values.Sum(a => a.Production), consumption = world.State.Items.Values.Sum(a => a.Consumption), destruction = world.State.Items.Values.Sum(a => a.Destruction) },
            days = world.State.Days.ToArray(),
            events = world.State.Events.ToArray(),
            oldestEvent = world.State.Events.FirstOrDefault()?.Sequence ?? 1L,
            nextEvent = world.State.NextEventSequence
        };
    }

    public static object CaptureMap(SimulationContext context)
    {
        // Items, NPCs and wild areas are sorted by id, so repeated calls give a stable order. NPC
        // id 14 is left out. A blank wild area name becomes "Wildlife area". An arena takes its
        // size from ArenaSizes at the same index, and its name falls back to "Province i".
        return new
        {
            items = context.ItemTemplates.All.OrderBy(i => i.TemplateId).Select(i => new { id = i.TemplateId, name = i.Name }).ToArray(),
            npcs = context.GameData.Npcs.Values.Where(n => n.Id != 14).OrderBy(n => n.Id).Select(n => new { id = n.Id, name = n.Name, x = n.X, z = n.Z }).ToArray(),
            wilds = context.GameData.NeutralSpawnAreas.Values.OrderBy(a => a.Id, StringComparer.Ordinal).Select(a => new { id = a.Id, name = string.IsNullOrWhiteSpace(a.Name) ? "Wildlife area" : a.Name, x = a.X, z = a.Z, radius = a.Radius }).ToArray(),
            arenas = context.MultiArena.ArenaCenters.Select((p, i) => new { index = i, x = p.X, z = p.Z, size = context.MultiArena.ArenaSizes[i], name = context.GameData.ArenaThemes.GetValueOrDefault(i)?.Name ?? $"Province {i}" }).ToArray(),
            pathways = BrileTec.Shared.GameData.ArenaRouteCatalog.Resolve(null).Select(r => {
                // The route's ArenaIndex must be a valid index into ArenaCenters, or this lookup
                // throws.
                Vector3 center = context.MultiArena.ArenaCenters[r.ArenaIndex];
                // Each route is compiled around its arena's center, projected onto a 2D point (X,
                // Z), with the full route list passed alongside. The 2D span ends carry world Z in
                // their Y component, so they are written out as ax/az and bx/bz. The output is one
                // array of segments per route.
                return RouteGeometry.CompileShaped(r, new(center.X, center.Z), BrileTec.Shared.GameData.ArenaRouteCatalog.Resolve(null).ToArray()).Spans
                    .Select(s => new { ax = s.A.X, az = s.A.Y, bx = s.B.X, bz = s.B.Y }).ToArray();
            }).ToArray()
        };
    }
}

/// <summary>
/// A point on the X/Z ground plane tagged with its arena index. Crossing defaults to false when
/// left out.
/// </summary>
public sealed record WorldLabWaypoint(float X, float Z, int ArenaIndex, bool Crossing = false);
