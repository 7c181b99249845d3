/*
 * Computes a 64-bit hash of authoritative simulation state. The full overload starts with the
 * AuthoritativeStateHasher result over the snapshot, settlement charters, towers and agents. It
 * then appends per-player fields, active status tiers and the state of many systems to one
 * in-memory binary stream, and hashes those bytes with FNV-1a 64. The other overloads forward
 * straight to the hasher and leave out the extra player and system state. The write order is part
 * of the hash, so reordering writes or changing a field's type changes the result for identical
 * state.
 */
using BrileTec.Simulation.Combat;
using BrileTec.Shared.Hashing;
using BrileTec.Simulation.Snapshot;

namespace BrileTec.Simulation.Core;

/// <summary>
/// 權威狀態雜湊服務。
/// 從模擬上下文中提取玩家與怪物狀態並計算雜湊。
/// </summary>
public sealed class StateHashService
{
    private readonly AuthoritativeStateHasher _hasher = new();

    public ulong Compute(
        WorldStateSnapshot snapshot,
        SimulationContext context,
        SimulationSystems systems)
    {
        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory);

        // The base hash goes in first as an 8-byte ulong, so the appended state extends that value
        // rather than replacing it.
        writer.Write(_hasher.Compute(
            snapshot,
            context.Settlements.GetChartersOrdered(),
            context.GetAllTowers(),
            context.GetAllAgents()));
        // Players are sorted by PlayerId so the bytes do not depend on the order the context
        // enumerates them in, and equal states produce equal hashes.
        foreach (var player in context.GetAllPlayers().OrderBy(player => player.PlayerId))
        {
            writer.Write(player.PlayerId);
            // The marker string and packed appearance are written only when appearance is set, so
            // an unset appearance adds no bytes; BinaryWriter writes each string as a length
            // prefix followed by its UTF-8 bytes.
            if (player.Appearance.IsSet)
            {
                writer.Write("player-appearance");
                writer.Write(player.Appearance.Pack());
            }
            writer.Write(player.DeviceCharge);
            writer.Write(player.DeviceRecoveryRemainingSeconds);
            CombatTraitHash.WriteInjuries(writer, player.Injuries, player.AttackPhase.AttackSequence);
            player.PlayerSquads.WriteState(writer);
            writer.Write(player.RunRequested);
            writer.Write(player.IsRunning);
            writer.Write(player.RunRearmRequired);
            writer.Write(player.RunAttackBraking);
            writer.Write(player.RunRampFactor);
            writer.Write(player.RunEntrySpeedRatio);
            writer.Write(player.PendingLocomotionActionUntilTick);
            // The tag byte (1 for a melee attack, 2 for a skill cast, 0 otherwise) keeps the two
            // payload layouts apart. Any other command type, or none, writes only the 0 tag and no
            // payload.
            switch (player.PendingLocomotionAction)
            {
                case Input.MeleeAttackCommand attack:
                    writer.Write((byte)1);
                    writer.Write(attack.DirectionX);
                    writer.Write(attack.DirectionZ);
                    writer.Write((byte)attack.StyleId);
                    writer.Write(attack.HasTarget);
                    writer.Write(attack.TargetX);
                    writer.Write(attack.TargetZ);
                    break;
                case Input.CastSkillInputCommand cast:
                    writer.Write((byte)2);
                    writer.Write(cast.HotbarSlot);
                    writer.Write(cast.TargetX);
                    writer.Write(cast.TargetY);
                    break;
                default:
                    writer.Write((byte)0);
                    break;
            }
        }
        // Players, agents and towers are merged through their common status-effect interface and
        // sorted by EntityId, which gives all three kinds one deterministic order.
        foreach (var entity in context
            .GetAllPlayers()
            .Cast<IStatusEffectEntity>()
            .Concat(context.GetAllAgents())
            .Concat(context.GetAllTowers())
            .OrderBy(entity => entity.EntityId))
        {
            // Each of slots 0 to 7 is written only when its tier is nonzero and its effect is
            // active, so a tier left behind on an inactive effect does not change the hash. The
            // entity id and slot are written with the tier, so the same tier in another slot or
            // entity yields different bytes.
            for (int slot = 0; slot < 8; slot++)
            {
                byte tier = entity.StatusTiers.Get(slot);
                if (tier == 0)
                {
                    continue;
                }

                if (!entity.StatusEffects.GetEffect(slot).IsActive)
                {
                    continue;
                }

                writer.Write("status-tier");
                writer.Write(entity.EntityId);
                writer.Write(slot);
                writer.Write(tier);
            }
        }
        // System states follow in a fixed order. The null-conditional calls write nothing when an
        // optional system is absent.
        systems.ChapterOne.WriteState(writer);
        context.RecordedClans.WriteState(writer);
        context.DepartureTruces.WriteState(writer, context.CurrentTick);
        context.PendingHostileIncidents.WriteState(writer, context);
        systems.GroupTravel?.Service.WriteState(writer);
        systems.Skill.WriteAreaState(writer);
        context.Birds?.WriteState(writer);
        systems.Projectile.WriteCombatState(writer);
        systems.StatusEffect.WriteState(writer);
        systems.Damage.WriteSupportState(writer);
        context.WorldLab?.State.WriteState(writer);
        context.PlayerWorkload?.State.WriteState(writer);
        // Flushing pushes anything the writer still holds into the stream before its buffer is
        // read.
        writer.Flush();
        // GetBuffer returns the stream's whole backing array, which can be longer than the data
        // written, so only the first Length bytes are hashed. The checked cast throws if the
        // length exceeds int.MaxValue.
        return Fnv1a.Hash64(memory.GetBuffer().AsSpan(0, checked((int)memory.Length)));
    }

    /// <summary>Settlement-only overload.</summary>
    public ulong Compute(WorldStateSnapshot snapshot,
        IReadOnlyList<Settlement.SettlementCharter> settlementCharters)
        => _hasher.Compute(snapshot, settlementCharters);

    /// <summary>
    /// A call with only a snapshot and charters binds to the overload above, because C# prefers the
    /// candidate that fills no optional parameters; this one serves one-argument and three-argument
    /// calls.
    /// </summary>
    public ulong Compute(WorldStateSnapshot snapshot,
        IReadOnlyList<Settlement.SettlementCharter>? settlementCharters = null,
        IReadOnlyList<Building.TowerState>? towerProvenance = null)
        => _hasher.Compute(snapshot, settlementCharters, towerProvenance);

    public ulong Compute(WorldStateSnapshot snapshot,
        IReadOnlyList<Settlement.SettlementCharter>? settlementCharters,
        IReadOnlyList<Building.TowerState>? towerProvenance,
        IReadOnlyList<AI.AIAgentState>? agents)
        => _hasher.Compute(snapshot, settlementCharters, towerProvenance, agents);
}
