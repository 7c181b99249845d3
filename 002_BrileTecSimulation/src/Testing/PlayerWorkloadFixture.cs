/*
 * Attaches a scripted player workload to a SimulationContext, places each workload player near a
 * role-specific NPC with the items, tower or opponent its role needs, and then reads ordinary
 * simulation state to decide when each role's effect has happened. Prepare registers one
 * PlayerWorkloadActor per index in the shared PlayerWorkloadState, and ObserveEffects is called
 * repeatedly afterwards to advance phases and mark completion. ApplyScheduledDisturbance fires
 * once at the definition's DisturbanceTick and either drains city stock (scarcity) or queues
 * strikes against combat actors and resident representatives (damage-recovery). The damage-system
 * handlers match those queued strikes, deaths and later positive events to their records, and
 * Capture reports everything as an anonymous snapshot. Dispose detaches the handlers.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.Npcs;
using BrileTec.Simulation.Systems;
using BrileTec.Simulation.World;
using BrileTec.Simulation.WorldLab;
using BrileTec.Simulation.Quests;
using BrileTec.Shared.Building;
using BrileTec.Shared.GameData;
using BrileTec.Shared.GameData.Scenario;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Testing;
using CombatCore.Damage;
namespace BrileTec.Simulation.Testing;
/// <summary>
/// One instance binds itself to one context through context.PlayerWorkload, and while that property
/// is set a second fixture cannot be constructed for the same context.
/// </summary>
public sealed class PlayerWorkloadFixture : IDisposable
{
    readonly SimulationContext _context;
    readonly InventorySystem _inventory;
    readonly DamageSystem? _damage;
    readonly bool _avoidCompletedPredicates;
    /// <summary>
    /// Holds the exact PlayerState object seen for each resident when its injury was queued.
    /// ObserveResidentBodies compares by reference, so a different object under the same id is
    /// treated as a missing body.
    /// </summary>
    readonly Dictionary<int, PlayerState> _residentBodies = new();
    public PlayerWorkloadState State { get; }

    /// <summary>
    /// Validation and the attached-workload check both run before the context is mutated, so a
    /// failing definition or a second fixture leaves the context untouched.
    /// </summary>
    public PlayerWorkloadFixture(SimulationContext context, PlayerWorkloadDefinition definition, DamageSystem? damage = null, bool externalDriver = false, bool avoidCompletedPredicates = true)
    {
        definition.Validate();
        if (context.PlayerWorkload != null) throw new InvalidOperationException("A workload is already attached.");
        _context = context;
        _inventory = new InventorySystem(context.ItemTemplates);
        State = new PlayerWorkloadState { Definition = definition, ExternalDriver = externalDriver };
        context.PlayerWorkload = this;
        _damage = damage;
        _avoidCompletedPredicates = avoidCompletedPredicates;
        // Needs State to exist because it reads State.Definition. For damage-recovery it collects
        // resident ids now, and ApplyScheduledDisturbance calls it again until the injury is
        // scheduled.
        RememberRecoveryResidents();
        // Without a damage system none of the three handlers runs, so ObservedDamage stays 0 and a
        // CombatRespawn actor can never satisfy its effect predicate.
        if (damage != null)
        {
            damage.DamageDealt += OnDamage;
            damage.SimulationEventGenerated += OnHealingReceipt;
            damage.EntityDied += OnResidentDeath;
        }
    }

    /// <summary>
    /// Idempotent per index: a repeat call with the same actorId returns the stored actor, and a
    /// different actorId for a taken index throws. It returns null when the index is outside
    /// PlayerCount or the player does not exist yet or has no class, so callers can retry on a
    /// later tick.
    /// </summary>
    public PlayerWorkloadActor? Prepare(int actorId, int index)
    {
        // SingleOrDefault is enough because an actor is only added when no actor with this index
        // exists.
        var existing = State.Actors.SingleOrDefault(a => a.Target.Index == index);
        if (existing != null)
        {
            if (existing.Target.ActorId != actorId) throw new InvalidOperationException("Workload identity changed.");
            return existing;
        }
        if (index < 0 || index >= State.Definition.PlayerCount) return null;
        var player = _context.GetPlayerIfExists(actorId); if (player == null || string.IsNullOrWhiteSpace(player.Progression.ClassId)) return null;
        // A role/index pair is not a test identity. Real residents share the
        // player id space and must never acquire tutorial jobs or AI controls.
        if (_context.WorldLab?.State.Residents.Any(r => r.ActorId == actorId) == true)
            throw new InvalidOperationException("A workload cannot adopt a city resident.");
        // The role comes only from the index. TravelQuest uses NPC 5, CraftSupply uses NPC 4 and
        // every other role uses NPC 2, and the NPC must exist or setup throws.
        var role = PlayerWorkloadDefinition.RoleFor(index);
        int npcId = role == PlayerWorkloadRole.TravelQuest ? 5
                  : role == PlayerWorkloadRole.CraftSupply ? 4
                  : 2;
        var npc = _context.GetNpcIfExists(npcId) ?? throw new InvalidDataException("Workload NPC is unavailable.");
        var arena = npc.ArenaIndex;
        var grid = _context.GetGridForArena(arena);
        // Integer division groups indices in fives. For index 12, 12 / 5 = 2, so the offset is 5 +
        // 2 * 0.5 = 6 in the hotspot scenario and 5 + 2 * 1.5 = 8 otherwise.
        var spawnJitter = 5f + (index / 5) * (State.Definition.Scenario == "hotspot" ? .5f : 1.5f);
        // Each role is pushed back along Z by twice its enum value, so a role with value 3 starts
        // at npc.Z - 11.
        float x = npc.X + spawnJitter, z = npc.Z - 5 - (int)role * 2;
        if (role == PlayerWorkloadRole.CombatRespawn) { x += 25; z -= 20; }
        // Property workers line up 8 units apart per group of five. Index 7 gives x = npc.X - 20 +
        // 1 * 8 = npc.X - 12 and z = npc.Z - 40, which overrides the jitter above.
        if (role == PlayerWorkloadRole.PropertyMaintenance) { x = npc.X - 20 + (index / 5) * 8; z = npc.Z - 40; }
        (float X, float Z)? candidate = grid.FindNearestValidCell(x, z, 20);
        // The first snap searches up to 20 units around the requested point, and a failure here
        // throws before any state is changed.
        if (candidate == null) throw new InvalidDataException("No legal workload starting position.");
        // Nearest arbitrary walkability is not a role specification. Different
        // workloads may own the same visual lane, so every born role seeks an
        // equally valid, clear and separated cell within the same bounded search.
        bool Acceptable((float X, float Z) candidate) =>
            !State.Actors.Any(a => MathF.Pow(a.Target.X - candidate.X, 2) + MathF.Pow(a.Target.Z - candidate.Z, 2) <
                ((role == PlayerWorkloadRole.PropertyMaintenance && a.Target.Role == role) ? 64f : 1.2f * 1.2f)) &&
            (role != PlayerWorkloadRole.PropertyMaintenance || BuildPlacementEvaluator.ResolveFootprintCells(new SimulationBuildPlacementGrid(grid),
                _context.GameData.BuildPieces[4002], candidate.X + 2, candidate.Z, 0).All(c =>
                    grid.IsWalkableCell(c.GridX, c.GridZ) && WorldLabRoadPlanner.CanWalkApproach(_context, arena, c.WorldX, c.WorldZ, c.WorldX, c.WorldZ, player.Radius))) &&
            WorldLabRoadPlanner.CanWalkApproach(_context, arena, candidate.X, candidate.Z, candidate.X, candidate.Z, player.Radius);
        // Acceptable requires a squared distance of at least 1.2 * 1.2 from every existing start,
        // or 64 (8 units) between two PropertyMaintenance starts. For PropertyMaintenance it also
        // requires every footprint cell of build piece 4002, offset 2 units in +X, to be walkable
        // and approachable. The cell itself must be approachable with the player's radius.
        if (!Acceptable(candidate.Value))
        {
            (float X, float Z)? dispersed = null;
            // Fallback probes 8 rings of radius 1.5 to 12 units, 16 directions each, snapping
            // every probe within 3 units. The first acceptable cell wins and the break plus the
            // loop condition stop both loops.
            for (int ring = 1; ring <= 8 && dispersed == null; ring++)
            {
                for (int angle = 0; angle < 16; angle++)
                {
                    // angle * PI / 8 steps 22.5 degrees, so 16 steps make a full circle.
                    float theta = angle * MathF.PI / 8f;
                    var alternative = grid.FindNearestValidCell(x + MathF.Cos(theta) * ring * 1.5f,
                        z + MathF.Sin(theta) * ring * 1.5f, 3);
                    if (alternative != null && Acceptable(alternative.Value)) { dispersed = alternative; break; }
                }
            }
            // Throws only after all 128 probes fail, and nothing has been moved or created at that
            // point.
            candidate = dispersed ?? throw new InvalidDataException("No collision-clear, separated workload starting position.");
        }
        // The player's Y field carries world Z here and in ObserveEffects. Input and velocity are
        // zeroed so the body starts at rest on the chosen cell.
        player.X = candidate.Value.X; player.Y = candidate.Value.Z; player.ArenaIndex = arena; player.InputX = player.InputY = player.VelocityX = player.VelocityY = 0;
        // Later role branches extend this value with `with`. QuestId 57 is set only for
        // GatherTrade, whose effect predicate checks that quest.
        var target = new PlayerWorkloadTarget
        {
            Index = index, ActorId = actorId, Role = role, ClassId = player.Progression.ClassId!,
            ArenaIndex = arena, X = candidate.Value.X, Z = candidate.Value.Z, ReadyTick = _context.CurrentTick,
            NpcId = npcId, NpcX = npc.X, NpcZ = npc.Z, NpcInteractionRadius = npc.InteractionRadius,
            QuestId = role == PlayerWorkloadRole.GatherTrade ? 57 : 0
        };
        // Items the class already carries are entered into the WorldLab item-flow ledger as
        // non-destroyed inflow before any fixture grant is added.
        foreach (var item in player.InventoryState.Slots.Concat(player.EquipmentState.Slots))
            if (!item.IsEmpty) _context.WorldLab?.RecordItemFlow(item.TemplateId, item.Quantity, "workload class starting loadout", destruction: false);
        // Role-specific setup. TravelQuest gets one world pickup of item 1132. CraftSupply
        // receives 8 of item 1131 through Grant and records recipe 6, product 1005 and supply item
        // 1100 from NPC 4. PropertyMaintenance gets a tower and its materials, and CombatRespawn
        // gets an opponent.
        if (role == PlayerWorkloadRole.TravelQuest)
        {
            // The pickup is placed within 10 units of a point 7 units east of the start, and the
            // record keeps its PickupId and item template for the phase checks.
            var pickup = grid.FindNearestValidCell(candidate.Value.X + 7, candidate.Value.Z, 10)
                ?? throw new InvalidDataException("No legal workload pickup position.");
            var p = _context.CreateWorldPickup(1132, 1, new(pickup.X, 0, pickup.Z), _context.CurrentTick, collectionRadius: 2, announceOnSpawn: false, durability: -1,
                lifecycle: WorldDropLifecycle.PlayerDrop(actorId, int.MaxValue));
            _context.WorldLab?.RecordItemFlow(1132, 1, "declared workload pickup grant", destruction: false);
            target = target with { PickupId = p.PickupId, ItemTemplateId = 1132 };
        }
        else if (role == PlayerWorkloadRole.CraftSupply) { Grant(player, 1131, 8); target = target with { RecipeId = 6, ItemTemplateId = 1005, IngredientTemplateId = 1131, IngredientQuantity = 8, SupplyNpcId = 4, SupplyItemTemplateId = 1100 }; }
        else if (role == PlayerWorkloadRole.PropertyMaintenance)
        {
            // Authored footprint, grounded geometry, exact ingredients and a
            // genuine runtime target: no isolated helper grants the authority.
            var piece = _context.GameData.BuildPieces[4002];
            // Uses the same +2 X offset that Acceptable validated for the piece 4002 footprint, so
            // the tower sits on cells already checked as walkable.
            var (gridX, gridZ) = grid.WorldToGrid(candidate.Value.X + 2, candidate.Value.Z);
            var tower = _context.CreateTower(actorId, new(candidate.Value.X + 2, 0, candidate.Value.Z), gridX, gridZ);
            tower.BuildTemplateId = piece.Id; tower.BuildPieceKind = piece.Kind;
            tower.Config = new TowerComponent { AttackCooldownTicks = 60, TeamId = player.TeamId };
            // The vitals are built from the piece's MaxHealth and half of it, and the tower's
            // health at this point becomes InitialTargetHealth below, which a repair must exceed.
            tower.IsSpawned = true; tower.Vitals = new BrileTec.Simulation.Combat.VitalsComponent(piece.MaxHealth, piece.MaxHealth * .5f);
            tower.LastDamageTick = -1;
            // Every listed material is granted in full, or Grant throws. The resulting total
            // inventory is the baseline that repair consumption must lower.
            foreach (var material in piece.Materials) Grant(player, material.ItemTemplateId, material.Quantity);
            target = target with { TowerId = tower.TowerId };
        }
        else if (role == PlayerWorkloadRole.CombatRespawn)
        {
            // The opponent has move speed 0, so it stays where it is placed, with a short attack
            // range of 1.35 and 1.0 damage.
            var weakEnemy = AIAgentComponent.CreateWaveEnemy(attackRange: 1.35f, attackDamage: 1.0f, moveSpeed: 0);
            // Stationary professionals: an acting gatherer/crafter must not
            // provoke an enemy outside its finite role or while repairing.
            weakEnemy.AggroRange = 0; weakEnemy.VisionRange = 0;
            // Team 1 faces team 2, and any other player team faces team 1.
            weakEnemy.TeamId = player.TeamId == 1 ? 2 : 1;
            var enemy = _context.CreateAgent(new(candidate.Value.X + 2, 0, candidate.Value.Z), weakEnemy, "Declared workload opponent", arena, creatureTemplateId: 0, level: 1, initialHealth: null);
            target = target with { EnemyId = enemy.EntityId, EnemyX = enemy.X, EnemyZ = enemy.Z };
        }
        // In damage-recovery a CombatRespawn deadline counts from the later of now and
        // DisturbanceTick. With now 100, DisturbanceTick 300 and RecoveryDeadlineTicks 600 it is
        // 900, and 700 for other roles. The initial counts are read after the grants above, so
        // granted items are part of each baseline.
        var actor = new PlayerWorkloadActor { Target = target, GoalStartedTick = _context.CurrentTick, DeadlineTick = (State.Definition.Scenario == "damage-recovery" && role == PlayerWorkloadRole.CombatRespawn ? Math.Max(_context.CurrentTick, State.Definition.DisturbanceTick) : _context.CurrentTick) + State.Definition.RecoveryDeadlineTicks,
            InitialMoney = player.Money, InitialItemCount = player.InventoryState.GetQuantity(target.ItemTemplateId), InitialSupplyCount = player.InventoryState.GetQuantity(target.SupplyItemTemplateId), InitialInventoryQuantity = player.InventoryState.Slots.Sum(s => s.Quantity),
            InitialTargetHealth = target.TowerId > 0 ? _context.GetTowerIfExists(target.TowerId)!.Vitals.Health : target.EnemyId > 0 ? _context.GetAgentIfExists(target.EnemyId)!.Vitals.Health : 0,
            InitialX = candidate.Value.X, InitialZ = candidate.Value.Z, LastObservedX = candidate.Value.X, LastObservedZ = candidate.Value.Z, LastProgressTick = _context.CurrentTick };
        State.Actors.Add(actor);
        // Keeps Actors ordered by index whatever order Prepare is called in, so iteration and
        // Capture output follow index order.
        State.Actors.Sort((a, b) => a.Target.Index.CompareTo(b.Target.Index));
        // The sequence number is the interventions count before the add, so sequences run 0, 1, 2
        // in insertion order.
        State.Interventions.Add(new(_context.CurrentTick, State.Interventions.Count, "declared starting prerequisites", actorId, 0));
        State.Record(_context.CurrentTick, actorId, "fixture_ready");
        return actor;
    }
    /// <summary>
    /// AddItem works on a local copy passed by ref. Only when the added amount equals the request
    /// is the result stored on the player and the grant entered in the flow ledger, and otherwise
    /// it throws.
    /// </summary>
    void Grant(PlayerState player, int itemId, int quantity)
    { var inventory = player.InventoryState; if (_inventory.AddItem(ref inventory, player.PlayerId, itemId, quantity, false, _context.CurrentTick) != quantity) throw new InvalidDataException("Declared workload grant did not fit."); player.InventoryState = inventory; _context.WorldLab?.RecordItemFlow(itemId, quantity, "declared workload fixture grant", destruction: false); }
    /// <summary>
    /// Has two jobs. It matches a pending scheduled strike by target, source and expected tick, and
    /// it separately attributes damage that a workload actor deals to its own opponent.
    /// </summary>
    void OnDamage(int targetId, int sourceId, float amount, bool critical)
    {
        // A strike queued at tick 300 expects tick 301. Positive damage from the same source at
        // 301 matches, while damage at 302 or from another source leaves the entry in place.
        if (amount > 0 && State.PendingDamage.TryGetValue(targetId, out var pending) && pending.SourceId == sourceId && pending.ExpectedTick == _context.CurrentTick)
        {
            // Removed on the first match so one queued strike is observed at most once.
            State.PendingDamage.Remove(targetId);
            State.Interventions.Add(new(_context.CurrentTick, State.Interventions.Count, "observed " + pending.Kind, targetId, amount));
            State.Record(_context.CurrentTick, targetId, "disturbance_damage_observed");
            // A sacrificed resident is only credible if the receiving body still
            // exists after its own healing and readiness logic has run through
            // the completed triad. Material HP loss is not charity.
            if (pending.Kind == "declared resident injury" && State.ResidentRecoveries.TryGetValue(targetId, out var recovery))
            {
                // The recovery window restarts from the tick the injury actually landed, and the
                // combat scene epoch is saved so a later epoch change marks the recovery as
                // interrupted.
                if (_context.GetPlayerIfExists(targetId) is { } victim)
                {
                    recovery.ApplicationTick = _context.CurrentTick;
                    recovery.DeadlineTick = _context.CurrentTick + State.Definition.RecoveryDeadlineTicks;
                    recovery.SceneEpoch = _context.CombatSceneEpoch;
                    recovery.PostStrikeHealth = victim.Vitals.Health;
                    // The sealed claim-time loadout determines both the
                    // declared injury and the normal maximum HP a healer can
                    // possibly return. Never claim an improbable fixed-point
                    // percentage or a lethal increase.
                    recovery.AttainableHealthTarget = LimbInjuryRuntime.HealthLimit(victim);
                    // Example: pre-strike 80 and attainable 100 give min(80, 75) = 75, and with 25
                    // health left the target is max(25.01, 75) = 75. If only 2 HP were lost (78
                    // left), the target becomes 78.01, so it always lies strictly above current
                    // health.
                    recovery.RecoveryTargetHealth = Math.Max(victim.Vitals.Health + .01f,
                        Math.Min(recovery.PreStrikeHealth, recovery.AttainableHealthTarget * .75f));
                    recovery.LastObservedHealth = victim.Vitals.Health;
                    recovery.LastObservedAlive = victim.IsAlive && !victim.Vitals.IsDead;
                }
            }
            // A lethal strike resets the actor's completion, activity and death/respawn
            // observations and restarts its deadline, so completion must be earned again through
            // an ordered death and respawn.
            if (pending.Kind == "declared lethal opponent strike")
            {
                var target = State.Actors.FirstOrDefault(a => a.Target.ActorId == targetId);
                if (target != null)
                {
                    target.RecoveryStrikeTick = _context.CurrentTick;
                    target.SawDeath = false; target.SawRespawn = false; target.DeathObservedTick = target.RespawnObservedTick = 0;
                    target.Complete = target.RecoveryComplete = false; target.NextActionTick = _context.CurrentTick;
                    target.DeadlineTick = _context.CurrentTick + State.Definition.RecoveryDeadlineTicks; target.Outcome = "awaiting_declared_recovery";
                    target.ActiveSinceTick = target.ActiveRequests = target.LastActiveTick = 0; target.ActiveMovement = target.ActiveDamage = 0;
                }
            }
        }
        // Runs for every damage event whether or not a pending strike matched, and counts only
        // damage from a workload actor to its own opponent.
        var source = State.Actors.FirstOrDefault(a => a.Target.ActorId == sourceId && a.Target.EnemyId == targetId);
        if (source == null || amount <= 0) return;
        // Damage dealt after completion also feeds ActivityObserved through ActiveDamage and
        // LastActiveTick.
        if (source.Complete) { source.ActiveDamage += amount; source.LastActiveTick = _context.CurrentTick; }
        source.ObservedDamage += amount; State.Record(_context.CurrentTick, sourceId, "attributed_damage_observed");
    }
    /// <summary>
    /// Meant to run each tick. Resident bodies are refreshed first, then each actor's movement,
    /// death and respawn are tracked before its role predicate is evaluated. Actors whose player no
    /// longer exists are skipped.
    /// </summary>
    public void ObserveEffects(QuestSystem quests)
    {
        ObserveResidentBodies();
        foreach (var actor in State.Actors)
        {
        var player = _context.GetPlayerIfExists(actor.Target.ActorId); if (player == null) continue;
        var dx = player.X - actor.LastObservedX; var dz = player.Y - actor.LastObservedZ;
        var moved = MathF.Sqrt(dx * dx + dz * dz);
        // Movement after completion adds to ActiveMovement, and sub-0.01 jitter is ignored.
        if (actor.Complete && moved > .01f) { actor.ActiveMovement += moved; actor.LastActiveTick = _context.CurrentTick; }
        actor.LastObservedX = player.X; actor.LastObservedZ = player.Y;
        // Moved latches once the Manhattan distance from the start reaches 2, for example 1.5 in X
        // plus 0.5 in Z.
        actor.Moved |= Math.Abs(player.X - actor.InitialX) + Math.Abs(player.Y - actor.InitialZ) >= 2f;
        // A death tick is only recorded after a lethal strike, and the respawn tick only once
        // death was seen at or after that strike, giving the strike, death, respawn order that the
        // CombatRespawn predicate checks.
        if (!player.IsAlive) { actor.SawDeath = true; if (actor.RecoveryStrikeTick > 0 && actor.DeathObservedTick == 0) actor.DeathObservedTick = _context.CurrentTick; }
        if (actor.SawDeath && player.IsAlive) { actor.SawRespawn = true; if (actor.RespawnObservedTick == 0 && actor.DeathObservedTick >= actor.RecoveryStrikeTick && actor.RecoveryStrikeTick > 0) actor.RespawnObservedTick = _context.CurrentTick; }
        // When this flag is false, predicates keep being evaluated after completion, but the
        // completion block below still runs only once.
        if (actor.Complete && _avoidCompletedPredicates) continue;
        bool effect = false;
        switch (actor.Target.Role)
        {
            // GatherTrade needs both the latched movement and quest 57 in Completed state in the
            // quest snapshot.
            case PlayerWorkloadRole.GatherTrade: effect = actor.Moved && quests.BuildSnapshot(player).Quests.Any(q => q.QuestId == actor.Target.QuestId && q.State == QuestLifecycleState.Completed); break;
            case PlayerWorkloadRole.TravelQuest:
                var quantity = player.InventoryState.GetQuantity(actor.Target.ItemTemplateId);
                // TravelQuest phase 1 starts when the carried count rises above the baseline. The
                // effect then needs the count back at or below the baseline together with more
                // money than at the start.
                if (actor.Phase == 0 && quantity > actor.InitialItemCount) { actor.Phase = 1; actor.Observed++; actor.LastProgressTick = _context.CurrentTick; State.Record(_context.CurrentTick, player.PlayerId, "pickup_observed"); }
                effect = actor.Phase == 1 && quantity <= actor.InitialItemCount && player.Money > actor.InitialMoney; break;
            case PlayerWorkloadRole.CraftSupply:
                // CraftSupply phase 1 needs more of the product and none of the ingredient left.
                // The effect then needs more supply items than at the start and less money.
                if (actor.Phase == 0 && player.InventoryState.GetQuantity(actor.Target.ItemTemplateId) > actor.InitialItemCount && player.InventoryState.GetQuantity(actor.Target.IngredientTemplateId) == 0) { actor.Phase = 1; actor.Observed++; actor.LastProgressTick = _context.CurrentTick; State.Record(_context.CurrentTick, player.PlayerId, "craft_observed"); }
                effect = actor.Phase == 1 && player.InventoryState.GetQuantity(actor.Target.SupplyItemTemplateId) > actor.InitialSupplyCount && player.Money < actor.InitialMoney; break;
            case PlayerWorkloadRole.PropertyMaintenance:
                // If the tower no longer exists the nullable comparison is false. Otherwise health
                // must exceed the starting value while total inventory quantity has fallen.
                var repairedHealth = _context.GetTowerIfExists(actor.Target.TowerId)?.Vitals.Health; var initialHealth = actor.InitialTargetHealth;
                effect = repairedHealth > initialHealth && player.InventoryState.Slots.Sum(s => s.Quantity) < actor.InitialInventoryQuantity; break;
            case PlayerWorkloadRole.CombatRespawn:
                // Outside damage-recovery any attributed damage is enough. In damage-recovery the
                // strike, death and respawn ticks must also be set and ordered.
                effect = actor.ObservedDamage > 0 && (State.Definition.Scenario != "damage-recovery" || (actor.RecoveryStrikeTick > 0 && actor.DeathObservedTick >= actor.RecoveryStrikeTick && actor.RespawnObservedTick >= actor.DeathObservedTick && actor.RespawnObservedTick > 0)); break;
        }
        // Completion stamps the activity origin and tick that ActivityObserved measures its window
        // from, and clears the missing-prerequisite note.
        if (effect && !actor.Complete) { actor.Complete = actor.RecoveryComplete = true; actor.Outcome = "observed"; actor.ActiveSinceTick = _context.CurrentTick; actor.ActiveOriginX = player.X; actor.ActiveOriginZ = player.Y; actor.Observed++; actor.LastProgressTick = _context.CurrentTick; actor.MissingPrerequisite = ""; State.Record(_context.CurrentTick, player.PlayerId, "role_effect_observed"); }
        }
    }
    /// <summary>
    /// Safe to call every tick. It returns until DisturbanceTick is reached and every index is
    /// prepared, and the recorded "disturbance boundary" intervention makes the body run only once.
    /// </summary>
    public void ApplyScheduledDisturbance(DamageSystem damage)
    {
        // Keeps refreshing the expected residents before the injury is scheduled, so residents
        // appearing after construction are still included.
        RememberRecoveryResidents();
        if (_context.CurrentTick < State.Definition.DisturbanceTick || State.Actors.Count != State.Definition.PlayerCount || State.Interventions.Any(i => i.Kind == "disturbance boundary")) return;
        State.Interventions.Add(new(_context.CurrentTick, State.Interventions.Count, "disturbance boundary", 0, 0));
        if (State.Definition.Scenario == "scarcity" && _context.WorldLab is { } world)
        {
            // Adjacent cities may settle stock after every independent tick
            // subsystem. They have not acted against this cycle; degrade each
            // once at the declared boundary, before any city-aware command.
            foreach (var city in world.State.Cities)
                foreach (var id in city.Stock.Keys.ToArray())
                {
                    // Integer arithmetic removes three quarters rounded down. Stock 10 loses 7 (30
                    // / 4) and keeps 3, and stock 1 loses nothing.
                    var removed = city.Stock[id] * 3 / 4;
                    city.Stock[id] -= removed;
                    world.RecordItemFlow(id, -removed, "declared scarcity withdrawal", destruction: false);
                    State.Interventions.Add(new(_context.CurrentTick, State.Interventions.Count, "declared scarcity withdrawal", city.Id, removed));
                }
        }
        if (State.Definition.Scenario == "damage-recovery")
        {
            // The application is the ordinary serialized triad. Each
            // opponent's single strike is delayed one tick. No test view or
            // recovery hook is used.
            var enemyIds = State.Actors.Where(a => a.Target.Role == PlayerWorkloadRole.CombatRespawn).ToArray();
            // Each combat actor's victim is the workload player itself, and the strike is credited
            // to that actor's own opponent.
            foreach (var enemyActor in enemyIds)
            {
                var victimId = enemyActor.Target.ActorId; var victim = _context.GetPlayerIfExists(victimId);
                if (victim == null) continue;
                // The pending entry expects the next tick, when the queued damage is applied and
                // reported to OnDamage.
                State.PendingDamage[victim!.PlayerId] = new(enemyActor.Target.EnemyId, _context.CurrentTick + 1, "declared lethal opponent strike");
                // The body hit cannot by itself reduce current health to an
                // unrepresentable fraction. Strike past the recorded body so
                // HealthSystem seals the ordered respawn episode; recovery is
                // then an ordered actor cycle, not equivalent to restoring 0.1.
                damage.QueueDamage(victim.PlayerId, enemyActor.Target.EnemyId, victim.Vitals.MaxHealth * 100f, DamageType.True);
                // The strike is queued as True damage at 100 times maximum health, and the same
                // amount is recorded as the intervention value.
                State.Interventions.Add(new(_context.CurrentTick, State.Interventions.Count, "queued declared lethal opponent strike", victim.PlayerId, victim.Vitals.MaxHealth * 100f));
            }
            // Once this is set, RememberRecoveryResidents stops adding ids, so the expected set is
            // frozen at the disturbance.
            State.ResidentInjuryScheduledTick = _context.CurrentTick;
            // All resident injuries are credited to the first actor that has an opponent, or to
            // source 0 when none exists.
            var enemyId = State.Actors.FirstOrDefault(a => a.Target.EnemyId > 0)?.Target.EnemyId ?? 0;
            foreach (var residentId in State.ExpectedResidentRecoveryIds)
            {
                var resident = _context.GetPlayerIfExists(residentId);
                // The initial deadline adds 1 because the strike lands next tick, and OnDamage
                // later restarts it from the actual application tick.
                var recovery = new PlayerWorkloadResidentRecovery { ActorId=residentId, QueuedTick=_context.CurrentTick, DeadlineTick=_context.CurrentTick + 1 + State.Definition.RecoveryDeadlineTicks, PreStrikeHealth=resident?.Vitals.Health ?? 0 };
                State.ResidentRecoveries.Add(residentId, recovery);
                // A resident with no body still gets a record, and the missing tick makes
                // RecoveryObserved false for it.
                if (resident == null) { recovery.MissingBodyTick = _context.CurrentTick; continue; }
                _residentBodies[residentId] = resident;
                State.PendingDamage[resident.PlayerId] = new(enemyId, _context.CurrentTick + 1, "declared resident injury");
                // Residents take 55% of maximum health as True damage.
                damage.QueueDamage(resident.PlayerId, enemyId, resident.Vitals.MaxHealth * .55f, DamageType.True);
                State.Interventions.Add(new(_context.CurrentTick, State.Interventions.Count, "queued declared resident injury", resident.PlayerId, resident.Vitals.MaxHealth * .55f));
            }
        }
        State.Record(_context.CurrentTick, 0, "disturbance_applied");
    }
    /// <summary>
    /// Builds a report from live context state each time it is called. The population block
    /// compares all player bodies against WorldLab residents, players whose ResidentKey starts with
    /// "resident:", and workload actors.
    /// </summary>
    public object Capture(int? activeProjectiles = null)
    {
        var players = _context.GetAllPlayers(); var residents = _context.WorldLab?.State.Residents.Count ?? 0;
        var authored = players.Count(p => p.ResidentKey?.StartsWith("resident:", StringComparison.Ordinal) == true);
        var scenario = players.Count(p => State.Actors.Any(a => a.Target.ActorId == p.PlayerId));
        // Counts actors whose player body is no longer present in the context.
        var missed = State.Actors.Count - scenario;
        // Example: 20 bodies, 6 WorldLab residents, 4 keyed players and 8 workload bodies leave 2
        // unaccounted, and the result is clamped at 0.
        var unaccounted = Math.Max(0, players.Count - residents - authored - scenario);
        var targets = State.Actors.Select(a => a.Target).ToArray();
        var body = State.Actors.Select(DescribeActor).ToArray();
        var d = State.Definition;
        return new
        {
            definition = d, targets, actors = body,
            population = new
            {
                playerBodies = players.Count, authoredResidents = residents, authoredPlayers = authored,
                scenarioBodies = scenario, activeScenarioParticipants = State.Actors.Count, missedScenarioBodies = missed, unaccountedBodies = unaccounted,
                confirmedMissedBodies = unaccounted == 0 ? 0 : (int?)null,
                missedScenarioBodyObservation = unaccounted == 0 ? "all player bodies accounted for" : "unclassified bodies; host roster required",
                // Both proxies saw alive before any scripted retirement. NPCs remain observational.
                aliveBeforeRetirement = _context.GetAllAgents().Count(a => a.IsAlive),
                aliveScriptedOpponents = State.Actors.Count(a => a.Target.EnemyId > 0 && _context.GetAgentIfExists(a.Target.EnemyId)?.IsAlive == true),
                activeProjectiles
            },
            acceptedTargets = targets.Length, intendedParticipants = d.PlayerCount,
            completed = State.Actors.Count(a => a.Complete),
            requestedIntents = State.ExternalDriver ? null : (int?)State.Actors.Sum(a => a.Requested),
            admittedIntents = State.ExternalDriver ? null : (int?)State.Actors.Sum(a => a.Admitted),
            observedEffects = State.Actors.Sum(a => a.Observed),
            admissionMode = State.ExternalDriver ? "network harness records requested/transmitted intents; per-command gameplay admission is unavailable; authoritative effects captured on server" : "tick-driven action admission and observed effects",
            refused = State.Actors.Sum(a => a.Refused), blocked = State.Actors.Sum(a => a.BlockedTicks),
            activeParticipants = State.Actors.Count(ActivityObserved), activeParticipantWindowTicks = State.Definition.ActiveWindowTicks,
            residentRecovery = CaptureResidentRecovery(),
            continuityObservation = "Finite economic journeys; sustained ordinary travel/interaction and combat after the primary role effect. No repeated free grants.",
            events = State.Events.ToArray(), transitions = State.Transitions.ToArray(), omittedEvents = State.OmittedEvents, nextExpectedEventSequence = State.NextSequence,
            interventions = State.Interventions.ToArray(), assetNote = "ordinary class loadouts; one timber pickup per gatherer; eight iron per crafter; owned damaged walls and their finite repair materials; stationary opponents"
        };
    }
    /// <summary>
    /// Example: with ActiveWindowTicks 300 and activity starting at tick 1000, the actor qualifies
    /// from tick 1300 if it was last active within the past 100 ticks. Combat actors need damage
    /// dealt after completion, and other roles need at least 2 units of movement after completion.
    /// </summary>
    public bool ActivityObserved(PlayerWorkloadActor actor) => actor.Complete && actor.ActiveSinceTick > 0 && _context.CurrentTick - actor.ActiveSinceTick >= State.Definition.ActiveWindowTicks && actor.LastActiveTick >= _context.CurrentTick - 100 &&
        (actor.Target.Role == PlayerWorkloadRole.CombatRespawn ? actor.ActiveDamage > 0 : actor.ActiveMovement >= 2f);
    /// <summary>
    /// True outside damage-recovery. Otherwise the injury must be scheduled, at least one resident
    /// expected, and every expected resident must pass RecoveryObserved.
    /// </summary>
    public bool ResidentRecoveryObserved => State.Definition.Scenario != "damage-recovery" ||
        (State.ResidentInjuryScheduledTick is not null && State.ExpectedResidentRecoveryIds.Count > 0 &&
         State.ExpectedResidentRecoveryIds.All(id => State.ResidentRecoveries.TryGetValue(id, out var r) && RecoveryObserved(r)));
    /// <summary>
    /// Refreshes the last seen health and alive state of each recovery. A missing body or a
    /// replaced object sets MissingBodyTick, and death or a changed combat scene epoch after the
    /// strike landed sets InterruptedTick. The ??= keeps the first tick.
    /// </summary>
    void ObserveResidentBodies()
    {
        foreach (var recovery in State.ResidentRecoveries.Values)
        {
            var player = _context.GetPlayerIfExists(recovery.ActorId);
            if (player == null || !_residentBodies.TryGetValue(recovery.ActorId, out var claimed) || !ReferenceEquals(player, claimed))
            {
                recovery.MissingBodyTick ??= _context.CurrentTick;
                recovery.LastObservedHealth = null;
                recovery.LastObservedAlive = null;
                continue;
            }
            recovery.LastObservedHealth = player.Vitals.Health;
            recovery.LastObservedAlive = player.IsAlive && !player.Vitals.IsDead;
            if (recovery.ApplicationTick > 0 && ((!player.IsAlive || player.Vitals.IsDead) || recovery.SceneEpoch != _context.CombatSceneEpoch))
                recovery.InterruptedTick ??= _context.CurrentTick;
        }
    }
    /// <summary>
    /// Marks an interruption only when the body is actually dead when the death event arrives.
    /// </summary>
    void OnResidentDeath(int actorId, int sourceId)
    {
        if (State.ResidentRecoveries.TryGetValue(actorId, out var recovery) &&
            _context.GetPlayerIfExists(actorId) is { } player && (!player.IsAlive || player.Vitals.IsDead))
            recovery.InterruptedTick ??= _context.CurrentTick;
    }
    /// <summary>
    /// The target tick must fall after the applied strike and no later than the deadline. A tick of
    /// 0 never passes, and any missing body or interruption fails the check.
    /// </summary>
    static bool RecoveryObserved(PlayerWorkloadResidentRecovery recovery) =>
        recovery.TargetReachedTick > recovery.ApplicationTick && recovery.TargetReachedTick <= recovery.DeadlineTick &&
        recovery.MissingBodyTick is null && recovery.InterruptedTick is null;
    /// <summary>
    /// Picks the first Guard-role resident of each city in enumeration order, plus the player
    /// bodies carrying four fixed resident keys. It does nothing after the injury is scheduled or
    /// outside damage-recovery.
    /// </summary>
    void RememberRecoveryResidents()
    {
        if (State.Definition.Scenario != "damage-recovery" || State.ResidentInjuryScheduledTick is not null)
            return;
        if (_context.WorldLab is { } world)
            foreach (var representative in world.State.Residents.Where(r => r.Role == WorldResidentRole.Guard).GroupBy(r => r.CityId).Select(g => g.First().ActorId))
                State.ExpectedResidentRecoveryIds.Add(representative);
        // Authored citizens are intentionally simulated as avatars, not as
        // expensive ECS WorldResident records. Include their ordinary player
        // bodies in the normal damage and healing proof.
        foreach (var player in _context.GetAllPlayers().Where(p => p.ResidentKey is "resident:aster" or "resident:brin" or "resident:cora" or "resident:dax"))
            State.ExpectedResidentRecoveryIds.Add(player.PlayerId);
    }
    /// <summary>
    /// Counts only SimulationEventGenerated payloads of type DamageDealt with a finite positive
    /// Value, aimed at a recorded resident whose strike has been applied, on a later tick than the
    /// application.
    /// </summary>
    void OnHealingReceipt(SimulationEventPayload receipt)
    {
        if (receipt.EventType != SimulationEventType.DamageDealt || !float.IsFinite(receipt.Value) || receipt.Value <= 0 || !State.ResidentRecoveries.TryGetValue(receipt.TargetEntityId, out var recovery) || recovery.ApplicationTick == 0 || _context.CurrentTick <= recovery.ApplicationTick)
            return;
        // Bodies are refreshed first so a dead or replaced body is flagged before the event is
        // counted.
        ObserveResidentBodies();
        if (recovery.MissingBodyTick is not null || recovery.InterruptedTick is not null || _context.GetPlayerIfExists(recovery.ActorId) is not { } player) return;
        recovery.HealingReceipts++; recovery.AppliedHealing += receipt.Value;
        if (recovery.FirstHealingTick == 0) recovery.FirstHealingTick = _context.CurrentTick; recovery.LastHealingTick = _context.CurrentTick; recovery.HealthAtLastReceipt = player.Vitals.Health;
        State.Record(_context.CurrentTick, recovery.ActorId, "resident_healing_receipt_observed");
        // The target is recorded once, within the deadline, when health reaches the recovery
        // target and exceeds post-strike health by more than 0.001.
        if (recovery.TargetReachedTick == 0 && _context.CurrentTick <= recovery.DeadlineTick && player.Vitals.Health >= recovery.RecoveryTargetHealth && player.Vitals.Health > recovery.PostStrikeHealth + .001f)
        {
            recovery.TargetReachedTick = _context.CurrentTick; State.Record(_context.CurrentTick, recovery.ActorId, "resident_recovery_target_observed");
        }
    }
    /// <summary>
    /// Produces one record per expected resident, whether or not a recovery record exists yet.
    /// </summary>
    object CaptureResidentRecovery()
    {
        var records = State.ExpectedResidentRecoveryIds.Select(id =>
        {
            State.ResidentRecoveries.TryGetValue(id, out var r);
            var observed = r is not null && RecoveryObserved(r);
            var expired = r is not null && !observed && _context.CurrentTick > r.DeadlineTick;
            // The order of precedence is observed, expired, missing body, interrupted, no record
            // yet, strike not yet applied, then awaiting healing. An expired record whose body is
            // also missing therefore reports "expired".
            var outcome = observed ? "target_observed" : expired ? "expired" : r?.MissingBodyTick is not null ? "missing_body" : r?.InterruptedTick is not null ? "interrupted" : r is null ? "awaiting_disturbance" : r.ApplicationTick == 0 ? "awaiting_applied_damage" : "awaiting_target_healing";
            return new { actorId=id, observed, expired, outcome, queuedTick=r?.QueuedTick, applicationTick=r?.ApplicationTick, deadlineTick=r?.DeadlineTick, preStrikeHealth=r?.PreStrikeHealth, postStrikeHealth=r?.PostStrikeHealth, attainableHealthTarget=r?.AttainableHealthTarget, recoveryTargetHealth=r?.RecoveryTargetHealth, healingReceipts=r?.HealingReceipts??0, appliedHealing=r?.AppliedHealing??0,
                firstHealingTick=r?.FirstHealingTick, lastHealingTick=r?.LastHealingTick, healthAtLastReceipt=r?.HealthAtLastReceipt, targetReachedTick=r?.TargetReachedTick, missingBodyTick=r?.MissingBodyTick, interruptedTick=r?.InterruptedTick, lastObservedHealth=r?.LastObservedHealth, lastObservedAlive=r?.LastObservedAlive };
        }).ToArray();
        // Incomplete representatives are those neither observed nor expired. With 5 records, 2
        // observed and 1 expired, 2 are incomplete.
        return new { expectedRepresentatives=records.Length, observedRepresentatives=records.Count(r=>r.observed), incompleteRepresentatives=records.Length-records.Count(r=>r.observed)-records.Count(r=>r.expired), expiredRepresentatives=records.Count(r=>r.expired), scenarioComplete=ResidentRecoveryObserved, enemyObservation=State.Definition.Scenario!="damage-recovery"?"not_required":ResidentRecoveryObserved?"target_observed":State.ResidentInjuryScheduledTick is null?"awaiting_disturbance":records.Length==0?"no_resident_coverage":"incomplete",
            survivalPolicy="Experiment acceptance only: normal healing receipt after the applied strike, reaching min(pre-strike health, 75% of attainable health), with positive improvement, within RecoveryDeadlineTicks; no body replacement or death.", representatives=records };
    }
    /// <summary>
    /// Detaches the same three handlers the constructor attached. context.PlayerWorkload is left
    /// pointing at this fixture.
    /// </summary>
    public void Dispose() { if (_damage is not null) { _damage.DamageDealt -= OnDamage; _damage.SimulationEventGenerated -= OnHealingReceipt; _damage.EntityDied -= OnResidentDeath; } }

    /// <summary>
    /// Reads the live player, tower and opponent. Fields come out null when the entity is absent or
    /// the role has no tower or opponent.
    /// </summary>
    object DescribeActor(PlayerWorkloadActor a)
    {
        var p = _context.GetPlayerIfExists(a.Target.ActorId);
        return new
        {
            a.Target.Index, a.Target.ActorId, observedTick = _context.CurrentTick, observedClassId = p?.Progression.ClassId, observedX = p?.X, observedZ = p?.Y,
            observedMoney = p?.Money, observedAlive = p?.IsAlive, observedHealth = p?.Vitals.Health,
            observedTargetItemQuantity = p?.InventoryState.GetQuantity(a.Target.ItemTemplateId),
            observedIngredientQuantity = p?.InventoryState.GetQuantity(a.Target.IngredientTemplateId),
            observedTowerHealth = _context.GetTowerIfExists(a.Target.TowerId)?.Vitals.Health,
            observedEnemyHealth = _context.GetAgentIfExists(a.Target.EnemyId)?.Vitals.Health,
            attributedProviderDamage = a.ObservedDamage,
            // Three independently observed lifecycle commitments for the
            // continuous combat proof: the sacrificed body disappears in
            // order, then appears in order; a later ordinary completed cycle
            // still proves this actor was not deleted unrelatedly.
            strikeTick = a.RecoveryStrikeTick,
            bodyDisappearedTick = a.DeathObservedTick,
            bodyReappearedTick = a.RespawnObservedTick,
            activeSinceTick = a.ActiveSinceTick, activeRequests = a.ActiveRequests, lastActiveTick = a.LastActiveTick,
            activeMovement = a.ActiveMovement, activeAttributedDamage = a.ActiveDamage,
            a.Phase, a.Goal, a.MissingPrerequisite, a.LastRefusal, a.DeadlineTick, a.BlockedTicks,
            // Per-command authority is unavailable for accepted transport
            // intents; external top-level counters represent intended demand.
            requestedIntents = State.ExternalDriver ? null : (int?)a.Requested,
            admittedIntents = State.ExternalDriver ? null : (int?)a.Admitted,
            observedEffects = a.Observed, a.Complete, a.RecoveryComplete, a.Outcome
        };
    }
}
