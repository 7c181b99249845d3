using Galtarex.Contracts;

namespace Galtarex.Match;

/// <summary>
/// Turns a scenario's authored triggers into world changes. Trigger events are raised by the platform
/// as the match plays; this binds each to its actions.
///
/// Creator-fired slots spawn or drop anywhere on the arena, which is the creator's whole point, so
/// they are metered by the live budget: a creator who can place freely but who pays for what they
/// place and cannot do it all at once. That is what lets the platform promise that a creator's wave
/// and an authored wave run under the same constraints.
/// </summary>
public sealed class TriggerEngine
{
    private readonly ScenarioDefinition _scenario;
    private readonly IMatchWorld _world;
    private readonly TrapRunner _traps;
    private readonly HashSet<string> _firedOnce = new(StringComparer.Ordinal);

    public TriggerEngine(ScenarioDefinition scenario, IMatchWorld world, TrapRunner traps)
    {
        _scenario = scenario ?? throw new ArgumentNullException(nameof(scenario));
        _world = world ?? throw new ArgumentNullException(nameof(world));
        _traps = traps ?? throw new ArgumentNullException(nameof(traps));
    }

    /// <summary>A banner an authored trigger or the platform wants shown.</summary>
    public event Action<string>? Banner;

    /// <summary>The live budget was spent: the cost and what remains.</summary>
    public event Action<int, int>? LiveBudgetSpent;

    /// <summary>What remains of the creator's allotment for the current wave.</summary>
    public int LiveBudget { get; private set; }

    /// <summary>
    /// Replaces rather than adds, so points left unspent in one wave do not carry into the next.
    /// </summary>
    public void RefillLiveBudget() => LiveBudget = _scenario.Budgets.LivePoints;

    /// <summary>
    /// Fires an authored trigger by its event reference. One-shot triggers fire at most once however
    /// often the platform raises the event.
    /// </summary>
    public TriggerRejection FireAuthored(TriggerEventRef trigger, int tick)
    {
        // Kind and argument together identify the event, so one kind with different arguments
        // fires separately.
        var key = $"{trigger.Kind}:{trigger.Argument}";
        // The key is spent before firing, so a repeat returns None even when the first call
        // matched no trigger.
        if (!_firedOnce.Add(key))
        {
            return TriggerRejection.None;
        }

        // Authored fires are never charged and have no cursor to place against.
        return Fire(trigger, tick, cursor: null, charge: false);
    }

    /// <summary>
    /// A creator's live fire. Does nothing unless the scenario declares that slot and the creator
    /// cashed it in for this battle: a slot that was not purchased never fires.
    /// </summary>
    public TriggerRejection FireCreator(string slot, int tick, (float X, float Z)? cursor)
        => Fire(TriggerEventRef.CreatorFire(slot), tick, cursor, charge: true);

    /// <summary>The creator slots this scenario declares (the store's catalogue for it).</summary>
    public IReadOnlyList<string> CreatorSlots
    {
        get
        {
            var list = new List<string>();
            // Ordinal Distinct: a slot named on several triggers is listed once, and slots
            // differing only in case stay separate.
            list.AddRange(
                _scenario.Triggers
                    .Select(t => TriggerEventRef.TryParse(t.On, out var e, out _) ? e : default)
                    .Where(t => t.Kind == TriggerEventKind.CreatorFire)
                    .Select(t => t.Argument)
                    .Distinct(StringComparer.Ordinal));
            return list;
        }
    }

    private TriggerRejection Fire(TriggerEventRef trigger, int tick, (float X, float Z)? cursor, bool charge)
    {
        // The actions that answer this event, carried out in authored order. The last rejection is
        // the answer.
        var found = false;
        var result = TriggerRejection.None;
        // Every matching trigger runs, not just the first. A rejection is not cleared by a later
        // success.
        foreach (var authored in _scenario.Triggers)
        {
            if (!TriggerEventRef.TryParse(authored.On, out var on, out _) || on != trigger)
            {
                continue;
            }

            found = true;
            foreach (var action in authored.Do)
            {
                // Each action is checked and charged as it runs, so earlier actions can spend what
                // later ones need. A rejected action does not stop the rest.
                var outcome = Execute(action, tick, cursor, charge);
                if (outcome != TriggerRejection.None)
                {
                    result = outcome;
                }
            }
        }

        return found ? result : TriggerRejection.NoSuchTrigger;
    }

    private TriggerRejection Execute(ScenarioAction action, int tick, (float X, float Z)? cursor, bool charge)
    {
        // Checked first, so an action that also carries a spawn or trap only shows the banner.
        if (action.Banner is string text)
        {
            _world.ShowBanner(text);
            Banner?.Invoke(text);
            return TriggerRejection.None;
        }

        if (action.Spawn is { } spawn)
        {
            var unit = _scenario.FindUnit(spawn.Unit);
            if (unit is null)
            {
                return TriggerRejection.NoSuchTrigger;
            }

            // The whole group is priced up front and spawns all or nothing. For example, cost 3
            // with Count 4 is 12, so with 10 left no member spawns.
            var cost = charge ? UnitCost(unit) * spawn.Count : 0;
            if (charge && cost > LiveBudget)
            {
                return TriggerRejection.LiveBudgetExhausted;
            }

            var at = Placement(spawn.At);
            for (var member = 0; member < spawn.Count; member++)
            {
                var pos = SpawnPointResolver.ResolveMember(at, _world.Arena, member, spawn.Count, cursor);
                // Creator spawns join team 1, the side the authored waves use.
                _world.SpawnCreature(unit.CreatureId, pos.X, pos.Y, teamId: SimMatchWorld.MasterTeam, tick);
            }

            Charge(cost);
            return TriggerRejection.None;
        }

        if (action.Trap is { } trap)
        {
            var definition = _scenario.FindTrap(trap.Kind);
            if (definition is null)
            {
                return TriggerRejection.NoSuchTrigger;
            }

            // A trap the runner refuses is not charged, because Charge runs only after TryDrop
            // succeeds.
            var cost = charge ? TrapCost(definition) : 0;
            if (charge && cost > LiveBudget)
            {
                return TriggerRejection.LiveBudgetExhausted;
            }

            var spot = SpawnPointResolver.ResolveAnchor(Placement(trap.At), _world.Arena, cursor);
            if (!_traps.TryDrop(definition, spot.X, spot.Y, tick))
            {
                return TriggerRejection.TrapLimitReached;
            }

            Charge(cost);
            return TriggerRejection.None;
        }

        // An action with no banner, spawn or trap does nothing and counts as success.
        return TriggerRejection.None;
    }

    private void Charge(int cost)
    {
        // Free actions, including every authored one, raise no LiveBudgetSpent.
        if (cost <= 0)
        {
            return;
        }

        // Callers check cost against LiveBudget first, so this never drops below zero.
        LiveBudget -= cost;
        LiveBudgetSpent?.Invoke(cost, LiveBudget);
    }

    private int UnitCost(ScenarioUnit unit)
        // The catalogue's cost is the scenario's price for it; without one, the creature's own cost.
        => unit.Cost > 0 ? unit.Cost : _world.GetUnitCost(unit.CreatureId);

    /// <summary>
    /// For example, damage 10 costs 3. Damage 1 rounds to 0 and is lifted to the floor of 1.
    /// </summary>
    private static int TrapCost(ScenarioTrap trap)
        // Priced in proportion to how dangerous it is, with damage as the proxy.
        => System.Math.Max(1, (int)MathF.Round(trap.Damage / 3f));

    private static PlacementRef Placement(string expression)
        => PlacementRef.TryParse(expression, out var placement, out _) ? placement : PlacementRef.AtRegion("center");
}
