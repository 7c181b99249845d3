/*
 * Reduces an authoritative world state to one 64-bit FNV-1a fingerprint, so two copies of the
 * simulation can be compared by a single number. Compute starts with a schema-version byte. It
 * then feeds the accumulator a fixed sequence of tagged sections: serialized snapshot parts,
 * sorted per-player views, and per-agent blocks taken from the optional charter, tower and agent
 * lists. Each collection is sorted by a stable key before hashing, so the result does not depend
 * on list or dictionary enumeration order. Many agent blocks are written only when some agent
 * differs from its default state; otherwise those blocks add no bytes at all. Every helper shares
 * one accumulator, passed by ref, so the order of calls in Compute is part of the hash format.
 */
using System.Buffers;
using System.Text;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.Combat;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Snapshot;
using BrileTec.Shared.Contracts.Snapshot;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Hashing;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Settlement;

namespace BrileTec.Simulation.Core;

/// <summary>
/// Holds no state of its own; each Compute call builds a fresh accumulator, so one instance can be
/// reused across calls.
/// </summary>
public sealed class AuthoritativeStateHasher
{
    /// <summary>
    /// This byte goes into the hash before anything else, so changing it changes every hash this
    /// class produces.
    /// </summary>
    private const byte CanonicalHashSchemaVersion = 14;

    /// <summary>
    /// Passes an explicit null for towers. Overload resolution prefers this exact two-argument form
    /// over the next overload's optional parameters.
    /// </summary>
    public ulong Compute(
        WorldStateSnapshot snapshot,
        IReadOnlyList<SettlementCharter> settlementCharters)
        => Compute(snapshot, settlementCharters, towerProvenance: null);

    /// <summary>
    /// Supplies nulls for the missing lists and adds agents: null; a null list makes its sections
    /// contribute nothing.
    /// </summary>
    public ulong Compute(
        WorldStateSnapshot snapshot,
        IReadOnlyList<SettlementCharter>? settlementCharters = null,
        IReadOnlyList<TowerState>? towerProvenance = null)
        => Compute(snapshot, settlementCharters, towerProvenance, agents: null);

    /// <summary>
    /// Sections are appended in a fixed order with numeric tags. Tags 3–7 are written even when
    /// empty, while most later tags appear only when they have entries. Reordering any call or
    /// field changes the resulting hash.
    /// </summary>
    public ulong Compute(
        WorldStateSnapshot snapshot,
        IReadOnlyList<SettlementCharter>? settlementCharters,
        IReadOnlyList<TowerState>? towerProvenance,
        IReadOnlyList<AIAgentState>? agents)
    {
        // Only the snapshot is required; every other argument may be null.
        ArgumentNullException.ThrowIfNull(snapshot);

        // The canonical form feeds the world, NPC and pose sections. The other sections read the
        // raw snapshot and sort their own data below.
        var canonicalSnapshot = snapshot.ToHashCanonicalForm();
        var hash = new Fnv1a64Accumulator();
        hash.AddByte(CanonicalHashSchemaVersion);
        // The pooled array can be longer than the data, so only the first worldByteLength bytes
        // are hashed.
        var worldBytes = WorldStateSnapshotSerializer.ToPooledBytes(canonicalSnapshot, out var worldByteLength);
        // The span is fully consumed inside AddSection before the finally block hands the array
        // back to the pool, even if hashing throws.
        try { hash.AddSection(0, worldBytes.AsSpan(0, worldByteLength)); }
        finally { ArrayPool<byte>.Shared.Return(worldBytes); }
        // Sections 1 and 2 are always present, whatever their contents.
        hash.AddSection(1, StormLinkStateSectionSerializer.ToBytes(snapshot.StormLinkState));
        hash.AddSection(2, MeteorRainStateSectionSerializer.ToBytes(snapshot.MeteorRainState));
        // Paths are rebuilt in CastId order so that cast order inside the snapshot does not affect
        // the hash.
        hash.AddSection(24, BeamPathStateSectionSerializer.ToBytes(
            new BeamPathStateSnapshot(snapshot.BeamPathState.Paths.OrderBy(p => p.CastId).ToArray())));
        // With no birds, neither tag 25 nor a zero count is written.
        if (snapshot.Birds.Count > 0)
            hash.AddSection(25, BirdSectionSerializer.ToBytes(
                snapshot.Birds.OrderBy(b => b.EntityId).ToArray()));
        // These helpers write tags 3 through 7, plus tag 34 when there are journals; all of them
        // draw on the raw snapshot.
        AppendDialogs(ref hash, snapshot.DialogState);
        AppendPartyRosters(ref hash, snapshot.PartyRosters);
        AppendSettlementStates(ref hash, snapshot.SettlementStates);
        AppendTradeStates(ref hash, snapshot.TradeStates);
        AppendMarketState(ref hash, snapshot.MarketState);
        hash.AddSection(8, NpcStateSectionSerializer.ToBytes(canonicalSnapshot.Npcs));
        hash.AddSection(9, EntityPoseSnapshotSerializer.ToBytes(canonicalSnapshot.EntityPoses));
        AppendSettlementIncidents(ref hash, settlementCharters);
        AppendTowerMaterialProvenance(ref hash, towerProvenance);
        AppendEnemySkills(ref hash, agents);
        // The combat-trait section goes through a BinaryWriter, and the resulting bytes are then
        // length-prefixed under tag 22.
        if (agents is not null && agents.Count > 0)
        {
            using var stream = new MemoryStream();
            using var writer = new BinaryWriter(stream);
            foreach (var agent in agents.OrderBy(a => a.EntityId))
                CombatTraitHash.WriteAgent(writer, agent);
            // Flushing pushes any bytes still buffered in the writer into the stream before
            // ToArray copies them.
            writer.Flush();
            hash.AddSection(22, stream.ToArray());
        }
        AppendPveParticipation(ref hash, agents);

        // The loot plan and the NPC-conversation
        // ledger appear in hashes only
        // when they carry information beyond the fresh-agent baseline (no
        // planned drops / LootEmitted false, empty generation, empty receipt),
        // so every pre-existing golden snapshot stays byte-for-byte identical.
        var lootAgents = agents?.Where(a => a.LootPlanAssigned || a.RunRequested
            || a.RunEntrySpeedRatio != 1.2f)
            .OrderBy(a => a.EntityId).ToArray();
        // The filter compares RunEntrySpeedRatio exactly against 1.2f. An agent with no loot plan,
        // no run request and a ratio of exactly 1.2f is left out, whereas a ratio of 1.25f puts it
        // in.
        if (lootAgents is not null && lootAgents.Length > 0)
        {
            // A collection header is the tag byte followed by the four-byte entry count.
            hash.AddCollectionHeader(14, lootAgents.Length);
            foreach (var agent in lootAgents)
            {
                hash.AddInt32(agent.EntityId);
                hash.AddByte(agent.RunRequested ? (byte)1 : (byte)0);
                hash.AddSingle(agent.RunEntrySpeedRatio);
                hash.AddByte(agent.LootPlanAssigned ? (byte)1 : (byte)0);
                hash.AddByte(agent.LootEmitted ? (byte)1 : (byte)0);
                hash.AddInt32(agent.CarriedWeaponTemplateId);
                // Writing the drop count first keeps one agent's drops from being read as part of
                // the next agent's fields.
                hash.AddInt32(agent.PlannedLoot.Count);
                foreach (var drop in agent.PlannedLoot)
                {
                    hash.AddInt32(drop.TemplateId);
                    hash.AddInt32(drop.Quantity);
                    hash.AddByte((byte)drop.Style);
                }
            }
        }

        // An agent qualifies through either a nonzero generation or a non-empty receipt.
        var conversationAgents = agents?.Where(a => a.ConversationGeneration != 0
            || a.LastConversationReceipt.Length != 0)
            .OrderBy(a => a.EntityId).ToArray();
        if (conversationAgents is not null && conversationAgents.Length > 0)
        {
            hash.AddCollectionHeader(15, conversationAgents.Length);
            foreach (var agent in conversationAgents)
            {
                hash.AddInt32(agent.EntityId);
                // A null AgentKey is hashed as an empty string, so null and "" produce the same
                // bytes.
                hash.AddUtf8String(agent.AgentKey ?? "");
                hash.AddInt64(agent.ConversationGeneration);
                hash.AddUtf8String(agent.LastConversationReceipt);
            }
        }

        // Neutral spawn-area bookkeeping:
        // appears in hashes only for agents captured into a spawn area, so every
        // pre-existing golden snapshot stays byte-for-byte identical.
        var spawnAreaAgents = agents?.Where(a => !string.IsNullOrEmpty(a.NeutralSpawnAreaId))
            .OrderBy(a => a.EntityId).ToArray();
        // Agents whose NeutralSpawnAreaId is null or empty add no bytes to tag 16.
        if (spawnAreaAgents is not null && spawnAreaAgents.Length > 0)
        {
            hash.AddCollectionHeader(16, spawnAreaAgents.Length);
            foreach (var agent in spawnAreaAgents)
            {
                hash.AddInt32(agent.EntityId);
                hash.AddUtf8String(agent.NeutralSpawnAreaId);
            }
        }

        // Player-command tactical order (ai-player-command-hash-binding-1):
        // only command-governed units contribute bytes, so unordered and legacy
        // agents keep the original hash shape.
        var commandAgents = agents?.Where(a => a.TacticalOrderRevision != 0 || a.IsBattleUnit || a.BattleId != 0)
            .OrderBy(a => a.EntityId).ToArray();
        // An agent joins tag 17 if any one of a nonzero order revision, the battle-unit flag or a
        // nonzero BattleId is set.
        if (commandAgents is not null && commandAgents.Length > 0)
        {
            hash.AddCollectionHeader(17, commandAgents.Length);
            foreach (var agent in commandAgents)
            {
                hash.AddInt32(agent.EntityId);
                hash.AddInt32(agent.BattleId);
                hash.AddInt32(agent.OwnerPlayerId);
                hash.AddInt32(agent.TacticalOrderRevision);
                hash.AddByte(agent.IsBattleUnit ? (byte)1 : (byte)0);
                // The presence byte precedes the optional block, so "no order" and "order with
                // zero fields" hash differently.
                hash.AddByte(agent.TacticalOrder is not null ? (byte)1 : (byte)0);
                if (agent.TacticalOrder is { } order)
                {
                    // The order's own BattleId and Revision are hashed alongside the agent-level
                    // BattleId and TacticalOrderRevision written above, so a mismatch between the
                    // two shows up in the hash.
                    hash.AddInt32(order.Order.BattleId);
                    hash.AddInt32(order.Order.Revision);
                    hash.AddInt32(order.OwnerId);
                    hash.AddByte((byte)order.Order.Kind);
                    hash.AddByte((byte)order.Order.Strategy);
                    hash.AddSingle(order.Order.DestinationX);
                    hash.AddSingle(order.Order.DestinationZ);
                    hash.AddInt32(order.Order.TargetId);
                    hash.AddSingle(order.Anchor.X);
                    hash.AddSingle(order.Anchor.Y);
                    hash.AddByte((byte)order.Status);
                    hash.AddInt32(order.EvadeUntilTick);
                    hash.AddInt32(order.EvadeReadyTick);
                    hash.AddSingle(order.EvadeDestination.X);
                    hash.AddSingle(order.EvadeDestination.Y);
                    hash.AddInt32(order.TargetId);
                    hash.AddInt32(order.TargetChosenTick);
                }
            }
        }

        // Player squads: only player squad members
        // contribute bytes, so agents outside a player squad keep their existing
        // hash shape.
        var playerSquadAgents = agents?.Where(a => a.PlayerSquadId != 0)
            .OrderBy(a => a.EntityId).ToArray();
        // Agents with PlayerSquadId 0 add no bytes to tag 20.
        if (playerSquadAgents is not null && playerSquadAgents.Length > 0)
        {
            hash.AddCollectionHeader(20, playerSquadAgents.Length);
            foreach (var agent in playerSquadAgents)
            {
                hash.AddInt32(agent.EntityId);
                hash.AddInt32(agent.SquadRegistryOwnerId);
                hash.AddInt32(agent.PlayerSquadId);
                hash.AddInt32(agent.SquadFormationSlot);
                hash.AddSingle(agent.SquadFormationSpacing);
                hash.AddByte((byte)agent.SquadStance);
                hash.AddByte((byte)agent.SquadPositionMode);
                hash.AddSingle(agent.SquadHomeX);
                hash.AddSingle(agent.SquadHomeZ);
                hash.AddInt32(agent.SquadProtectTargetId);
                hash.AddByte((byte)agent.TempSquadStance);
                hash.AddInt32(agent.TempSquadStanceExpiryTick);
                hash.AddInt32(agent.SquadRegroupExpiryTick);
                // This is the same presence-flag pattern as the tactical order; the suspended
                // order's fields follow only when the flag is 1.
                hash.AddByte(agent.SuspendedSquadOrder is not null ? (byte)1 : (byte)0);
                // The field order here differs from the tactical-order block above. Each order is
                // fixed by its own block, and swapping two lines changes the hash.
                if (agent.SuspendedSquadOrder is { } suspendedOrder)
                {
                    hash.AddByte((byte)suspendedOrder.Order.Kind);
                    hash.AddInt32(suspendedOrder.Order.TargetId);
                    hash.AddSingle(suspendedOrder.Order.DestinationX);
                    hash.AddSingle(suspendedOrder.Order.DestinationZ);
                    hash.AddSingle(suspendedOrder.Anchor.X);
                    hash.AddSingle(suspendedOrder.Anchor.Y);
                    hash.AddInt32(suspendedOrder.OwnerId);
                    hash.AddInt32(suspendedOrder.Order.Revision);
                    hash.AddInt32(suspendedOrder.Order.BattleId);
                    hash.AddByte((byte)suspendedOrder.Order.Strategy);
                    hash.AddByte((byte)suspendedOrder.Status);
                    hash.AddInt32(suspendedOrder.EvadeUntilTick);
                    hash.AddInt32(suspendedOrder.EvadeReadyTick);
                    hash.AddSingle(suspendedOrder.EvadeDestination.X);
                    hash.AddSingle(suspendedOrder.EvadeDestination.Y);
                    hash.AddInt32(suspendedOrder.TargetId);
                    hash.AddInt32(suspendedOrder.TargetChosenTick);
                }
            }
        }

        // Perception (ai-squad-perception-investigation-plan-1): only agents that
        // ever observed or called (ObservedTick/LastAlertTick are sentinels by
        // default) contribute bytes, so unperceived agents keep the original shape.
        var perceivingAgents = agents?.Where(a => a.Perception.ObservedTick >= 0 || a.Perception.LastAlertTick >= 0)
            .OrderBy(a => a.EntityId).ToArray();
        // An agent qualifies when either tick is 0 or greater, because negative values mark
        // "never".
        if (perceivingAgents is not null && perceivingAgents.Length > 0)
        {
            hash.AddCollectionHeader(18, perceivingAgents.Length);
            foreach (var agent in perceivingAgents)
            {
                var perception = agent.Perception;
                hash.AddInt32(agent.EntityId);
                hash.AddByte((byte)perception.Awareness);
                hash.AddInt32(perception.TargetId);
                // All three position components are hashed, whereas the planar positions elsewhere
                // hash only X and Y.
                hash.AddSingle(perception.LastKnownPosition.X);
                hash.AddSingle(perception.LastKnownPosition.Y);
                hash.AddSingle(perception.LastKnownPosition.Z);
                hash.AddInt32(perception.ObservedTick);
                hash.AddInt32(perception.LastAlertTick);
            }
        }

        // Ballistic aim (ai-eogran-targeting-pitch-solver-1): a solved aim only,
        // so level-fire archers contribute no bytes.
        var aimingAgents = agents?.Where(a => a.BallisticAim.HasValue)
            .OrderBy(a => a.EntityId).ToArray();
        // Agents without a solved aim add no bytes to tag 19.
        if (aimingAgents is not null && aimingAgents.Length > 0)
        {
            hash.AddCollectionHeader(19, aimingAgents.Length);
            foreach (var agent in aimingAgents)
            {
                // The HasValue filter above guarantees that Value exists here.
                var aim = agent.BallisticAim!.Value;
                hash.AddInt32(agent.EntityId);
                hash.AddSingle(aim.X);
                hash.AddSingle(aim.Y);
                hash.AddSingle(aim.Z);
            }
        }

        // Status effects: only stacked (tiered) effects with time remaining contribute bytes.
        var activeEffectEntries = (snapshot.StatusEffectState ?? StatusEffectStateSnapshot.Empty)
            .Entries.SelectMany(entry => entry.Effects.Where(effect =>
                    effect.StackCount > 0 && effect.RemainingTicks > 0)
                .Select(effect => (entry.EntityId, effect)))
            .OrderBy(entry => entry.EntityId).ThenBy(entry => entry.effect.Type).ThenBy(entry => entry.effect.StackCount)
            .ToArray();
        // Effects are sorted by entity, then type, then stack count. Only type and stack count are
        // hashed, not RemainingTicks, so an effect with 5 ticks left and one with 4 ticks left
        // hash alike until the count reaches 0 and the effect drops out. A null StatusEffectState
        // is treated as empty.
        if (activeEffectEntries.Length > 0)
        {
            hash.AddCollectionHeader(21, activeEffectEntries.Length);
            foreach (var (entityId, effect) in activeEffectEntries)
            {
                hash.AddInt32(entityId);
                hash.AddByte(effect.Type);
                hash.AddByte(effect.StackCount);
            }
        }

        // Authored approach target (ai-enemy-search-destination-ownership-fix-1): only
        // agents following a required searchOrigin/patrol route contribute bytes, so
        // auto-approach agents keep the original hash shape.
        var authoredAgents = agents?.Where(a => a.AuthoredApproachTarget.HasValue)
            .OrderBy(a => a.EntityId).ToArray();
        // Only agents holding an authored approach target contribute to tag 23.
        if (authoredAgents is not null && authoredAgents.Length > 0)
        {
            hash.AddCollectionHeader(23, authoredAgents.Length);
            foreach (var agent in authoredAgents)
            {
                // The HasValue filter above guarantees that Value exists here.
                var authored = agent.AuthoredApproachTarget!.Value;
                hash.AddInt32(agent.EntityId);
                hash.AddInt32(agent.AuthoredApproachPlayerId);
                hash.AddSingle(authored.X);
                hash.AddSingle(authored.Y);
                hash.AddSingle(authored.Z);
                // The approach health is hashed along with the target point.
                hash.AddSingle(agent.AuthoredApproachHealth);
            }
        }

        // Squad positioning (ai-squad-formation-positioning-fsm-plan-5): only agents
        // that planned, approach a target or yield contribute bytes.
        var positioningAgents = agents?.Where(a => a.Positioning.LastPlanTick >= 0 || a.Positioning.ApproachTargetId != 0
                || a.Positioning.YieldOtherId != 0)
            .OrderBy(a => a.EntityId).ToArray();
        // An agent qualifies through a plan tick of 0 or more, or a nonzero approach-target or
        // yield-other id.
        if (positioningAgents is not null && positioningAgents.Length > 0)
        {
            // This block writes tag 26 with a fixed field sequence; adding or reordering fields
            // changes every hash in which this tag appears.
            hash.AddCollectionHeader(26, positioningAgents.Length);
            foreach (var agent in positioningAgents)
            {
                var positioning = agent.Positioning;
                hash.AddInt32(agent.EntityId);
                hash.AddSingle(positioning.Heading.X);
                hash.AddSingle(positioning.Heading.Y);
                hash.AddSingle(positioning.MovementAnchor.X);
                hash.AddSingle(positioning.MovementAnchor.Y);
                hash.AddInt32(positioning.MovementAnchorTick);
                hash.AddSingle(positioning.Center.X);
                hash.AddSingle(positioning.Center.Y);
                hash.AddByte((byte)positioning.Formation);
                hash.AddByte((byte)positioning.Role);
                hash.AddInt32(positioning.Slot);
                hash.AddInt32(positioning.Count);
                hash.AddInt32(positioning.LastPlanTick);
                hash.AddInt32(positioning.NarrowUntilTick);
                hash.AddInt32(positioning.YieldOtherId);
                hash.AddInt32(positioning.YieldUntilTick);
                hash.AddInt32(positioning.YieldWaitSinceTick);
                hash.AddSingle(positioning.YieldDirection.X);
                hash.AddSingle(positioning.YieldDirection.Y);
                hash.AddSingle(positioning.YieldSpeedScale);
                hash.AddInt32(positioning.ApproachTargetId);
                hash.AddInt32(positioning.ApproachSector);
                hash.AddInt32(positioning.ApproachUntilTick);
                hash.AddSingle(positioning.ApproachPosition.X);
                hash.AddSingle(positioning.ApproachPosition.Y);
                hash.AddByte((byte)positioning.Activity);
                hash.AddSingle(positioning.ApproachAnchor.X);
                hash.AddSingle(positioning.ApproachAnchor.Y);
                hash.AddByte(positioning.SlotBlocked ? (byte)1 : (byte)0);
                hash.AddSingle(positioning.SlotCandidate.X);
                hash.AddSingle(positioning.SlotCandidate.Y);
                hash.AddInt32(positioning.SlotCheckTick);
                // The column flag is the last positioning field hashed.
                hash.AddByte(positioning.SlotUsesColumn ? (byte)1 : (byte)0);
            }
        }

        // The final value depends on every byte appended above, in order.
        return hash.Value;
    }

    /// <summary>
    /// Writes tag 13 for agents holding participation data. Each agent contributes its contributor
    /// count, then each contributor's player id and tick in ascending player-id order; no other
    /// contributor data is hashed.
    /// </summary>
    private static void AppendPveParticipation(
        ref Fnv1a64Accumulator hash,
        IReadOnlyList<AIAgentState>? agents)
    {
        var participantAgents = agents?.Where(agent => agent.PveParticipation is not null)
            .OrderBy(agent => agent.EntityId).ToArray();
        // With no participants, not even a header is written.
        if (participantAgents is null || participantAgents.Length == 0) return;
        hash.AddCollectionHeader(13, participantAgents.Length);
        foreach (var agent in participantAgents)
        {
            hash.AddInt32(agent.EntityId);
            var contributions = agent.PveParticipation!.Contributors;
            // The count precedes the pairs so that one agent's list boundary is unambiguous.
            hash.AddInt32(contributions.Count);
            foreach (var (pid, c) in contributions.OrderBy(entry => entry.Key))
            {
                hash.AddInt32(pid);
                hash.AddInt32(c.Tick);
            }
        }
    }

    /// <summary>
    /// Writes tag 12 for agents with a skill state: the selection ordinal, cooldowns sorted by
    /// skill id, and an optional pending cast.
    /// </summary>
    private static void AppendEnemySkills(ref Fnv1a64Accumulator hash, IReadOnlyList<AIAgentState>? agents)
    {
        var agentsWithSkills = agents?.Where(a => a.EnemySkills is not null)
            .OrderBy(a => a.EntityId).ToArray();
        if (agentsWithSkills is null || agentsWithSkills.Length == 0)
            return;
        hash.AddCollectionHeader(12, agentsWithSkills.Length);
        foreach (var agent in agentsWithSkills)
        {
            var skills = agent.EnemySkills!;
            hash.AddInt32(agent.EntityId);
            hash.AddInt32(skills.SelectionOrdinal);
            hash.AddInt32(skills.CooldownUntilTicks.Count);
            // Sorting by skill id makes cooldown order independent of dictionary enumeration
            // order.
            foreach (var (skillId, until) in skills.CooldownUntilTicks.OrderBy(x => x.Key))
            {
                hash.AddInt32(skillId);
                hash.AddInt32(until);
            }

            var pending = skills.Pending;
            // A byte of 0 means no pending cast follows, and 1 means the full cast block follows.
            hash.AddByte(pending is null ? (byte)0 : (byte)1);
            if (pending is not null)
            {
                hash.AddInt32(pending.SkillId);
                hash.AddByte((byte)pending.EffectType);
                hash.AddInt32(pending.TeamId);
                hash.AddInt32(pending.ArenaIndex);
                hash.AddInt32(pending.TargetId);
                hash.AddSingle(pending.Target.X);
                hash.AddSingle(pending.Target.Y);
                hash.AddSingle(pending.Direction.X);
                hash.AddSingle(pending.Direction.Y);
                hash.AddInt32(pending.StartTick);
                hash.AddInt32(pending.HitTick);
                hash.AddInt32(pending.EndTick);
                hash.AddInt32(pending.Tuning.EffectiveRank);
                hash.AddSingle(pending.Tuning.Power);
                hash.AddSingle(pending.Tuning.Radius);
                hash.AddSingle(pending.Tuning.Range);
                hash.AddSingle(pending.Tuning.DurationSeconds);
                hash.AddSingle(pending.Tuning.CooldownSeconds);
                hash.AddSingle(pending.Tuning.EffectMagnitude);
                hash.AddSingle(pending.Tuning.DamageOutputMultiplier);
                hash.AddSingle(pending.Tuning.HealingOutputMultiplier);
                hash.AddSingle(pending.Tuning.EffectOutputMultiplier);
                hash.AddByte((byte)pending.DamageType);
                hash.AddByte((byte)pending.StatusEffect);
                hash.AddByte((byte)pending.StackMode);
                hash.AddInt32(pending.MaxStacks);
                hash.AddInt32(pending.StatusDurationTicks);
                hash.AddInt32(pending.PeriodicPulseCount);
                hash.AddInt32(pending.OriginalWindupTicks);
                hash.AddInt32(pending.OriginalStrikeTicks);
                hash.AddInt32(pending.OriginalRecoveryTicks);
                // The travel fields are appended only for Arrow casts, so other effect types hash
                // without them.
                if (pending.EffectType == SkillEffectType.Arrow)
                {
                    hash.AddSingle(pending.Origin.X);
                    hash.AddSingle(pending.Origin.Y);
                    hash.AddSingle(pending.TravelDistance);
                    hash.AddInt32(pending.TravelTicks);
                    hash.AddInt32(pending.RecoveryTicks);
                    hash.AddInt32(pending.MaximumTargets);
                    hash.AddSingle(pending.HealingMagicCoefficient);
                }

                // Executed is written last whether or not the Arrow block ran.
                hash.AddByte(pending.Executed ? (byte)1 : (byte)0);
            }
        }
    }

    /// <summary>
    /// Writes tag 11 with each tower's id and waived flag; a null or empty list adds nothing.
    /// </summary>
    private static void AppendTowerMaterialProvenance(ref Fnv1a64Accumulator hash, IReadOnlyList<TowerState>? towers)
    {
        if (towers is null || towers.Count == 0) return;
        // OrderBy is stable, so towers sharing an id keep their list order.
        var ordered = towers
            .OrderBy(tower => tower.TowerId)
            .ToArray();
        hash.AddCollectionHeader(11, ordered.Length);
        foreach (var tower in ordered)
        {
            hash.AddInt32(tower.TowerId);
            hash.AddByte(tower.MaterialsWaived ? (byte)1 : (byte)0);
        }
    }

    /// <summary>
    /// Flattens every charter's incidents into one tag-10 list ordered by settlement id and then by
    /// ordinal aggressor key.
    /// </summary>
    private static void AppendSettlementIncidents(
        ref Fnv1a64Accumulator hash,
        IReadOnlyList<SettlementCharter>? charters)
    {
        // A null list and a list with no incidents both leave the hash untouched.
        if (charters is null)
        {
            return;
        }

        // Pairing each incident with its settlement id before sorting removes any dependence on
        // the Incidents dictionary's enumeration order.
        var incidents = charters.SelectMany(charter => charter.Incidents.Values.Select(incident => (charter.SettlementId, incident)))
            .OrderBy(entry => entry.SettlementId)
            .ThenBy(entry => entry.incident.AggressorKey, StringComparer.Ordinal)
            .ToArray();
        if (incidents.Length == 0)
        {
            return;
        }

        // The header counts incidents across all charters, not the number of charters.
        hash.AddCollectionHeader(10, incidents.Length);
        foreach (var (settlementId, incident) in incidents)
        {
            hash.AddInt32(settlementId);
            hash.AddUtf8String(incident.AggressorKey);
            hash.AddInt64(incident.FirstHostileWorldTick);
            hash.AddInt64(incident.LastHostileWorldTick);
            hash.AddInt32(incident.HostileHits);
            hash.AddByte((byte)incident.Status);
            hash.AddInt64(incident.ResolvedWorldTick);
            hash.AddByte((byte)incident.Resolution);
        }
    }

    /// <summary>
    /// Tag 3 is always written, even with a count of 0. Journal tag 34 appears only when at least
    /// one journal has entries.
    /// </summary>
    private static void AppendDialogs(ref Fnv1a64Accumulator hash, DialogStateSnapshot state)
    {
        // A null state is treated as having no entries and no journals.
        var entries = (state?.Entries ?? Array.Empty<PlayerDialogEntry>())
            .OrderBy(entry => entry.PlayerId)
            .ThenBy(entry => entry.DecisionPointId)
            .ThenBy(entry => entry.DialogInstanceId)
            .Select(entry => entry with { Options = entry.Options.OrderBy(option => option.OptionId).ToArray() })
            .ToArray();
        hash.AddCollectionHeader(3, entries.Length);
        foreach (var entry in entries)
            hash.AddLengthPrefixed(DialogStateSectionSerializer.ToBytes(entry));
        // Journals without entries are dropped before the count is taken.
        var journals = (state?.Journals ?? Array.Empty<PlayerStoryJournal>())
            .Where(j => j.Entries.Count != 0).OrderBy(j => j.PlayerId).ToArray();
        // The header is skipped when the list is empty; the loop below then adds nothing either.
        if (journals.Length != 0) hash.AddCollectionHeader(34, journals.Length);
        foreach (var journal in journals)
            hash.AddLengthPrefixed(DialogueJournalSectionSerializer.ToBytes(null, journal with
            {
                Entries = journal.Entries.OrderBy(e => e.Order).ThenBy(e => e.Id).ToArray(),
            }));
    }

    /// <summary>
    /// Writes tag 4 with one length-prefixed roster per player id in ascending order; a null
    /// dictionary yields a header with count 0.
    /// </summary>
    private static void AppendPartyRosters(
        ref Fnv1a64Accumulator hash,
        IReadOnlyDictionary<int, PartyRosterView> rosters)
    {
        var rows = (rosters ?? new Dictionary<int, PartyRosterView>()).OrderBy(pair => pair.Key).ToArray();
        hash.AddCollectionHeader(4, rows.Length);
        foreach (var (playerId, roster) in rows)
        {
            // The with expression builds a sorted copy for hashing and leaves the caller's roster
            // record as it was.
            var ordered = roster with
            {
                Members = roster.Members.OrderBy(member => member.PlayerId).ToArray(),
                Invites = roster.Invites.OrderBy(invite => invite.PartyId)
                    .ThenBy(invite => invite.InviterName, StringComparer.Ordinal)
                    .ThenBy(invite => invite.ExpiresTick)
                    .ToArray()
            };
            hash.AddInt32(playerId);
            hash.AddLengthPrefixed(PartyRosterSectionSerializer.ToBytes(ordered));
        }
    }

    /// <summary>
    /// Writes tag 5 with each player's settlement view, sorting members ordinally by key, gates by
    /// structure id, and nearby settlements by id.
    /// </summary>
    private static void AppendSettlementStates(
        ref Fnv1a64Accumulator hash,
        IReadOnlyDictionary<int, SettlementStateView> settlements)
    {
        var rows = (settlements ?? new Dictionary<int, SettlementStateView>())
            .OrderBy(pair => pair.Key).ToArray();
        hash.AddCollectionHeader(5, rows.Length);
        foreach (var (playerId, settlement) in rows)
        {
            var ordered = settlement with
            {
                Members = settlement.Members.OrderBy(member => member.MemberKey, StringComparer.Ordinal).ToArray(),
                Gates = settlement.Gates.OrderBy(gate => gate.StructureId).ToArray(),
                NearbySettlements = settlement.NearbySettlements.OrderBy(nearby => nearby.SettlementId).ToArray()
            };
            hash.AddInt32(playerId);
            hash.AddLengthPrefixed(SettlementStateSectionSerializer.ToBytes(ordered));
        }
    }

    /// <summary>
    /// Writes tag 6 with each player's trade view after both offers have been canonicalized.
    /// </summary>
    private static void AppendTradeStates(
        ref Fnv1a64Accumulator hash,
        IReadOnlyDictionary<int, TradeStateView> trades)
    {
        var rows = (trades ?? new Dictionary<int, TradeStateView>()).OrderBy(pair => pair.Key).ToArray();
        hash.AddCollectionHeader(6, rows.Length);
        foreach (var (playerId, trade) in rows)
        {
            var ordered = trade with
            {
                MyOffer = CanonicalizeOffer(trade.MyOffer),
                PartnerOffer = CanonicalizeOffer(trade.PartnerOffer)
            };
            hash.AddInt32(playerId);
            hash.AddLengthPrefixed(TradeStateSectionSerializer.ToBytes(ordered));
        }
    }

    /// <summary>
    /// Items are sorted by template id and then by quantity; for example (5,2),(3,1),(5,1) becomes
    /// (3,1),(5,1),(5,2).
    /// </summary>
    private static TradeOfferView CanonicalizeOffer(TradeOfferView offer)
        => offer with
        {
            Items = offer.Items
                .OrderBy(item => item.TemplateId)
                .ThenBy(item => item.Quantity)
                .ToArray()
        };

    /// <summary>
    /// Tag 7 is written as a bare byte with no count, because the market is a single view rather
    /// than a collection.
    /// </summary>
    private static void AppendMarketState(ref Fnv1a64Accumulator hash, MarketStateView market)
    {
        hash.AddByte(7);
        // A null market is replaced by MarketStateView.Empty in both places, and its listings are
        // sorted by listing id.
        var ordered = (market ?? MarketStateView.Empty) with
        {
            Listings = (market ?? MarketStateView.Empty).Listings.OrderBy(listing => listing.ListingId).ToArray()
        };
        hash.AddLengthPrefixed(MarketStateSectionSerializer.ToBytes(ordered));
    }

    /// <summary>
    /// This is a mutable struct, so every helper takes it by ref; passing it by value would update
    /// a copy and lose the appended bytes.
    /// </summary>
    private struct Fnv1a64Accumulator
    {
        /// <summary>
        /// This is the standard FNV-1a 64-bit offset basis, which every hash starts from.
        /// </summary>
        private ulong _value = 14695981039346656037UL;

        /// <summary>
        /// The explicit constructor lets new Fnv1a64Accumulator() run the field initializer, while
        /// default(Fnv1a64Accumulator) would start at zero.
        /// </summary>
        public Fnv1a64Accumulator()
        {
        }

        public readonly ulong Value => _value;

        /// <summary>
        /// The header is a tag byte followed by a four-byte count.
        /// </summary>
        public void AddCollectionHeader(byte tag, int count)
        {
            AddByte(tag);
            AddInt32(count);
        }

        /// <summary>
        /// A section is a tag byte, a four-byte length and then the bytes themselves.
        /// </summary>
        public void AddSection(byte tag, ReadOnlySpan<byte> bytes)
        {
            AddByte(tag);
            AddLengthPrefixed(bytes);
        }

        /// <summary>
        /// The length prefix keeps neighbouring fields apart: "ab" followed by "c" hashes
        /// differently from "a" followed by "bc".
        /// </summary>
        public void AddLengthPrefixed(ReadOnlySpan<byte> bytes)
        {
            AddInt32(bytes.Length);
            _value = Fnv1a.AddBytes(_value, bytes);
        }

        public void AddInt32(int value)
        {
            // Each add folds the value into the running state through the shared Fnv1a helpers.
            _value = Fnv1a.AddInt32(_value, value);
        }

        public void AddSingle(float value)
        {
            _value = Fnv1a.AddSingle(_value, value);
        }

        public void AddInt64(long value)
        {
            _value = Fnv1a.AddInt64(_value, value);
        }

        public void AddUtf8String(string value)
        {
            // Null is treated as empty. The prefix counts UTF-8 bytes rather than characters, so
            // "é" is hashed with length 2.
            AddLengthPrefixed(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        public void AddByte(byte value)
        {
            _value = Fnv1a.AddByte(_value, value);
        }
    }
}
