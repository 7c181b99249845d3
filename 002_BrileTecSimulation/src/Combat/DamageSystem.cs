/*
 * Applies queued combat damage and healing once per simulation tick and announces the deaths that
 * result. Callers queue requests through QueueDamage and QueueHealing, which capture the source,
 * the responsible player session and the target as they are at that moment. Update then drains the
 * damage queue up to a fixed cap, drains the heal queue and finally scans players and agents for
 * new deaths. Each queued hit is checked again against the live world before anything changes, so
 * a hit whose target, source, session or structure has changed since queuing is dropped. A hit
 * that survives the checks gets a crit roll from a stream keyed by tick and sequence, is
 * evaluated, and then drives reflection, support credit, trait effects, limb cuts, provocation,
 * events and life steal.
 */
using CombatCore.Damage;
using CombatCore.Determinism;
using CombatCore.Status;
using BrileTec.Simulation.Core;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Components;
using BrileTec.Simulation.Diplomacy;
using BrileTec.Simulation.Logging;
using BrileTec.Simulation.Social;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.World;
using BrileTec.Shared.Events;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Items;
using BrileTec.Shared.Simulation;
using BrileTec.Shared.World;
using BrileTec.Shared.Settlement;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using BrileTec.Shared.Combat;
using BrileTec.Simulation.Skills;

namespace BrileTec.Simulation.Combat;

public class DamageSystem
{
    /// <summary>
    /// Snapshot of a tower's identity taken when damage is queued. ProcessDamage compares it with
    /// the live tower before applying the hit. OwnerSession is captured only when the tower has no
    /// settler key and a positive owner player id.
    /// </summary>
    private readonly record struct QueuedStructureIdentity(
        long StructureId,
        string OwnerSettlerKey,
        int SettlementId,
        int OwnerPlayerId,
        PlayerState OwnerSession)
        : IEquatable<QueuedStructureIdentity>;

    /// <summary>
    /// One pending hit. Target and Source are the entity references resolved at queue time, and
    /// either may be null. IncidentToken is the hostile incident registered for this hit, which
    /// Update resolves once the hit is processed or discarded.
    /// </summary>
    private readonly record struct QueuedDamage(
        DamageRequest Request,
        ICombatEntity Target,
        ICombatEntity Source,
        long IncidentToken,
        QueuedStructureIdentity? StructureIdentity) : IEquatable<QueuedDamage>;

    private readonly SimulationContext _context;
    private readonly SupportParticipationLedger _support;
    private readonly Queue<QueuedDamage> _damageQueue = new();
    private readonly Queue<HealEvent> _healQueue = new();
    /// <summary>
    /// Reused lists that ReadPlayers and ReadAgents fill in CheckDeaths, so the death scan does not
    /// allocate a new list on every tick.
    /// </summary>
    private readonly List<PlayerState> _playerReadBuffer = [];
    private readonly List<AIAgentState> _agentReadBuffer = [];
    /// <summary>
    /// Most recent source id and kind per damaged player id. CheckDeaths removes the entry on death
    /// and trusts its kind only when the id still matches the player's LastDamageSourceId.
    /// </summary>
    private readonly Dictionary<int, (int SourceId, DamageSourceKind Kind)> _lastPlayerDamageSources = [];
    /// <summary>
    /// Reset to zero at the start of each Update and incremented once per hit that reaches the crit
    /// roll. This makes the crit stream depend on the order of hits within the tick.
    /// </summary>
    private int _damageSequence;
    /// <summary>
    /// Counter for new damage event ids. It is pre-incremented, so the first id handed out is 1,
    /// and zero keeps meaning "no id assigned yet".
    /// </summary>
    private long _nextDamageEventId;
    private AISystem? _aiSystem;
    /// <summary>
    /// Tag that separates the crit stream from the other scoped streams drawn from
    /// AuthoritativeRng.
    /// </summary>
    private const uint CriticalHitStreamTag = 0xC1171CA1u;
    /// <summary>
    /// Upper bound on hits processed in one Update. Anything still queued beyond this count is
    /// discarded for the tick.
    /// </summary>
    private const int MaxDamageEventsPerTick = 4096;
    private StatusEffectSystem? _traitStatuses;
    /// <summary>
    /// Static, so the internal setters below change the value for every DamageSystem instance in
    /// the process.
    /// </summary>
    private static float ArmorHalfReductionConstant = 100f;
    private static float PlungeSpeedDamageBonusMax = 0.5f;
    /// <summary>
    /// Heal request captured at queue time. Target and Source are references that ProcessHealing
    /// compares with the live entities, in the same way damage checks them.
    /// </summary>
    private struct HealEvent
    {
        public int TargetId;
        public int SourceId;
        public float Amount;
        public float SourceOutputMultiplier;
        public ICombatEntity? Target;
        public ICombatEntity? Source;
        public DamageSourceKind SourceKind;
        public bool RequiresPlayerSession;
        public PlayerState? ResponsiblePlayerSession;
        public bool AutomaticAreaSupport;
    }

    /// <summary>
    /// Raised with the dead entity's id and the last damage source id, for players and agents
    /// alike.
    /// </summary>
    public event Action<int, int>? EntityDied;
    /// <summary>
    /// Player deaths only, together with the resolved kind of the killer.
    /// </summary>
    internal event Action<int, int, DamageSourceKind>? PlayerDied;
    /// <summary>
    /// Raised with target id, source id, final damage and crit flag after each applied hit.
    /// </summary>
    public event Action<int, int, float, bool>? DamageDealt;
    /// <summary>Internal-first authoritative synchronous hit/HP mutation notification.</summary>
    public event Action<ResolvedDamageEvent>? DamageResolved;
    /// <summary>
    /// Carries every payload this class produces: damage, heal, death and structure-attacked
    /// events, plus anything passed to EmitSimulationEvent.
    /// </summary>
    public event Action<SimulationEventPayload>? SimulationEventGenerated;

    public DamageSystem(SimulationContext context)
    {
        // A null context is rejected here. The support ledger is built from the same context.
        _context = context ?? throw new ArgumentNullException(nameof(context));
        _support = new SupportParticipationLedger(context);
    }

    /// <summary>
    /// Forwards to the support ledger, which also feeds the damage reduction that
    /// CaptureDamageInputs reads for the patient.
    /// </summary>
    internal void GrantAreaProtection(ICombatEntity patient, PlayerState? owner, int until, float reduction)
        => _support.Protect(patient, owner, until, reduction);

    internal void ClearSupportParticipation() => _support.Clear();

    internal void WriteSupportState(BinaryWriter writer) => _support.WriteState(writer);

    public void SetAISystem(AISystem aiSystem) => _aiSystem = aiSystem;

    /// <summary>
    /// Order matters: damage first, then heals, then the death scan. Life-steal heals queued while
    /// damage is processed are therefore applied in the same tick, and deaths are detected only
    /// after both queues have settled.
    /// </summary>
    public void Update(SimulationGameTime gameTime)
    {
        // Each tick restarts the sequence, so the crit streams depend only on tick, source, target
        // and hit order.
        _damageSequence = 0;

        // Process damages
        // Prevent update-loop deadlock when enemies surround outposts and deal massive AoE damage per tick
        int processed = 0;
        // Hits queued while this loop runs, such as reflections, join the back of the same queue
        // and count against the same cap.
        while (_damageQueue.Count > 0 && processed < MaxDamageEventsPerTick)
        {
            var queuedDamage = _damageQueue.Dequeue();
            // The finally block resolves the incident token even when ProcessDamage throws or
            // returns early on a failed check.
            try { ProcessDamage(queuedDamage); }
            finally { _context.PendingHostileIncidents.Resolve(queuedDamage.IncidentToken); }
            processed++;
        }
        // Hits left over after the cap are dropped, but their incident tokens are still resolved
        // so that no pending hostile incident stays open.
        if (_damageQueue.Count > 0)
        {
            int discarded = _damageQueue.Count;
            // Example: 5000 queued hits leave 904 after the first 4096, and all 904 are dequeued
            // here with their tokens resolved.
            while (_damageQueue.TryDequeue(out var queuedDamage))
                _context.PendingHostileIncidents.Resolve(queuedDamage.IncidentToken);
            SimLogger.Warn($"DamageSystem discarded {discarded} queued event(s) after reaching the {MaxDamageEventsPerTick}-event safety cap at tick {_context.CurrentTick}.");
        }

        // Process Healings
        while (_healQueue.Count > 0)
        {
            // Heals queued during this loop are also drained, since the loop checks Count on every
            // pass.
            ProcessHealing(_healQueue.Dequeue());
        }

        // Check deaths
        CheckDeaths();
    }

    /// <summary>
    /// Public overload: the scaling mode comes from the damage type, and the source kind stays
    /// Unspecified until QueueDamage(DamageRequest) resolves it from the id.
    /// </summary>
    public void QueueDamage(int targetId, int sourceId, float baseDamage, DamageType damageType, bool canCrit = true, DamageImpactProfile impactProfile = DamageImpactProfile.Normal) 
        => QueueDamage(new DamageRequest(
            targetId,
            sourceId,
            baseDamage,
            damageType,
            DamageEvaluation.ResolveDefaultScalingMode(damageType),
            canCrit,
            ImpactProfile: impactProfile));

    /// <summary>
    /// Same as the overload above, except the caller fixes the source kind, which skips the
    /// id-based guess.
    /// </summary>
    internal void QueueDamage(int targetId, int sourceId, float baseDamage, DamageType damageType, DamageSourceKind sourceKind, bool canCrit = true, DamageImpactProfile impactProfile = DamageImpactProfile.Normal)
        => QueueDamage(new DamageRequest(
            targetId,
            sourceId,
            baseDamage,
            damageType,
            DamageEvaluation.ResolveDefaultScalingMode(damageType),
            canCrit,
            ImpactProfile: impactProfile)
        { SourceKind = sourceKind });

    /// <summary>
    /// Completes the request's captured fields, assigns an event id, registers a hostile incident
    /// and queues the hit. A request that already carries SourceCaptured, such as a follow-on,
    /// keeps its captured values and only has its live source resolved again.
    /// </summary>
    public void QueueDamage(DamageRequest request)
    {
        ICombatEntity? source = null;
        // An Unspecified kind is first guessed from the source id. The request is then frozen with
        // the attack sequence and the responsible session.
        if (!request.SourceCaptured)
        {
            // Capture every source-derived value when damage is authored. The
            // zero EventId marks a new authoritative request rather than a
            // follow-on derived from an already captured attack.
            if (request.SourceKind == DamageSourceKind.Unspecified)
                request = request with { SourceKind = ResolveUnspecifiedSourceKind(request.SourceId) };
            // Stays null when the kind is still Unspecified, meaning the id matched both a player
            // and an agent, or neither.
            source = request.SourceKind == DamageSourceKind.Unspecified
                ? null : ResolveDamageSourceEntity(request);
            // A player source, or an agent that is some player's minion, ties the hit to that
            // player's session object. ProcessDamage drops the hit if the live player under that
            // id is no longer the same object.
            bool requiresSession = request.SourceKind == DamageSourceKind.Player
                || source is AIAgentState minion && DiplomacyResolver.IsPlayerMinion(minion);
            // A caller-supplied attack sequence of zero or more wins. Otherwise it is taken from
            // the source's AttackPhase, with -1 when the source is neither an agent nor a player.
            request = request with
            {
                SourceCaptured = true,
                SourceAttackSequence = request.SourceAttackSequence >= 0 ? request.SourceAttackSequence
                    : source is AIAgentState sourceAi ? sourceAi.AttackPhase.AttackSequence
                    : source is PlayerState sourcePlayer ? sourcePlayer.AttackPhase.AttackSequence : -1,
                RequiresPlayerSession = requiresSession,
                ResponsiblePlayerSession = requiresSession ? ResolveCreditPlayer(request) : null
            };
        }
        else if (request.SourceKind != DamageSourceKind.Unspecified)
            source = ResolveDamageSourceEntity(request);

        // Follow-on requests keep their existing positive id. New ones take the next counter
        // value.
        long eventId = request.EventId > 0 ? request.EventId : ++_nextDamageEventId;
        // The lookup result is ignored. When it fails, currentTarget is null and the hit is later
        // dropped, because the live target cannot reference-match null.
        _context.TryGetCombatEntity(request.TargetId, out ICombatEntity? currentTarget);
        // Principal keys are recorded only for hits with a responsible player. Values already
        // present on the request take precedence over freshly resolved ones.
        PlayerState? responsiblePlayer = request.ResponsiblePlayerSession;
        if (responsiblePlayer is not null)
        {
            string? attackerKey = _context.Settlements.TryResolveSettlerKey(
                responsiblePlayer.PlayerId, out var key)
                ? key : null;
            PlayerState? targetOwner = ResolveTargetOwner(currentTarget);
            string? targetOwnerKey = targetOwner is not null
                && _context.Settlements.TryResolveSettlerKey(
                    targetOwner.PlayerId, out var ownerKey)
                    ? ownerKey
                    : null;
            request = request with
            {
                ResponsiblePrincipalKey = request.ResponsiblePrincipalKey ?? attackerKey,
                OriginalTargetOwnerSession = request.OriginalTargetOwnerSession ?? targetOwner,
                OriginalTargetPrincipalKey = request.OriginalTargetPrincipalKey ?? targetOwnerKey
            };
        }
        request = request with { EventId = eventId };
        // The token is returned to Update through QueuedDamage and resolved there exactly when the
        // hit leaves the queue.
        long incidentToken = _context.PendingHostileIncidents.Register(
            _context, request, source, currentTarget);
        // A structure may be destroyed while the authoritative damage event is
        // queued. Capture the claim anchor and restore identity from the target that
        // existed at qualification, then revalidate it against the live structure
        // immediately before mutating.
        QueuedStructureIdentity? structureIdentity = currentTarget is TowerState structure
            ? new QueuedStructureIdentity(
                structure.StructureId,
                structure.OwnerSettlerKey,
                structure.SettlementId,
                structure.OwnerPlayerId,
                structure.OwnerSettlerKey is null && structure.OwnerPlayerId > 0
                    ? _context.GetPlayerIfExists(structure.OwnerPlayerId) : null)
            : null;
        // Null target and source are stored as they are. ProcessDamage treats a null target as a
        // mismatch and skips the source identity check when the source is null.
        _damageQueue.Enqueue(new QueuedDamage(request, currentTarget!, source!, incidentToken, structureIdentity));
    }

    /// <summary>
    /// Resolves the player responsible for a hostile target. A player's own minion is
    /// not mistaken for a wild target and the authoritative owner is verified live.
    /// </summary>
    private PlayerState? ResolveTargetOwner(ICombatEntity? target) => target switch
    {
        PlayerState player => player,
        AIAgentState agent
            when DiplomacyResolver.TryResolveMinionOwner(_context, agent, out PlayerState? owner) => owner,
        _ => null
    };

    /// <summary>
    /// Mirrors the capture step of QueueDamage for heals. The zero-damage DamageRequest built here
    /// exists only so that ResolveDamageSourceEntity and ResolveCreditPlayer can be reused.
    /// </summary>
    public void QueueHealing(
        int targetId,
        int sourceId,
        float amount,
        float sourceOutputMultiplier = 1f,
        DamageSourceKind sourceKind = DamageSourceKind.Unspecified,
        bool automaticAreaSupport = false)
    {
        // A failed lookup leaves the target null, and ProcessHealing then discards the heal.
        _context.TryGetCombatEntity(targetId, out ICombatEntity? target);
        if (sourceKind == DamageSourceKind.Unspecified)
            sourceKind = ResolveUnspecifiedSourceKind(sourceId);
        var credit = new DamageRequest(
            targetId, sourceId, 0f, (DamageType)99, DamageScalingMode.Mixed)
        { SourceKind = sourceKind };
        ICombatEntity? source = sourceKind == DamageSourceKind.Unspecified
            ? null : ResolveDamageSourceEntity(credit);
        // Session pinning applies when the resolved source is a player or a player's minion,
        // checked against the source entity itself rather than the kind.
        bool requiresSession = source is PlayerState
            || source is AIAgentState minion && DiplomacyResolver.IsPlayerMinion(minion);
        _healQueue.Enqueue(new HealEvent
        {
            TargetId = targetId, SourceId = sourceId, Amount = amount,
            SourceOutputMultiplier = sourceOutputMultiplier, Target = target,
            Source = source, SourceKind = sourceKind,
            RequiresPlayerSession = requiresSession,
            ResponsiblePlayerSession = requiresSession ? ResolveCreditPlayer(credit) : null,
            AutomaticAreaSupport = automaticAreaSupport
        });
    }
    
    /// <summary>
    /// Lets code outside this class raise a payload through SimulationEventGenerated.
    /// </summary>
    public void EmitSimulationEvent(SimulationEventPayload payload)
    {
        SimulationEventGenerated?.Invoke(payload);
    }

    /// <summary>
    /// Runs a chain of checks that each return silently without changing anything. The checks are:
    /// responsible session still live, the same live target still alive, the same source, the bird
    /// shortcut, structure identity, structure attack rules, friend protection and wave
    /// participation. Only then is crit rolled and the hit applied.
    /// </summary>
    private void ProcessDamage(QueuedDamage queued)
    {
        var dmg = queued.Request;
        // For pinned hits, a missing session or a different live player object under the same id
        // drops the hit.
        if (dmg.RequiresPlayerSession)
        {
            var responsiblePlayer = dmg.ResponsiblePlayerSession;
            if (responsiblePlayer is null
                || _context.GetPlayerIfExists(responsiblePlayer.PlayerId) != responsiblePlayer)
                return;
        }
        // ReferenceEquals rejects a target id that now names a different entity from the one
        // captured at queue time.
        if (!_context.TryGetCombatEntity(dmg.TargetId, out ICombatEntity? target)
            || !ReferenceEquals(target, queued.Target)
            || !target.IsAlive
            || target.Vitals.IsDead)
            return;
        // The source is compared only when one was captured. A source that is gone or replaced
        // cancels the hit.
        if (queued.Source is not null && !ReferenceEquals(ResolveDamageSourceEntity(dmg), queued.Source))
            return;

        // Birds are harvested rather than fought: valid damage kills them directly
        // and nothing else of the hit is applied.
        if (target is BirdState bird)
        {
            // Only positive, finite base damage and output multiplier kill the bird. Anything else
            // is ignored, and the method returns in both cases.
            if (dmg.BaseDamage > 0f && float.IsFinite(dmg.BaseDamage)
                && dmg.SourceOutputMultiplier > 0f
                && float.IsFinite(dmg.SourceOutputMultiplier))
            {
                bird.LastDamageSourceId = dmg.SourceId;
                _context.Birds.Kill(bird);
            }
            return;
        }

        // Resolved live. It is null for Unspecified kinds and for sources that no longer exist.
        ICombatEntity? sourceEntity = dmg.SourceKind == DamageSourceKind.Unspecified
            ? null : ResolveDamageSourceEntity(dmg);
        QueuedStructureIdentity? queuedStructureIdentity = queued.StructureIdentity;
        // Drops the hit if the live target is no longer a tower with the same structure id,
        // settlement and owner settler key (ordinal comparison). When there is no settler key, the
        // owner player id must also match, and for a positive owner id the live owner session must
        // be the same object as before.
        if (queuedStructureIdentity is QueuedStructureIdentity queuedIdentity)
        {
            if (target is not TowerState currentStructure
                || currentStructure.StructureId != queuedIdentity.StructureId
                || currentStructure.SettlementId != queuedIdentity.SettlementId
                || !string.Equals(currentStructure.OwnerSettlerKey,
                    queuedIdentity.OwnerSettlerKey, StringComparison.Ordinal)
                || (queuedIdentity.OwnerSettlerKey is null
                    && (currentStructure.OwnerPlayerId != queuedIdentity.OwnerPlayerId
                        || (queuedIdentity.OwnerPlayerId > 0
                            && _context.GetPlayerIfExists(
                                queuedIdentity.OwnerPlayerId) != queuedIdentity.OwnerSession))))
                return;
            // A player-kind hit on a registered structure needs a live PlayerState source. This
            // check also makes the cast in the next block valid.
            if (dmg.SourceKind == DamageSourceKind.Player
                && queuedIdentity.StructureId > 0
                && sourceEntity is not PlayerState)
                return;
            if (dmg.SourceKind == DamageSourceKind.Player
                && queuedIdentity.StructureId > 0)
            {
                PlayerState attacker = (PlayerState)sourceEntity!;
                string? attackerKey = _context.Settlements.TryResolveSettlerKey(
                    attacker.PlayerId, out string? key) ? key : null;
                // The attacker's current settler key must still equal the principal key captured
                // at queue time, and the gate must still accept the tower as a target in the
                // attacker's arena at this tick.
                if (!string.Equals(attackerKey, dmg.ResponsiblePrincipalKey,
                        StringComparison.Ordinal)
                    || !StructureAttackGate.IsCombatTarget(
                        currentStructure, _context.CurrentTick,
                        attacker.ArenaIndex))
                    return;
                // An outpost can be forfeited after this hostile request was enqueued.
                // In that case it is permanently immune while still alive, so the later
                // mutation must be rejected rather than reviving the queued damage.
                if (StructureAttackGate.TryResolveRejection(
                    _context, attacker, currentStructure,
                    out StructureAttackRejectReason queuedRejection))
                {
                    StructureAttackGate.EmitRejection(this, attacker.PlayerId,
                        currentStructure.TowerId, queuedRejection);
                    return;
                }
            }
        }
        // Apply protections
        bool isFriendlyStructure = sourceEntity is PlayerState attackingPlayer
            && target is TowerState ownedTower
            && ownedTower.SettlementId == 0
            && ownedTower.OwnerPlayerId == attackingPlayer.PlayerId;
        if (!isFriendlyStructure && sourceEntity is not null && HardFriendRules.AreCombatOwners(_context, sourceEntity, target))
            return;

        // Wave participation can veto the pairing of this source and target even after every
        // identity check has passed.
        if (!_context.WaveParticipation.Allows(_context, dmg.SourceId, dmg.TargetId, dmg.SourceKind))
            return;

        // Calculate crit. The hit's random identity is also the damage sequence,
        // so buffered slash batches produce identical results after a reload.
        var critRng = _context.AuthoritativeRng.CreateScopedStream(
            CriticalHitStreamTag, _context.CurrentTick,
            dmg.SourceId, dmg.TargetId, _damageSequence++);
        var inputs = CaptureDamageInputs(dmg, target);
        // The stream is keyed by tick, source, target and the per-tick sequence. A non-crittable
        // request still consumes a sequence number but never reads the stream.
        bool isCrit = dmg.CanCrit && RollCritical(inputs.SourceStats.CriticalChance, critRng);

        // The evaluation combines the captured inputs with the crit flag into final damage,
        // pre-protection damage and an optional reflected base amount.
        var resolution = DamageEvaluation.EvaluateDamage(in inputs, isCrit);
        ApplyDamageResolution(dmg, target, resolution);
    }

    /// <summary>
    /// Applies an evaluated hit. The order is: queue reflection, credit mitigation, change health,
    /// record hostile incidents, trait effects, limb cut, support injury, then attribution, events,
    /// provocation and life steal.
    /// </summary>
    private void ApplyDamageResolution(
        DamageRequest request,
        ICombatEntity target,
        DamageResolution resolution)
    {
        bool isCrit = resolution.WasCritical;
        float damage = resolution.Damage;
        // Queued before health changes. It lands at the back of the current queue, so it is still
        // processed this tick if the cap allows.
        QueueReflection(request, target, resolution.ReflectedBaseDamage);

        // Only creature sources are handed to the support ledger as the cap argument. Every other
        // kind passes null.
        AIAgentState? sourceCap = request.SourceKind == DamageSourceKind.Creature
            ? _context.GetAgentIfExists(request.SourceId) : null;
        // Receives both the pre-protection damage and the final damage, so the ledger sees how
        // much protection absorbed.
        _support.CreditMitigation(
            target, sourceCap, resolution.DamageBeforeProtection, damage);

        float healthBeforeDamage = target.Vitals.Health;
        target.Vitals = target.Vitals.ApplyDamage(damage);
        // An actual hostile incident is recorded only when health really dropped and the target's
        // current owner is still the owner captured at queue time.
        if (target.Vitals.Health < healthBeforeDamage
            && request.ResponsiblePlayerSession is PlayerState responsiblePlayer
            && request.OriginalTargetOwnerSession is PlayerState originalOwner
            && ResolveTargetOwner(target) == originalOwner)
            _context.PendingHostileIncidents.RecordActual(
                _context, responsiblePlayer, originalOwner);
        // Trait hits, which include the mana refund and stun rolls, run before limb cutting. Both
        // see the health after this hit.
        ApplyTraitHit(request, target, damage, isCrit);
        TryCutLimb(request, target, damage);
        // Credits the health actually lost, floored at zero. Example: 40 health before and 12
        // after credits 28.
        _support.Injure(target, sourceCap,
            MathF.Max(0f, healthBeforeDamage - target.Vitals.Health));

        // Records PvE participation for the credited player only when health dropped and that
        // player is spawned. The record is created on first use.
        if (target is AIAgentState ai && target.Vitals.Health < healthBeforeDamage)
        {
            PlayerState? player = ResolveCreditPlayer(request);
            if (player is { IsSpawned: true })
                (ai.PveParticipation ??= new()).Record(player, _context.CurrentTick);
        }

        // Recorded even for zero damage. CheckDeaths reads it as the killer id.
        target.LastDamageSourceId = request.SourceId;
        // Kept alongside LastDamageSourceId so that the killer's kind survives until death is
        // checked.
        if (target is PlayerState damagedPlayer)
            _lastPlayerDamageSources[damagedPlayer.PlayerId] =
                (request.SourceId, request.SourceKind);

        // Mark the most recent damage time on the target for tower loss grace periods.
        // Only towers record it.
        if (damage > 0f)
        {
            // LastDamageTick updates only on positive damage to towers.
            if (target is TowerState tower)
            {
                tower.LastDamageTick = _context.CurrentTick;

                // Announce the first hostile hit on a finished settlement structure
                // by a player who is an outsider to that settlement.
                if (!tower.IsUnderConstruction(_context.CurrentTick)
                    && tower.SettlementId > 0 && request.SourceKind == DamageSourceKind.Player)
                {
                    PlayerState? attacker = _context.GetPlayerIfExists(request.SourceId);
                    string? principalKey = request.ResponsiblePrincipalKey;
                    if (attacker is not null && principalKey is not null
                        && _context.Settlements.TryGetCharter(tower.SettlementId, out SettlementCharter? charter)
                        && charter.ResolveRole(principalKey) == SettlementRole.None)
                        if (_context.Settlements.RecordHostileHit(tower.SettlementId, principalKey,
                                _context.Settlements.WorldAgeTicks(_context.CurrentTick), _context.CurrentTick,
                                out bool firstAttacker, attacker.DisplayName)
                            && firstAttacker)
                            SimulationEventGenerated?.Invoke(SimulationEventPayload.StructureAttacked(
                                request.SourceId,
                                SimulationEntityId.EncodeTower(tower.TowerId),
                                tower.SettlementId));
                }
            }
        }

        // A god-mode player hit by another god-mode player has regeneration suppressed.
        if (target is PlayerState p && p.GodModeActive && ResolveDamageSourceEntity(request) is PlayerState attackerPlayer && attackerPlayer.GodModeActive && attackerPlayer != p)
        {
            // Suppression lasts four seconds of ticks from the current tick and applies only
            // between two different god-mode players.
            p.GodRegenSuppressedUntilTick = _context.CurrentTick + SimulationTiming.SecondsToTicks(4f);
        }

        // Hit reactions need both the victim pose clock and the N-1 source sample.
        // Capture them only for hits that survived checkers/protection.
        if (target is AIAgentState hitAgent)
        {
            // Perception records the source's live position, marked as not seen, when it can be
            // found in the victim's arena.
            hitAgent.LastInteractionTick = _context.CurrentTick;
            if (_context.TryGetLiveEntityPosition(request.SourceId, out var sourcePosition, hitAgent.ArenaIndex))
                hitAgent.Perception.Record(request.SourceId, sourcePosition, _context.CurrentTick, seen: false);
            RecordImpactAttribution(hitAgent, request);
        }
        // Resolved again from the request, so a creature source that has since vanished gets no
        // interaction stamp and no squad credit.
        AIAgentState? sourceAi = ResolveDamageSourceEntity(request) as AIAgentState;
        if (sourceAi is not null)
            sourceAi.LastInteractionTick = _context.CurrentTick;

        // Credit the owning player's squad when one of its minions deals damage
        if (sourceAi is not null && sourceAi.OwnerPlayerId > 0)
        {
            // Squad credit requires a live owner, positive damage and a source other than the
            // target itself.
            var owner = _context.GetPlayerIfExists(sourceAi.OwnerPlayerId);
            if (owner != null && damage > 0 && request.SourceId != request.TargetId)
            {
                owner.PlayerSquads.RecordContribution(sourceAi, damage, 0f);
            }
        }

        // DamageDealt, DamageResolved and the payload all report the post-hit death state, read
        // before CheckDeaths runs.
        DamageDealt?.Invoke(request.TargetId, request.SourceId, damage, isCrit);
        DamageResolved?.Invoke(new ResolvedDamageEvent(
            request, damage, isCrit, target.Vitals.IsDead));

        var eventPayload = SimulationEventPayload.DamageDealt(
            request.SourceId, request.TargetId, damage, isCrit, target.Vitals.IsDead,
            request.DamageType, request.ImpactProfile);
        SimulationEventGenerated?.Invoke(eventPayload);

        // Provocation is recorded for positive damage between different ids. The provoked party is
        // the target player, or the owner of a minion target.
        if (damage > 0f && request.SourceId != request.TargetId)
        {
            if (_context.GetPlayerIfExists(request.TargetId) is PlayerState attackedPlayer)
            {
                attackedPlayer.LastAttackerId = request.SourceId;
                attackedPlayer.LastAttackedTick = _context.CurrentTick;
            }
            // A player under the target id comes first. Otherwise a minion target's owner is used.
            PlayerState? provoked = _context.GetPlayerIfExists(request.TargetId)
                ?? (target is AIAgentState victimAi
                    && DiplomacyResolver.TryResolveMinionOwner(_context, victimAi, out PlayerState? victimOwner)
                        ? victimOwner : null);
            if (provoked is not null)
            {
                // Player attackers are recorded directly. For a minion attacker owned by a
                // different player, both the minion and its owner are recorded.
                if (request.SourceKind == DamageSourceKind.Player)
                    provoked.RecordProvoker(request.SourceId, _context.CurrentTick);
                else if (sourceAi is not null
                    && DiplomacyResolver.TryResolveMinionOwner(_context, sourceAi, out PlayerState? attackerOwner)
                    && attackerOwner.PlayerId != provoked.PlayerId)
                {
                    provoked.RecordProvoker(sourceAi.EntityId, _context.CurrentTick);
                    provoked.RecordProvoker(attackerOwner.PlayerId, _context.CurrentTick);
                }
            }
        }

        // Apply Life Steal
        if (request.CanLifeSteal)
            ApplyLifeSteal(request.SourceId, damage);
    }

    /// <summary>
    /// Stores the impact profile and a unit horizontal direction pointing from the source toward
    /// the victim for hit reactions.
    /// </summary>
    private void RecordImpactAttribution(AIAgentState victim, DamageRequest damage)
    {
        victim.LastDamageImpactProfile = damage.ImpactProfile;
        float dirX = 0f;
        float dirZ = 0f;
        if (TryResolveSourceHorizontalPosition(damage, out float sourceX, out float sourceZ))
        {
            // The raw offset is normalised below. It stays zero when the source position is
            // unknown.
            dirX = victim.X - sourceX;
            dirZ = victim.Z - sourceZ;
        }

        // When source and hit match, or the source has left the world, preserve a valid
        // direction for the animation controller instead of carrying stale input.
        float length = MathF.Sqrt(dirX * dirX + dirZ * dirZ);
        // A near-zero offset, from a coincident or missing source, is replaced with an angle
        // derived from the entity id, so the same victim always gets the same direction.
        if (length < 0.0001f)
        {
            // The hashed id is reduced to one of 3600 steps, and each step times the factor gives
            // radians that together cover about one full turn.
            float angle = (uint)(victim.EntityId * unchecked((int)0x9E3779B1)) % 3600 * 0.0017453294f;
            dirX = MathF.Cos(angle);
            dirZ = MathF.Sin(angle);
            length = 1f;
        }
        // Both components are divided by the length, which is 1 after the fallback.
        victim.LastDamageImpactDirectionX = dirX / length;
        victim.LastDamageImpactDirectionZ = dirZ / length;
    }

    /// <summary>
    /// Returns the source's horizontal coordinates by entity type. Players supply their X and Y
    /// fields. Returns false with zeros when the source resolves to nothing.
    /// </summary>
    private bool TryResolveSourceHorizontalPosition(DamageRequest damage, out float x, out float z)
    {
        ICombatEntity? source = ResolveDamageSourceEntity(damage);
        if (source is AIAgentState ai)
        {
            x = ai.X;
            z = ai.Z;
            return true;
        }
        if (source is PlayerState player)
        {
            x = player.X;
            z = player.Y;
            return true;
        }
        if (source is TowerState tower)
        {
            x = tower.Position.X;
            z = tower.Position.Z;
            return true;
        }
        x = 0f;
        z = 0f;
        return false;
    }

    /// <summary>
    /// Tower-encoded ids map to Tower. Otherwise the id must match exactly one of a player or an
    /// agent. A match on both or on neither yields Unspecified.
    /// </summary>
    private DamageSourceKind ResolveUnspecifiedSourceKind(int sourceId)
    {
        // Keep the historical port-qualified tower identifier distinct from the
        // mutually exclusive player-session and worldgen agent namespaces.
        if (SimulationEntityId.TryDecodeTower(sourceId, out _))
            return DamageSourceKind.Tower;
        bool player = _context.GetPlayerIfExists(sourceId) is not null;
        bool creature = _context.GetAgentIfExists(sourceId) is not null;
        return player == creature
            ? DamageSourceKind.Unspecified
            : creature ? DamageSourceKind.Creature : DamageSourceKind.Player;
    }

    /// <summary>
    /// Pinned requests return their session only while it is still the live player object.
    /// Otherwise the player is derived from the current source: the player itself, a minion's
    /// owner, or a tower's positive owner.
    /// </summary>
    private PlayerState? ResolveCreditPlayer(DamageRequest damage)
    {
        if (damage.RequiresPlayerSession)
        {
            var player = damage.ResponsiblePlayerSession;
            return player is not null && _context.GetPlayerIfExists(player.PlayerId) == player
                ? player : null;
        }
        if (damage.SourceKind == DamageSourceKind.Unspecified)
            return null;
        return ResolveDamageSourceEntity(damage) switch
        {
            PlayerState player => player,
            AIAgentState minion when DiplomacyResolver.TryResolveMinionOwner(
                _context, minion, out var owner) => owner,
            TowerState tower when tower.OwnerPlayerId > 0 =>
                _context.GetPlayerIfExists(tower.OwnerPlayerId),
            _ => null
        };
    }

    /// <summary>
    /// Tower ids are decoded when encoded and used raw otherwise. For other kinds, a captured
    /// request never falls back to a generic lookup, so an uncaptured request is the only one that
    /// can match any combat entity by id.
    /// </summary>
    private ICombatEntity? ResolveDamageSourceEntity(DamageRequest damage) => damage.SourceKind switch
    {
        DamageSourceKind.Player => _context.GetPlayerIfExists(damage.SourceId),
        DamageSourceKind.Creature => _context.GetAgentIfExists(damage.SourceId),
        DamageSourceKind.Tower when SimulationEntityId.TryDecodeTower(damage.SourceId, out int towerId)
            => _context.GetTowerIfExists(towerId),
        DamageSourceKind.Tower => _context.GetTowerIfExists(damage.SourceId),
        _ => damage.SourceCaptured ? null
            : _context.TryGetCombatEntity(damage.SourceId, out ICombatEntity? cap) ? cap : null
    };

    /// <summary>
    /// Public access to source resolution for systems that need source-derived rates.
    /// </summary>
    public bool TryCaptureDamageInputs(DamageRequest request, out DamageEvaluationInputs inputs)
    {
        // Gives no inputs for a missing or dead target. An uncaptured Unspecified kind is guessed
        // first, as QueueDamage does, but no session or identity is captured.
        inputs = default;
        if (!_context.TryGetCombatEntity(request.TargetId, out ICombatEntity? target)
            || !target.IsAlive
            || target.Vitals.IsDead)
            return false;
        if (!request.SourceCaptured
            && request.SourceKind == DamageSourceKind.Unspecified)
            request = request with
            {
                SourceKind = ResolveUnspecifiedSourceKind(request.SourceId)
            };
        inputs = CaptureDamageInputs(request, target);
        return true;
    }

    /// <summary>
    /// Collects every multiplier for evaluation from the live source and target. A missing source
    /// evaluates with neutral stats and a multiplier of 1.
    /// </summary>
    private DamageEvaluationInputs CaptureDamageInputs(
        DamageRequest request,
        ICombatEntity target)
    {
        var sourceEntity = ResolveDamageSourceEntity(request);

        // The channel reduction is clamped to the range 0 to 0.95, so at least 5% passes through.
        // Example: a tuning of 0.6 gives a factor of 0.4.
        float channelMultiplier = target is PlayerState channelTarget
            && channelTarget.SupershockCharge.IsChanneling
                ? 1f - Math.Clamp(
                    channelTarget.SupershockCharge.Tuning.ChannelDamageReduction,
                    0f,
                    0.95f)
                : 1f;

        // Applies only to god-mode targets hit by something that is not itself a god-mode player.
        float godDamageRedux = target is PlayerState { GodModeActive: true }
            && sourceEntity is not PlayerState { GodModeActive: true }
                ? 0.33999997f
                : 1f;

        // The trait damage-dealt factor is folded into the request's output multiplier instead of
        // being passed as a separate input.
        var directedRequest = request with
        {
            SourceOutputMultiplier = request.SourceOutputMultiplier
                * TraitDamageDealt(sourceEntity, request.DamageType)
        };

        var sourceStats = sourceEntity?.CombatStats
            ?? CombatStatsComponent.Neutral;
        // Target damage taken combines status effects, with 1 for non-status entities, and the
        // creature trait factor. Support reduction comes from the ledger.
        return new DamageEvaluationInputs(
            directedRequest,
            sourceStats,
            target.CombatStats,
            ArmorHalfReductionConstant,
            ResolveStatusDamageDealtMultiplier(sourceEntity),
            ((target as IStatusEffectEntity)?.StatusEffects
                .GetDamageTakenMultiplier() ?? 1f)
            * TraitDamageReceived(target, _context.CurrentTick),
            channelMultiplier,
            godDamageRedux,
            _support.GetDamageReduction(target));
    }

    /// <summary>
    /// Queues the reflected amount back at the attacker, with source and target swapped. Crit,
    /// reflection and life steal are all disabled, so a reflection cannot bounce again.
    /// </summary>
    private void QueueReflection(
        DamageRequest request,
        ICombatEntity target,
        float? reflectedBaseDamage)
    {
        // A null amount means the evaluation produced no reflection.
        if (reflectedBaseDamage is not float damage)
            return;
        // The origin points at the first event in the chain. A reflection of a reflection-origin
        // request keeps the same origin id.
        QueueDamage(new DamageRequest(
            request.SourceId,
            request.TargetId,
            damage,
            (DamageType)99,
            DamageScalingMode.Mixed,
            CanCrit: false,
            CanReflect: false,
            CanLifeSteal: false,
            OriginEventId: request.OriginEventId > 0
                ? request.OriginEventId : request.EventId)
        {
            SourceKind = target switch
            {
                PlayerState => DamageSourceKind.Player,
                AIAgentState => DamageSourceKind.Creature,
                TowerState => DamageSourceKind.Tower,
                _ => DamageSourceKind.Unspecified
            }
        });
    }

    /// <summary>
    /// Both setters change static state shared by every instance.
    /// </summary>
    internal static void SetArmorHalfReductionConstant(float value) => ArmorHalfReductionConstant = value;

    internal static void SetPlungeSpeedDamageBonusMax(float value) => PlungeSpeedDamageBonusMax = value;

    /// <summary>
    /// t is clamped to the range 0 to 1. With the default maximum of 0.5, t = 0.4 gives 1.2, and
    /// any t of 1 or more gives 1.5.
    /// </summary>
    public static float ResolvePlungeSpeedDamageMultiplier(float t)
        => 1f + PlungeSpeedDamageBonusMax * System.Math.Clamp(t, 0f, 1f);

    /// <summary>
    /// Only players and agents carry status damage multipliers. Anything else gives 1.
    /// </summary>
    private static float ResolveStatusDamageDealtMultiplier(ICombatEntity? sourceEntity) => sourceEntity switch
    {
        PlayerState p => p.StatusEffects.GetDamageDealtMultiplier(),
        AIAgentState a => a.StatusEffects.GetDamageDealtMultiplier(),
        _ => 1f
    };

    /// <summary>
    /// Heals the source by a percentage of final damage. Example: 40 damage at 25 percent queues a
    /// 10-point self heal, which Update applies later in the same tick.
    /// </summary>
    private void ApplyLifeSteal(int sourceId, float damageDealt)
    {
        ICombatEntity? source = _context.TryGetCombatEntity(sourceId, out var e) ? e : null;
        if (source != null && source.CombatStats.LifeStealPercent > 0f)
        {
            float healAmount = damageDealt * (source.CombatStats.LifeStealPercent / 100f);
            QueueHealing(sourceId, sourceId, healAmount);
        }
    }

    /// <summary>
    /// Repeats the queue-time checks against live state: the pinned session, the same source object
    /// and the same living target. It also honours the automatic-support block before healing.
    /// </summary>
    private void ProcessHealing(HealEvent heal)
    {
        if (heal.RequiresPlayerSession)
        {
            var responsiblePlayer = heal.ResponsiblePlayerSession;
            if (responsiblePlayer is null
                || _context.GetPlayerIfExists(responsiblePlayer.PlayerId) != responsiblePlayer)
                return;
        }
        // Current identity remains responsible even when a queued restorative
        // effect credits a summoned creature rather than the player directly.
        if (heal.Source is not null)
        {
            // A throwaway request used only to resolve the source again under the captured kind.
            var credit = new DamageRequest(
                heal.TargetId, heal.SourceId, 0f, (DamageType)99,
                DamageScalingMode.Mixed)
                { SourceKind = heal.SourceKind };
            if (!ReferenceEquals(heal.Source, ResolveDamageSourceEntity(credit)))
                return;
        }
        // A target that was replaced, died or vanished since queuing gets nothing.
        if (!_context.TryGetCombatEntity(heal.TargetId, out ICombatEntity? target)
            || !ReferenceEquals(target, heal.Target)
            || !target.IsAlive || target.Vitals.IsDead)
            return;
        // An automatic healer stops from disconnect until the hard-friend status
        // is live again; an intentionally remote heal may cross while away.
        if (heal.AutomaticAreaSupport
            && heal.ResponsiblePlayerSession is PlayerState healer
            && _context.BlocksAutomaticPlayerSupport(healer, target))
            return;

        float healthBeforeHeal = target.Vitals.Health;
        // A non-finite multiplier falls back to 1, and a negative one becomes 0.
        float healMultiplier = float.IsFinite(heal.SourceOutputMultiplier)
            ? MathF.Max(0f, heal.SourceOutputMultiplier) : 1f;
        // The limb injury runtime performs the heal. The amount actually gained is measured
        // afterwards from the health difference.
        LimbInjuryRuntime.Heal(target, heal.Amount * healMultiplier);
        float healed = MathF.Max(0f, target.Vitals.Health - healthBeforeHeal);

        // Heals that restored nothing skip all credit and events.
        if (healed <= 0f) return;

        if (heal.Source is AIAgentState minion && minion.OwnerPlayerId > 0)
        {
            var owner = _context.GetPlayerIfExists(minion.OwnerPlayerId);
            owner?.PlayerSquads.RecordContribution(minion, 0f, healed);
        }

        // A player healer is credited in the support ledger only when the target is friendly to
        // them. Otherwise the heal is recorded without a healer.
        PlayerState? healerPlayer = heal.Source as PlayerState;
        if (healerPlayer is not null
            && !AreaSkillRuntime.IsFriendly(_context, healerPlayer, target))
            healerPlayer = null;
        _support.Heal(target, healerPlayer, healed);
        var eventPayload = SimulationEventPayload.EntityHealed(heal.SourceId, heal.TargetId, healed);
        SimulationEventGenerated?.Invoke(eventPayload);
    }

    /// <summary>
    /// Turns entities whose vitals are dead but which are still flagged alive into deaths. Flipping
    /// IsAlive makes each death fire once.
    /// </summary>
    private void CheckDeaths()
    {
        // Check players
        _context.ReadPlayers(_playerReadBuffer);
        foreach (var p in _playerReadBuffer)
        {
            if (p.Vitals.IsDead && p.IsAlive)
            {
                p.IsAlive = false;
                _support.Forget(p.EntityId);
                p.ClearInteractionContext();
                int lastAttackerId = p.LastDamageSourceId;
                // The recorded kind is used when its id matches the last damage source. Otherwise
                // the kind is guessed from the id.
                DamageSourceKind killerKind =
                    _lastPlayerDamageSources.Remove(p.PlayerId, out var lastSource)
                    && lastSource.SourceId == lastAttackerId
                        ? lastSource.Kind : ResolveUnspecifiedSourceKind(lastAttackerId);
                PlayerDied?.Invoke(p.PlayerId, lastAttackerId, killerKind);
                EntityDied?.Invoke(p.PlayerId, lastAttackerId);

                // Players are announced through the event bus and the payload event after both C#
                // events have fired.
                _context.EventBus.Publish(new EntityDiedEvent(p.PlayerId, _context.CurrentTick, lastAttackerId));
                var diedPayload = SimulationEventPayload.EntityDied(p.PlayerId, lastAttackerId);
                SimulationEventGenerated?.Invoke(diedPayload);
            }
        }

        // Check agents
        _context.ReadAgents(_agentReadBuffer);
        foreach (var a in _agentReadBuffer)
        {
            if (a.Vitals.IsDead && a.IsAlive)
            {
                // An escort that the cart scene downs is skipped while still flagged alive, so it
                // is examined again on the next scan.
                if (_context.LastCartScene?.TryDownEscort(a) ?? false) continue;
                a.IsAlive = false;
                _support.Forget(a.EntityId);
                _context.RegisterAgentDeath();
                int killerId = a.LastDamageSourceId;
                
                EntityDied?.Invoke(a.EntityId, killerId);

                // All eligible co-credits remain records. Combat handling deliberately
                // remains single-owner and maintains its original killer copy contract.
                int[] creditIds = a.PveParticipation?.Resolve(_context, a, _context.CurrentTick)
                                  ?? [];
                // Co-credit ids exclude the killer. PlayerCreditIds keeps the full resolved list,
                // which is empty when there is no participation record.
                _context.EventBus.Publish(new EntityDiedEvent(
                    a.EntityId, _context.CurrentTick, killerId,
                    creditIds.Where(id => id != killerId).ToArray())
                { PlayerCreditIds = creditIds });
                // The participation record is cleared after use, and the agent's path is dropped
                // when an AI system has been set.
                a.PveParticipation = null;
                _aiSystem?.ClearAgentPath(a.EntityId);
                
                var diedPayload = SimulationEventPayload.EntityDied(a.EntityId, killerId);
                SimulationEventGenerated?.Invoke(diedPayload);
            }
        }
    }

    /// <summary>
    /// Example: a chance of 0.25 crits when the roll is below 0.25. Chances outside 0 to 1 are
    /// clamped first.
    /// </summary>
    private static bool RollCritical(float critChance, DeterministicRandomStream criticalHitRng)
    {
        float critRoll = criticalHitRng.NextFloat();
        return critRoll < DeterministicMathPolicy.Clamp01(critChance);
    }

    /// <summary>
    /// Only direct hits can cut limbs: positive damage, no origin event, not piercing or
    /// detonation, no source skill. The source and target must both have limb state, and the source
    /// must be a player with an active weapon or a creature.
    /// </summary>
    private void TryCutLimb(DamageRequest request, ICombatEntity target, float damage)
    {
        if (damage <= 0 || request.OriginEventId != 0
            || request.ImpactProfile is DamageImpactProfile.Piercing or DamageImpactProfile.Detonation
            || request.SourceSkillId != 0)
            return;
        var source = ResolveDamageSourceEntity(request);
        var sourceLimbs = source == null ? null : LimbInjuryRuntime.State(source);
        var targetLimbs = LimbInjuryRuntime.State(target);
        if (sourceLimbs is null || targetLimbs is null)
            return;
        CuttingProfile cutting;
        var tier = TraitTier.I;
        // The timed cutting bonus counts only before its expiry tick.
        float chanceBonus = sourceLimbs.CuttingBonusUntilTick > _context.CurrentTick
            ? sourceLimbs.CuttingBonus : 0f;
        int sequence;
        if (source is PlayerState player)
        {
            if (!PlayerMeleeLoadout.TryResolveActiveWeapon(
                    player, _context.ItemTemplates, out var weapon, out _))
                return;
            cutting = weapon.Cutting;
            sequence = player.AttackPhase.AttackSequence;
            // Equipment adds to the timed bonus; players always roll at TraitTier.I.
            chanceBonus += ResolveEquipmentCuttingBonus(player, _context.ItemTemplates);
        }
        else if (source is AIAgentState creature)
        {
            // Creatures roll at their strength tier. Players stay at tier I.
            cutting = creature.Cutting;
            tier = creature.Traits.Strength;
            sequence = creature.AttackPhase.AttackSequence;
        }
        else return;

        // A signed cast reference namespaces the authored swing independently of
        // autonomous cadence. The ordinary swing remains eligible to roll.
        if (request.SourceAttackSequence >= 0) sequence = request.SourceAttackSequence;

        // FirstCutRoll gates the roll per attack sequence and target, so one swing gets at most
        // one cut attempt per victim.
        if (!cutting.Eligible || !sourceLimbs.FirstCutRoll(
                sequence, target.EntityId, target is PlayerState))
            return;
        var targetAgent = target as AIAgentState;
        bool isRank = targetAgent is not null
            && CreatureTraitRules.HasRankBenefits(targetAgent.ArchetypeId);
        // Candidate limbs are the target class's body limbs minus those already missing. Rank
        // creatures also protect the arms their weapon needs.
        uint body = CuttingRules.BodyLimbs(targetAgent?.Class ?? default)
            & ~targetLimbs.MissingMask;
        if (isRank) body &= ~CuttingRules.RequiredArms(
            targetAgent!.EquippedWeaponType,
            targetAgent.Cutting.RequiresBothArms);
        // With no candidate limb left, no roll is made.
        if (body == 0) return;
        // The first draw decides whether a cut happens and the second draw picks which limb.
        var roll = _context.AuthoritativeRng.CreateScopedStream(
            0x0C0711B5u, sequence, request.SourceId, target.EntityId);
        if (roll.NextFloat() >= CuttingRules.Chance(
                cutting, chanceBonus, tier, isRank)) return;
        // Picks the index of a set bit. Example: 4 candidates and a draw of 0.6 give (int)2.4 = 2,
        // so the third set bit is cut. The Min guard keeps the index at 3 or below.
        int remaining = Math.Min(
            System.Numerics.BitOperations.PopCount(body) - 1,
            (int)(roll.NextFloat() * System.Numerics.BitOperations.PopCount(body)));
        // Scans bit positions from 0 to 16, skipping set bits until the chosen index is reached,
        // then cuts that one limb and returns.
        for (int i = 0; i < 17; i++) if ((body & 1 << i) != 0)
        {
            if (remaining-- > 0) continue;
            targetLimbs.Add(
                (BrileTec.Shared.Combat.LimbId)(byte)i,
                _context.CurrentTick, 50);
            // Health is clamped after a limb is lost. If that kills the target, the missing limbs
            // are saved into the death mask and the live state is cleared.
            LimbInjuryRuntime.ClampHealth(target);
            if (target.Vitals.IsDead)
            {
                targetLimbs.DeathMissingMask |= targetLimbs.MissingMask;
                targetLimbs.Clear(_context.CurrentTick);
            }
            else if (target is AIAgentState victim
                && !LimbInjuryRuntime.CanAttack(victim))
            {
                // A creature that can no longer attack is forced into the steady phase with melee
                // strikes suppressed and its bow frame cleared.
                var phase = victim.AttackPhase;
                phase.CurrentPhase = AttackPhase.Steady;
                phase.SuppressMeleeStrike = true;
                victim.AttackPhase = phase;
                victim.LastBowFrame = null;
            }
            else if (target is PlayerState victimPlayer
                && !PlayerMeleeLoadout.TryResolveActiveWeapon(
                    victimPlayer, _context.ItemTemplates, out _, out _))
            {
                // A player left without an active melee weapon is reset in the same way.
                var phase = victimPlayer.AttackPhase;
                phase.CurrentPhase = AttackPhase.Steady;
                phase.SuppressMeleeStrike = true;
                victimPlayer.AttackPhase = phase;
                victimPlayer.LastBowFrame = null;
            }
            return;
        }
    }

    /// <summary>Additive loadout bonus in percentage points.</summary>
    internal static float ResolveEquipmentCuttingBonus(
        PlayerState player,
        IItemTemplateProvider items)
    {
        // Sums the LimbCutChance stat of every equipped, usable item, scaled by 0.01. Example:
        // stats of 150 and 50 give 2.0.
        float bonus = 0f;
        var slots = player.EquipmentState.Slots;
        if (slots is null) return bonus;
        for (int i = 0; i < slots.Length; i++)
        {
            var instance = slots[i];
            if (!instance.IsEmpty
                && items.TryGet(instance.TemplateId, out var template)
                && LimbInjuryRuntime.CanUseItem(player, template, (BrileTec.Shared.UI.EquipmentSlot)i)
                && template.TryGetStatValue("LimbCutChance", out int chance))
                bonus += chance * 0.01f;
        }
        return bonus;
    }

    /// <summary>
    /// Handles trait side effects of a hit: a mana refund for creature casters, tracking for
    /// defence-tier III creatures, and a possible stun from strength-tier II or higher creatures.
    /// </summary>
    private void ApplyTraitHit(
        DamageRequest request,
        ICombatEntity target,
        float damage,
        bool critical)
    {
        // The refund runs before the early exit, because it has its own conditions.
        RefundCreatureMana(request, target, damage);
        if (damage <= 0 || request.ImpactProfile == DamageImpactProfile.Detonation || request.OriginEventId != 0)
            return;
        int tick = _context.CurrentTick;
        // Only a living defence-tier III creature tracks the ticks of recent hits.
        if (target is AIAgentState defender && defender.Traits.Defence == TraitTier.III && !defender.Vitals.IsDead)
        {
            var recent = defender.TraitState.RecentDamageTicks;
            // Hits older than two seconds are dropped before the current tick is added.
            while (recent.TryPeek(out int old) && tick - old > SimulationTiming.SecondsToTicks(2f))
                recent.Dequeue();
            recent.Enqueue(tick);
            // A reaction is flagged by one hit of at least 15% of max health, or by three hits
            // within the window while below half health.
            if (damage >= defender.Vitals.MaxHealth * 0.15f
                || (recent.Count >= 3 && defender.Vitals.Health < defender.Vitals.MaxHealth * 0.5f))
                defender.TraitState.DefensiveReactionPending = true;
        }
        // A stun attempt needs the status system, a living target and a creature source with
        // strength tier II or higher.
        if (_traitStatuses is null || target.Vitals.IsDead || ResolveDamageSourceEntity(request)
            is not AIAgentState strong || strong.Traits.Strength < TraitTier.II)
            return;
        var state = strong.TraitState;
        // Cast ids are bit-complemented into negative numbers, so they can never collide with
        // non-negative attack sequences.
        int rollId = request.SourceCastId > 0
            ? ~request.SourceCastId
            : request.SourceAttackSequence >= 0 ? request.SourceAttackSequence : strong.AttackPhase.AttackSequence;
        // Keeps the roll bookkeeping for this id alive at least until the attack's total duration
        // has passed, with a minimum of one tick.
        state.StrengthRolls.Retain(
            rollId, tick + Math.Max(1, strong.AttackPhase.TotalAttackDuration), tick);
        // Only the first hit of a roll id on a given target may attempt a stun.
        if (!state.StrengthRolls.First(
                rollId, target.EntityId, target is PlayerState, tick))
            return;
        // Targets that are neither players nor agents count as permanently immune.
        int immuneUntil = target switch
        {
            PlayerState p => p.StrengthStunImmuneUntilTick,
            AIAgentState a => a.StrengthStunImmuneUntilTick,
            _ => int.MaxValue
        };
        if (tick < immuneUntil)
            return;
        var stream = _context.AuthoritativeRng.CreateScopedStream(
            0x57524E47u, rollId, strong.EntityId, target.EntityId);
        // The stun chance is 20% on a crit and 10% otherwise.
        if (stream.NextFloat() >= (critical ? 0.20f : 0.10f))
            return;
        int duration = SimulationTiming.SecondsToTicks(critical ? 0.75f : 0.50f);
        if (!_traitStatuses.ApplyEffect(
                target.EntityId,
                strong.EntityId,
                StatusEffectType.Stun,
                duration,
                1f,
                tick))
            return;
        // Scans all eight status slots for the longest active stun, so immunity covers an existing
        // longer stun as well.
        int actualDuration = duration;
        if (target is IStatusEffectEntity statusTarget)
            for (int i = 0; i < 8; i++)
            {
                var effect = statusTarget.StatusEffects.GetEffect(i);
                if (effect.IsActive && effect.Type == StatusEffectType.Stun)
                    actualDuration = Math.Max(actualDuration, effect.RemainingTicks);
            }
        // Immunity ends two seconds after the stun. Example: at tick 100 with a 30-tick stun, and
        // if two seconds equal 120 ticks, immunity lasts until tick 250.
        int until = tick + actualDuration + SimulationTiming.SecondsToTicks(2f);
        if (target is PlayerState playerTarget)
            playerTarget.StrengthStunImmuneUntilTick = until;
        else if (target is AIAgentState creatureTarget)
            creatureTarget.StrengthStunImmuneUntilTick = until;
    }

    private void RefundCreatureMana(
        DamageRequest request,
        ICombatEntity target,
        float damage)
    {
        // A refund needs positive direct damage from a creature cast that has a pending refund
        // record with fewer than three targets. The target must be unfriendly and be either a
        // player or a rank creature.
        if (damage <= 0f || request.SourceCastId == 0
            || request.OriginEventId != 0
            || ResolveDamageSourceEntity(request) is not AIAgentState caster
            || caster.EnemySkills is null
            || !caster.EnemySkills.Refunds.TryGetValue(
                request.SourceCastId, out var pending)
            || pending.Targets.Count >= 3
            || AreaSkillRuntime.IsFriendly(_context, caster, target)
            || target is not PlayerState
                && (target is not AIAgentState defender
                    || !CreatureTraitRules.HasRankBenefits(defender.ArchetypeId)))
            return;
        // Keep the scope in a 64-bit integer; a 32-bit reinterpretation wraps negative.
        long key = ((long)(target is PlayerState ? 1 : 2) << 32)
                 | (uint)target.EntityId;
        // The key combines entity type and id, so each target earns at most one refund per cast.
        // Example: player 7 becomes 0x100000007.
        if (!pending.Targets.Add(key))
            return;
        // Each qualifying target returns 20% of the mana spent, capped at maximum mana.
        caster.TraitState.Mana = MathF.Min(
            caster.TraitState.MaximumMana,
            caster.TraitState.Mana + pending.Spent * 0.20f);
    }

    internal void SetTraitStatusSystem(StatusEffectSystem statuses)
        => _traitStatuses = statuses;

    /// <summary>
    /// Only creature targets change the factor. Defence tier, health ratio and injuries set the
    /// base, and an active guard multiplies it by one minus its reduction.
    /// </summary>
    private static float TraitDamageReceived(ICombatEntity target, int tick)
    {
        if (target is not AIAgentState defender)
            return 1f;
        float multiplier = CreatureTraitRules.DefenceDamageMultiplier(
            defender.Traits.Defence,
            defender.Vitals.Health,
            defender.Vitals.MaxHealth,
            defender.Injuries.Any);
        if (tick < defender.TraitState.GuardUntilTick)
            multiplier *= 1f - defender.TraitState.GuardReduction;
        return multiplier;
    }

    /// <summary>
    /// An injured player or creature deals 0.85 times damage. Creatures also scale non-physical
    /// damage by their magic tier.
    /// </summary>
    private static float TraitDamageDealt(ICombatEntity? source, DamageType type)
    {
        bool wounded = source switch
        {
            PlayerState p => p.Injuries.Any,
            AIAgentState a => a.Injuries.Any,
            _ => false
        };
        var result = wounded ? 0.85f : 1f;
        if (source is AIAgentState creature && type != DamageType.Physical)
            result *= CreatureTraitRules.MagicDamageMultiplier(creature.Traits.Magic);
        return result;
    }
}
