/*
 * Reduces a world snapshot plus optional settlement charters, tower list and AI agents to one
 * 64-bit FNV-1a digest that stays the same however the source collections happen to be ordered.
 * The Compute overloads funnel into the four-argument form. That form builds a re-sorted copy of
 * the snapshot, serializes it and other state into tagged sections, then appends more tagged
 * collections in a fixed sequence. Every helper takes the same accumulator struct by ref so that
 * all bytes land in one running hash. Changing the order of any append, a tag or a field changes
 * every digest.
 */
using System.Buffers.Binary;
using static System.BitConverter;
using System.Linq;
using System.Text;
using BrileTec.Shared.Events;
using BrileTec.Shared.GameData;
using BrileTec.Shared.Navigation;
using BrileTec.Shared.Networking;
using BrileTec.Shared.Settlement;
using BrileTec.Simulation.Building;
using BrileTec.Simulation.AI;
using BrileTec.Simulation.Settlement;
using BrileTec.Simulation.Snapshot;

namespace BrileTec.Simulation.Core;

public sealed class AuthoritativeStateHasher
{
    // v4 appends the enemy skill execution envelope to the existing v3 payload.
    private const byte CanonicalHashSchemaVersion = 4;

    public ulong Compute(WorldStateSnapshot snapshot, IReadOnlyList<SettlementCharter> settlementCharters)
    {
        // Passes no tower provenance, so section 11 is left out exactly as when null is passed.
        return Compute(snapshot, settlementCharters, towerProvenance: null);
    }

    public ulong Compute(
        WorldStateSnapshot snapshot,
        IReadOnlyList<SettlementCharter>? settlementCharters = null,
        IReadOnlyList<TowerState>? towerProvenance = null)
    {
        // Passes no agents, so the enemy-skill and participation sections (12 and 13) are left
        // out.
        return Compute(snapshot, settlementCharters, towerProvenance, agents: null);
    }

    public ulong Compute(
        WorldStateSnapshot snapshot,
        IReadOnlyList<SettlementCharter>? settlementCharters,
        IReadOnlyList<TowerState>? towerProvenance,
        IReadOnlyList<AIAgentState>? agents)
    {
        // Digests must reflect authored state, not transient dictionary or concurrent-bag order.
        ArgumentNullException.ThrowIfNull(snapshot);

        // Poses and NPCs are sorted once, and the same arrays feed both the fingerprint copy and
        // sections 8 and 9, so both see one order.
        var orderedEntityPoses = snapshot.EntityPoses
            .OrderBy(item => item.EntityType)
            .ThenBy(item => item.EntityId)
            .ToArray();
        var orderedNpcs = snapshot.Npcs
            .OrderBy(item => item.NpcId)
            .ToArray();
        // A copy of the snapshot in which each id-keyed array is sorted by its id. An empty
        // dictionary, empty event, impact and removal arrays, and nulls in the trailing arguments
        // replace those inputs, so none of them affect section 0.
        var snapshotFingerprint = new WorldStateSnapshot(
            snapshot.Tick,
            snapshot.Players.OrderBy(item => item.PlayerId).ToArray(),
            snapshot.Towers.OrderBy(item => item.TowerId).ToArray(),
            snapshot.Agents.OrderBy(item => item.EntityId).ToArray(),
            snapshot.Projectiles.OrderBy(item => item.ProjectileId).ToArray(),
            snapshot.ArenaLayout,
            snapshot.GridSnapshot,
            new Dictionary<int, System.Numerics.Vector3[]>(),
            snapshot.Wave,
            Array.Empty<GameMessageEvent>(),
            null,
            snapshot.MultiArena,
            snapshot.ArenaGridSnapshots.OrderBy(item => item.ArenaId).ThenBy(item => item.Version).ToArray(),
            orderedEntityPoses,
            snapshot.PlayerUiState,
            snapshot.TowerDebris.OrderBy(item => item.DebrisId).ToArray(),
            orderedNpcs,
            snapshot.QuestState,
            snapshot.ShopState,
            snapshot.CraftingState,
            snapshot.WorldPickups.OrderBy(item => item.PickupId).ToArray(),
            snapshot.PlayerResourceState,
            snapshot.StatusEffectState,
            snapshot.GoldDrops.OrderBy(item => item.GoldDropId).ToArray(),
            snapshot.LootContainers.OrderBy(item => item.ContainerId).ToArray(),
            snapshot.BuildEnvironment,
            snapshot.ArenaConfigApproval,
            snapshot.HasBuildEnvironmentPayload,
            snapshot.SkillCastState,
            Array.Empty<ProjectileImpactSnapshot>(),
            snapshot.DialogState,
            Array.Empty<WorldObjectRemovalSnapshot>(),
            null,
            null,
            null,
            null,
            null,
            null);

        // The accumulator is a mutable struct. It is passed by ref below because passing it by
        // value would throw away each helper's additions.
        var hash = new Fnv1a64Accumulator();
        // The schema byte goes in first, so bumping the constant changes every digest even for
        // identical state.
        hash.AddByte(CanonicalHashSchemaVersion);

        // Each section writes its tag, then its byte length, then its bytes. Fixed tags 0 to 9
        // keep sections apart even when one serializes to zero bytes.
        hash.AddSection(0, WorldStateSnapshotSerializer.ToBytes(snapshotFingerprint));
        hash.AddSection(1, StormLinkStateSectionSerializer.ToBytes(snapshot.StormLinkState));
        hash.AddSection(2, MeteorRainStateSectionSerializer.ToBytes(snapshot.MeteorRainState));

        // Dialogs, rosters, settlements and trades always write a tag and a count, even when the
        // count is 0. The market always writes tag 7.
        AppendDialogs(ref hash, snapshot.DialogState);
        AppendPartyRosters(ref hash, snapshot.PartyRosters);
        AppendSettlementStates(ref hash, snapshot.SettlementStates);
        AppendTradeStates(ref hash, snapshot.TradeStates);
        AppendMarketState(ref hash, snapshot.MarketState);

        hash.AddSection(8, NpcStateSectionSerializer.ToBytes(orderedNpcs));
        hash.AddSection(9, EntityPoseSnapshotSerializer.ToBytes(orderedEntityPoses));
        // Sections 10 to 13 write nothing at all when their input is null or yields no entries. A
        // missing input therefore hashes the same as an empty one.
        AppendSettlementIncidents(ref hash, settlementCharters);
        AppendTowerMaterialProvenance(ref hash, towerProvenance);
        AppendEnemySkills(ref hash, agents);
        AppendPveParticipation(ref hash, agents);

        return hash.Value;
    }

    private static void AppendPveParticipation(ref Fnv1a64Accumulator hash, IReadOnlyList<AIAgentState>? agents)
    {
        // A null agent list yields null here. Agents without participation data are dropped before
        // sorting by entity id.
        var participation = agents?
            .Where(agent => agent.PveParticipation is not null)
            .OrderBy(agent => agent.EntityId)
            .ToArray();
        if (participation is null || participation.Length == 0)
        {
            return;
        }

        hash.AddCollectionHeader(13, participation.Length);
        foreach (var agent in participation)
        {
            hash.AddInt32(agent.EntityId);
            var contributors = agent.PveParticipation!.Contributors;
            // The contributor count is written before the pairs, so one agent's entries cannot run
            // into the next agent's id.
            hash.AddInt32(contributors.Count);
            // Contributors are sorted by key. Only the key and the entry's tick are hashed, and
            // any other data in the entry does not affect the digest.
            foreach (var entry in contributors.OrderBy(entry => entry.Key))
            {
                hash.AddInt32(entry.Key);
                hash.AddInt32(entry.Value.Tick);
            }
        }
    }

    private static void AppendEnemySkills(ref Fnv1a64Accumulator hash, IReadOnlyList<AIAgentState>? agents)
    {
        // v4: per-enemy cooldowns and the pending cast, if any.
        var skillBearers = agents?
            .Where(a => a.EnemySkills is not null)
            .OrderBy(a => a.EntityId)
            .ToArray();
        // With no skill-bearing agents, section 12 is skipped entirely rather than written with a
        // count of 0.
        if (skillBearers is null || skillBearers.Length == 0) return;
        hash.AddCollectionHeader(12, skillBearers.Length);
        foreach (var agent in skillBearers)
        {
            var skills = agent.EnemySkills!;
            hash.AddInt32(agent.EntityId);
            hash.AddInt32(skills.SelectionOrdinal);
            hash.AddInt32(skills.CooldownUntilTicks.Count);
            // Cooldowns are written as key and tick-value pairs sorted by key. For example, the
            // entries {7:120, 3:90} are hashed as 3, 90, 7, 120.
            foreach (var cooldown in skills.CooldownUntilTicks.OrderBy(x => x.Key))
            {
                hash.AddInt32(cooldown.Key);
                hash.AddInt32(cooldown.Value);
            }
            // This presence byte separates "no pending cast" from a cast whose fields are all
            // zero.
            hash.AddByte(skills.Pending is not null ? (byte)1 : (byte)0);
            if (skills.Pending is not null)
            {
                var cast = skills.Pending;
                hash.AddInt32(cast.SkillId);
                hash.AddByte((byte)cast.EffectType);
                hash.AddInt32(cast.TeamId);
                hash.AddInt32(cast.ArenaIndex);
                hash.AddInt32(cast.TargetId);
                // Floats are hashed by their raw bit pattern, so 0.0 and -0.0 give different
                // digests.
                hash.AddSingle(cast.Target.X);
                hash.AddSingle(cast.Target.Y);
                hash.AddSingle(cast.Direction.X);
                hash.AddSingle(cast.Direction.Y);
                hash.AddInt32(cast.StartTick);
                hash.AddInt32(cast.HitTick);
                hash.AddInt32(cast.EndTick);
                hash.AddInt32(cast.Tuning.EffectiveRank);
                hash.AddSingle(cast.Tuning.Power);
                hash.AddSingle(cast.Tuning.Radius);
                hash.AddSingle(cast.Tuning.Range);
                hash.AddSingle(cast.Tuning.DurationSeconds);
                hash.AddSingle(cast.Tuning.CooldownSeconds);
                hash.AddSingle(cast.Tuning.EffectMagnitude);
                hash.AddSingle(cast.Tuning.DamageOutputMultiplier);
                hash.AddSingle(cast.Tuning.HealingOutputMultiplier);
                hash.AddSingle(cast.Tuning.EffectOutputMultiplier);
                hash.AddByte((byte)cast.DamageType);
                hash.AddByte((byte)cast.StatusEffect);
                hash.AddByte((byte)cast.StackMode);
                hash.AddInt32(cast.MaxStacks);
                hash.AddInt32(cast.StatusDurationTicks);
                hash.AddInt32(cast.PeriodicPulseCount);
                hash.AddInt32(cast.OriginalWindupTicks);
                hash.AddInt32(cast.OriginalStrikeTicks);
                hash.AddInt32(cast.OriginalRecoveryTicks);
                // Origin and travel fields are hashed only for linear shots. For other effect
                // types, their values never reach the hash.
                if (cast.EffectType == SkillEffectType.LinearShot)
                {
                    hash.AddSingle(cast.Origin.X);
                    hash.AddSingle(cast.Origin.Y);
                    hash.AddSingle(cast.TravelDistance);
                    hash.AddInt32(cast.TravelTicks);
                    hash.AddInt32(cast.RecoveryTicks);
                }
                // The executed flag is written last, after any linear-shot fields, for every
                // pending cast.
                hash.AddByte(cast.Executed ? (byte)1 : (byte)0);
            }
        }
    }

    private static void AppendTowerMaterialProvenance(ref Fnv1a64Accumulator hash, IReadOnlyList<TowerState>? towers)
    {
        if (towers is null || towers.Count == 0)
        {
            return;
        }

        // Towers are sorted by id, and only the id and the materials-waived flag are hashed. A
        // list of one waived tower 5 adds tag 11, count 1, 5 and byte 1.
        var ordered = towers.OrderBy(tower => tower.TowerId).ToArray();
        hash.AddCollectionHeader(11, ordered.Length);
        foreach (var tower in ordered)
        {
            hash.AddInt32(tower.TowerId);
            hash.AddByte(tower.MaterialsWaived ? (byte)1 : (byte)0);
        }
    }

    private static void AppendSettlementIncidents(
        ref Fnv1a64Accumulator hash,
        IReadOnlyList<SettlementCharter>? charters)
    {
        // A null charter list is skipped here. Non-null charters with no incidents are skipped
        // after flattening.
        if (charters is null)
        {
            return;
        }

        // Incidents from all charters are flattened into one list, then ordered by settlement id
        // and then by aggressor key using ordinal comparison. This keeps the result independent of
        // culture settings.
        var incidents = charters
            .SelectMany(charter => charter.Incidents.Values.Select(incident => (charter.SettlementId, incident)))
            .OrderBy(entry => entry.SettlementId)
            .ThenBy(entry => entry.incident.AggressorKey, StringComparer.Ordinal)
            .ToArray();
        if (incidents.Length == 0)
        {
            return;
        }

        hash.AddCollectionHeader(10, incidents.Length);
        foreach (var (settlementId, incident) in incidents)
        {
            hash.AddInt32(settlementId);
            // The key is written as its UTF-8 length followed by its bytes. A null key is hashed
            // the same as an empty one.
            hash.AddUtf8String(incident.AggressorKey);
            hash.AddInt64(incident.FirstHostileWorldTick);
            hash.AddInt64(incident.LastHostileWorldTick);
            hash.AddInt32(incident.HostileHits);
            hash.AddByte((byte)incident.Status);
            hash.AddInt64(incident.ResolvedWorldTick);
            hash.AddByte((byte)incident.Resolution);
        }
    }

    private static void AppendDialogs(ref Fnv1a64Accumulator hash, DialogStateSnapshot? state)
    {
        // A null dialog state counts as zero entries. Entries are sorted by player, decision point
        // and instance. Each entry's options are sorted by option id inside a with-copy, so the
        // snapshot's own entries are not reordered.
        var entries = (state?.Entries ?? Array.Empty<PlayerDialogEntry>())
            .OrderBy(entry => entry.PlayerId)
            .ThenBy(entry => entry.DecisionPointId)
            .ThenBy(entry => entry.DialogInstanceId)
            .Select(entry => entry with { Options = entry.Options.OrderBy(option => option.OptionId).ToArray() })
            .ToArray();

        hash.AddCollectionHeader(3, entries.Length);
        foreach (var entry in entries)
        {
            // Each entry's bytes are length-prefixed, so the boundaries between entries stay part
            // of the hash.
            hash.AddLengthPrefixed(DialogStateSectionSerializer.ToBytes(entry));
        }
    }

    private static void AppendPartyRosters(ref Fnv1a64Accumulator hash, IReadOnlyDictionary<int, PartyRosterView>? rosters)
    {
        // A null roster map is hashed as an empty one, giving tag 4 and count 0.
        var ordered = (rosters ?? new Dictionary<int, PartyRosterView>())
            .OrderBy(pair => pair.Key)
            .ToArray();

        hash.AddCollectionHeader(4, ordered.Length);
        foreach (var (ownerId, roster) in ordered)
        {
            // Members and invites are re-sorted inside a copy before serializing. Invites are
            // ordered by party, then inviter name using ordinal comparison, then expiry tick.
            var orderedRoster = roster with
            {
                Members = roster.Members.OrderBy(member => member.PlayerId).ToArray(),
                Invites = roster.Invites
                    .OrderBy(invite => invite.PartyId)
                    .ThenBy(invite => invite.InviterName, StringComparer.Ordinal)
                    .ThenBy(invite => invite.ExpiresTick)
                    .ToArray()
            };

            hash.AddInt32(ownerId);
            hash.AddLengthPrefixed(PartyRosterSectionSerializer.ToBytes(orderedRoster));
        }
    }

    private static void AppendSettlementStates(ref Fnv1a64Accumulator hash, IReadOnlyDictionary<int, SettlementStateView>? settlements)
    {
        // Settlement views are ordered by player key. Inside each view, members are sorted by key,
        // gates by structure and nearby settlements by id.
        var ordered = (settlements ?? new Dictionary<int, SettlementStateView>())
            .OrderBy(pair => pair.Key)
            .ToArray();

        hash.AddCollectionHeader(5, ordered.Length);
        foreach (var (playerId, view) in ordered)
        {
            var orderedView = view with
            {
                Members = view.Members.OrderBy(member => member.MemberKey, StringComparer.Ordinal).ToArray(),
                Gates = view.Gates.OrderBy(gate => gate.StructureId).ToArray(),
                NearbySettlements = view.NearbySettlements.OrderBy(nearby => nearby.SettlementId).ToArray()
            };

            hash.AddInt32(playerId);
            hash.AddLengthPrefixed(SettlementStateSectionSerializer.ToBytes(orderedView));
        }
    }

    private static void AppendTradeStates(ref Fnv1a64Accumulator hash, IReadOnlyDictionary<int, TradeStateView>? trades)
    {
        var ordered = (trades ?? new Dictionary<int, TradeStateView>())
            .OrderBy(pair => pair.Key)
            .ToArray();

        hash.AddCollectionHeader(6, ordered.Length);
        foreach (var (playerId, view) in ordered)
        {
            // Both sides of the trade are canonicalized the same way before the view is
            // serialized.
            var orderedView = view with
            {
                MyOffer = CanonicalizeOffer(view.MyOffer),
                PartnerOffer = CanonicalizeOffer(view.PartnerOffer)
            };

            hash.AddInt32(playerId);
            hash.AddLengthPrefixed(TradeStateSectionSerializer.ToBytes(orderedView));
        }
    }

    /// <summary>
    /// Items are ordered by template id and then by quantity, so two offers listing the same items
    /// in a different order serialize identically.
    /// </summary>
    private static TradeOfferView CanonicalizeOffer(TradeOfferView offer)
        => offer with
        {
            Items = offer.Items
                .OrderBy(item => item.TemplateId)
                .ThenBy(item => item.Quantity)
                .ToArray()
        };

    private static void AppendMarketState(ref Fnv1a64Accumulator hash, MarketStateView? market)
    {
        // The market has no count. It is always present, with tag 7 followed by one
        // length-prefixed block.
        hash.AddByte(7);

        // Null falls back to MarketStateView.Empty, so a missing market and an empty one produce
        // the same bytes.
        var value = market ?? MarketStateView.Empty;
        var ordered = value with { Listings = value.Listings.OrderBy(listing => listing.ListingId).ToArray() };
        hash.AddLengthPrefixed(MarketStateSectionSerializer.ToBytes(ordered));
    }

    /// <summary>
    /// Standard 64-bit FNV-1a: for each byte, XOR it into the value and then multiply by the prime
    /// modulo 2^64. Multi-byte values are fed in little-endian order.
    /// </summary>
    private struct Fnv1a64Accumulator
    {
        private const ulong OffsetBasis = 14695981039346656037UL;
        private const ulong Prime = 1099511628211UL;

        private ulong _value;
        private bool _initialized;

        /// <summary>
        /// A default struct holds 0 and is not yet initialized. Until the first byte is added,
        /// Value reports the offset basis, which is the FNV-1a hash of no input.
        /// </summary>
        public readonly ulong Value => _initialized ? _value : OffsetBasis;

        public void AddCollectionHeader(byte tag, int count)
        {
            AddByte(tag);
            AddInt32(count);
        }

        /// <summary>
        /// Length prefixing keeps concatenation unambiguous. For example, [1,2] followed by [3]
        /// hashes differently from [1] followed by [2,3], because the prefixes are 2,1 versus 1,2.
        /// </summary>
        public void AddSection(byte tag, ReadOnlySpan<byte> bytes)
        {
            AddByte(tag);
            AddLengthPrefixed(bytes);
        }

        public void AddLengthPrefixed(ReadOnlySpan<byte> bytes)
        {
            AddInt32(bytes.Length);
            AddBytes(bytes);
        }

        public void AddInt32(int value)
        {
            // Writing through a fixed little-endian buffer makes the bytes independent of host
            // byte order. For example, 1 is fed as 01 00 00 00.
            Span<byte> buffer = stackalloc byte[sizeof(int)];
            BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
            AddBytes(buffer);
        }

        public void AddSingle(float value)
        {
            // The float is reinterpreted as its 32-bit pattern rather than converted numerically.
            // For example, 1.0f is fed as the integer 0x3F800000.
            AddInt32(SingleToInt32Bits(value));
        }

        public void AddInt64(long value)
        {
            Span<byte> buffer = stackalloc byte[sizeof(long)];
            BinaryPrimitives.WriteInt64LittleEndian(buffer, value);
            AddBytes(buffer);
        }

        public void AddUtf8String(string value)
        {
            // Null becomes the empty string, so both add only a zero length prefix.
            var bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            AddLengthPrefixed(bytes);
        }

        public void AddByte(byte value)
        {
            // Every entry point reaches AddByte or AddBytes, and both call this first. That way
            // the offset basis is in place before the first XOR.
            EnsureInitialized();
            _value ^= value;
            _value *= Prime;
        }

        private void AddBytes(ReadOnlySpan<byte> bytes)
        {
            EnsureInitialized();
            foreach (var value in bytes)
            {
                _value ^= value;
                _value *= Prime;
            }
        }

        /// <summary>
        /// Initialization is lazy because the struct is created with new(). That zeroes its fields,
        /// so a field initializer could not set the basis.
        /// </summary>
        private void EnsureInitialized()
        {
            if (_initialized)
            {
                return;
            }

            _value = OffsetBasis;
            _initialized = true;
        }
    }
}
