/*
 * Builds a read-only anonymous report from the laboratory world, covering gold, item and treasury
 * reconciliation, per-city totals and profit, and daily intervals from day 15 that feed three-day
 * delivery windows and the acceptance flags. Reconciliation results are converted to JsonElements
 * so their fields can be read by name.
 */
using System.Text.Json;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Settlement;

namespace BrileTec.Simulation.WorldLab;

/// <summary>Read-only economic and liveness summary.</summary>
public static class WorldLabBalanceReport
{
    public static object Capture(SimulationContext context)
    {
        var world = context.WorldLab ?? throw new InvalidOperationException("No laboratory world.");
        // Serializing lets residual, balanceSyncs, opening and closing be read by name;
        // GetProperty throws if a name is absent.
        var gold = JsonSerializer.SerializeToElement<object>(world.ReconcileGold());
        long goldResidual = gold.GetProperty("residual").GetInt64();
        // Only item reconciliations with a non-zero residual are kept, so an empty array means
        // every item balances, while every treasury entry is kept and checked later.
        var goldResiduals = ((IEnumerable<object>)world.ReconcileItems()).Select(i => JsonSerializer.SerializeToElement<object>(i)).Where(i => i.GetProperty("residual").GetInt64() != 0).ToArray();
        var treasuryResiduals = ((IEnumerable<object>)world.ReconcileTreasuries()).Select(i => JsonSerializer.SerializeToElement<object>(i)).ToArray();
        // A day is 72,000 ticks, so latter-half snapshots begin at tick 1,080,000.
        int dayTicks = 72_000;
        var cities = world.State.Cities.Select(city =>
        {
            var days = world.State.Days.Where(d => d.CityId == city.Id && d.Tick >= 15 * dayTicks).OrderBy(d => d.Tick).ToArray();
            // Consecutive snapshots become intervals holding the later day's state plus counter
            // deltas; ticks 1,080,000 and 1,152,000 give day 16, and 16 snapshots give the 15
            // intervals the checks require. An interval is operational with positive treasury, no
            // unpaid upkeep periods and grown productive work.
            var intervals = days.Zip(days.Skip(1), (a, b) => new
            {
                day = b.Tick / dayTicks, b.Treasury, b.Shortages, b.UnpaidUpkeepPeriods,
                productiveDelta = b.ProductiveWork - a.ProductiveWork,
                deliveries = b.Deliveries - a.Deliveries,
                receivedDeliveries = b.ReceivedDeliveries - a.ReceivedDeliveries, merchantDeliveries = b.MerchantDeliveries - a.MerchantDeliveries, losses = b.Losses - a.Losses, deaths = b.Deaths - a.Deaths, blockedWork = b.BlockedWork - a.BlockedWork,
                operational = b.Treasury > 0 && b.UnpaidUpkeepPeriods == 0 && b.ProductiveWork > a.ProductiveWork,
            }).ToArray();
            // Each window sums three consecutive intervals, so 15 intervals give 13 windows and
            // fewer than 3 give none; i stays at or below Length minus 3, so Take(3) always gets
            // three.
            var warmup = Enumerable.Range(0, Math.Max(0, intervals.Length - 2)).Select(i =>
                new
                {
                    intervals[i].day, day2 = intervals[i + 2].day,
                    deliveries = intervals.Skip(i).Take(3).Sum(d => d.deliveries),
                    receivedDeliveries = intervals.Skip(i).Take(3).Sum(d => d.receivedDeliveries),
                    merchantDeliveries = intervals.Skip(i).Take(3).Sum(d => d.merchantDeliveries)
                }).ToArray();
            // Requires exactly 15 intervals, so more snapshots fail too; physical delivery means
            // deliveries minus merchant deliveries plus received deliveries.
            bool latterHalf = intervals.Length == 15 && intervals.All(d => d.operational) &&
                warmup.All(w => w.deliveries - w.merchantDeliveries + w.receivedDeliveries > 0);
            context.Settlements.TryGetCharter(city.Id, out var charter);
            // The decimal cast makes each profit subtraction decimal; the work rate divides by 6
            // times elapsed hours at 180,000 ticks each, so tick 180,000 with 60 useful work gives
            // 10, and TreasuryDeficit is negative while the balance is below the grant.
            return new
            {
                city.Id, city.Name, city.UsefulWork, city.Patrols, CraftHours = city.UsefulWork - city.Patrols, city.Crafts, city.Sales, city.Deliveries, city.ReceivedDeliveries, city.MerchantDeliveries, city.Losses,
                city.Deaths, city.Raids,
                city.BlockedWork,
                Profit = new
                {
                    city.ShipmentRevenue, city.ShipmentAcquisitionCost, city.ShipmentLossCost,
                    ShipmentOperationalCost = 0,
                    ActualCompleteMarginalProfit = (decimal)city.ShipmentRevenue - city.ShipmentAcquisitionCost - city.ShipmentLossCost,
                    TransportResidentHours = city.TransportResidentTicks / (double)180_000
                },
                ProductiveWorkRatePerResidentHour = city.UsefulWork / (6 * Math.Max(1, context.CurrentTick) / (double)180_000),
                TreasuryBalance = charter.TreasuryBalance, TreasuryDeficit = charter.TreasuryBalance - city.InitialTreasuryGrant,
                UpkeepState = charter.UpkeepState.ToString(), charter.UpkeepDebtPeriods, charter.UpkeepPaidThroughWorldTick,
                latterHalfOperational = latterHalf,
                days = intervals,
                warmup,
                noWorkOrDeliveryWindow = intervals.Length == 15 && warmup.All(w => w.deliveries - w.merchantDeliveries > 0),
                physicalDeliveryInEveryWindow = intervals.Length == 15 && warmup.All(w => w.deliveries - w.merchantDeliveries + w.receivedDeliveries > 0),
                status = intervals.Length < 15 ? "Thirty-day acceptance has not been exercised"
                    : latterHalf ? "Daily productive work, positive treasury and no unpaid upkeep; physical deliveries recur in every three-day window"
                    : "A latter-half day lacked productive work or treasury, had unpaid upkeep, or a three-day window lacked physical deliveries; no rescue applied"
            };
        }).ToArray();
        // elapsedMinutes is 72,000 / 50 / 60 = 24; thirty days means tick 2,160,000.
        // netExternalGold removes the two named grant and reward faucets from closing gold, a
        // missing flow key counting as zero.
        return new
        {
            context.CurrentTick,
            dayTicks,
            elapsedMinutes = dayTicks / 50.0 / 60.0,
            conservationProven = goldResidual == 0 && goldResiduals.Length == 0 && gold.GetProperty("balanceSyncs").GetInt64() == 0 && treasuryResiduals.All(t => t.GetProperty("residual").GetInt64() == 0),
            goldResidual, goldResiduals, treasuryResiduals,
            thirtyDaysExercised = context.CurrentTick >= dayTicks * 30, warmupThroughDay = 3,
            latterHalfOperational = cities.All(c => c.latterHalfOperational), cities,
            shipments = world.State.Shipments.Select(s => new { s.Id, s.SalePrice, s.AcquisitionCost, s.ExpectedLossCost, OperationalCost = 0,
                ActualCompleteMarginalProfit = (decimal)s.SalePrice - s.AcquisitionCost - s.ExpectedLossCost }).ToArray(),
            notes = "Purchase cost follows weighted depot stock into cargo. Starting and gathered goods have zero paid acquisition cost. Artisan/repair withdrawals are expensed to work when issued; returned work goods retain no capitalized cost. No wages or transport fees exist; resident hours are reported separately. Expected loss uses observed shipment loss frequency and quoted sale value, not a hidden rule change.",
            goldDelta = gold.GetProperty("closing").GetInt64() - gold.GetProperty("opening").GetInt64(),
            netExternalGold = gold.GetProperty("closing").GetInt64() - world.State.GoldOpening - world.State.GoldFlows.GetValueOrDefault("Faucet:ClassStartingGrant") - world.State.GoldFlows.GetValueOrDefault("Faucet:ScenarioReward"),
            ruleNote = "Open: class/scenario grants, shop receipts and loot are named faucets; upkeep, purchases and consumption are sinks; city trade only transfers gold."
        };
    }
}
