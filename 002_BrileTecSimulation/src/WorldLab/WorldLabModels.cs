/*
 * Mutable state holders for a simulated world: a resident record with its current duty, movement
 * targets, tick deadlines and recovery and effect counters; a work job following a waypoint route;
 * and a shipment moving cargo between cities along a route. Almost every member is a plain
 * auto-property. The one piece of logic tracks how long a resident stays blocked by a missing
 * prerequisite, folding each closed blocked interval into a running total.
 */
using GameAgent.Abstractions;

namespace BrileTec.Simulation.WorldLab;

public sealed class WorldLabResident
{
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    public string ClassId { get; set; } = "Warrior";
    public int ActorId { get; set; }
    public int CityId { get; set; }
    public ResidentState Brain { get; set; } = new();
    public string Reason { get; set; } = "Starting ordinary life";
    public BrileTec.Shared.GameData.Scenario.WorldResidentRole Role { get; set; }
    public WorldLabDuty Duty { get; set; }
    public int TargetCityId { get; set; }
    public long NextDecisionTick { get; set; }
    /// <summary>
    /// TargetX and TargetZ are nullable, so an unset coordinate stays distinct from a real
    /// coordinate of zero.
    /// </summary>
    public float? TargetX { get; set; }
    public float? TargetZ { get; set; }
    public int TargetArenaIndex { get; set; }
    public int TargetPickupId { get; set; }
    public int BaselineCarried { get; set; }
    public long WorkDeadlineTick { get; set; }
    public bool TargetIsCrossing { get; set; }
    public int ReturnRouteIndex { get; set; }
    public List<WorldLabWaypoint> ReturnRoute { get; set; } = new();
    public int RaidTargetId { get; set; }
    public long RaidUntilTick { get; set; }
    public long DisengageUntilTick { get; set; }
    public int BlockedPickupId { get; set; }
    public long PickupRetryTick { get; set; }
    public long FightUntilTick { get; set; }
    public int TargetContainerId { get; set; }
    public long NextLootAttemptTick { get; set; }
    public long NextRecoveryTick { get; set; }
    public int RecoveryItemId { get; set; }
    public int RecoveryQuantityBefore { get; set; }
    public WorldLabRecoveryReceipt? PendingRecovery { get; set; }
    public string LastRecoveryOutcome { get; set; } = "";
    public int? LastRecoveryTick { get; set; }
    public float LastRecoveryHealthGain { get; set; }
    public string LastCommandFailure { get; set; } = "";
    public long LastCommandFailureTick { get; set; }
    public long RefusedCommands { get; set; }
    public long LastTransitionSequence { get; set; }
    public WorldLabTransitionKind LastTransitionKind { get; set; }
    public string? MissingPrerequisite { get; set; }
    public long? BlockedSinceTick { get; set; }
    public long CompletedBlockedTicks { get; set; }
    public long ObservedWorkEffects { get; set; }
    public long RecoveryEffects { get; set; }
    public long RecoveryHealingEffects { get; set; }
    public string LastObservedEffect { get; set; } = "";
    public long? LastObservedEffectTick { get; set; }
    public long? LastWorkObservationTick { get; set; }
    /// <summary>
    /// Starts true, so a newly created resident is treated as alive until something sets it
    /// otherwise.
    /// </summary>
    public bool WasAlive { get; set; } = true;

    /// <summary>
    /// Records one work observation at the given tick. A null value ends any open blocked interval
    /// and adds its length to CompletedBlockedTicks. A non-null value opens an interval only when
    /// none is open, so repeated blocked observations keep the first start tick. For example,
    /// blocked at ticks 10 and 15 and then cleared at 22 adds 12.
    /// </summary>
    internal void ObservePrerequisite(int tick, string? missing)
    {
        LastWorkObservationTick = tick;
        MissingPrerequisite = missing;
        if (missing is null)
        {
            if (BlockedSinceTick is long blockedSince)
            {
                // Math.Max turns a tick earlier than the interval start into zero, so the total
                // never shrinks. The checked context makes an overflow throw instead of silently
                // wrapping.
                CompletedBlockedTicks = checked(CompletedBlockedTicks + Math.Max(0L, tick - blockedSince));
                BlockedSinceTick = null;
            }
            return;
        }
        // Clearing happens only on the null path above, so a change from one missing prerequisite
        // to another keeps the same interval running.
        BlockedSinceTick ??= tick;
    }
}

public sealed class WorldLabJob
{
    public int ActorId { get; set; }
    public int NpcId { get; set; }
    public int RecipeId { get; set; }
    public int ItemId { get; set; }
    public int Quantity { get; set; }
    public WorldLabDuty Duty { get; set; }
    public bool Returning { get; set; }
    public int RouteIndex { get; set; }
    public List<WorldLabWaypoint> Route { get; set; } = new();
    public string Outcome { get; set; } = "Work issued";
    public long LastProgressTick { get; set; }
}

public sealed class WorldLabShipment
{
    public long Id { get; set; }
    public int SourceCityId { get; set; }
    public int DestinationCityId { get; set; }
    public int DestinationNpcId { get; set; }
    public int CourierId { get; set; }
    public int EscortId { get; set; }
    public float X { get; set; }
    public float Z { get; set; }
    public int ArenaIndex { get; set; }
    public WorldLabShipmentStatus Status { get; set; }
    public long StartedTick { get; set; }
    public int SalePrice { get; set; }
    public decimal AcquisitionCost { get; set; }
    public decimal ExpectedLossCost { get; set; }
    /// <summary>
    /// SortedDictionary enumerates its keys in ascending order, giving a stable cargo order
    /// whenever it is iterated.
    /// </summary>
    public SortedDictionary<int, int> Cargo { get; set; } = new();
    public List<WorldLabWaypoint> Route { get; set; } = new();
    public int RouteIndex { get; set; }
    public string Outcome { get; set; } = "Loaded";
    public long LastProgressTick { get; set; }
    public bool DeliveryApplied { get; set; }
}
