/*
 * Encodes and decodes object health snapshots and their acknowledgements as fixed little-endian
 * binary layouts, and checks that a snapshot really turns a known base plan into a known resolved
 * plan. Both messages share a 100-byte prefix: magic, version 1, a 52-byte receipt at offset 8, a
 * 64-bit revision at 60 and a 32-byte hash at 68. The snapshot then adds a row count at 100 and
 * 12-byte rows of id, health and state. CreateState builds a snapshot from live objects and
 * replays it through ApplyState, so every snapshot it returns reproduces the hash it claims.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrileTec.Shared.WorldObjects;

namespace BrileTec.Shared.Networking
{
    public static class ObjectPlanStateProtocol
    {
        /// <summary>
        /// HeaderSize 104 is the shared 100-byte prefix plus the 4-byte row count, and AckSize 100
        /// is that prefix alone; at MaximumStates a snapshot body is 104 + 4096 * 12 = 49256 bytes.
        /// </summary>
        private const int Magic = 0x4F505331; public const int HeaderSize = 104; public const int RowSize = 12; public const int MaximumStates = 4096; private const int AckMagic = 0x4F504131; public const int AckSize = 100;
        private static void ValidateIdentity(ObjectPlanReceipt receipt, long revision, string hash) { ObjectPlanReceiptSerializer.Validate(receipt); ObjectPlanStateReferenceSerializer.Validate(new ObjectPlanStateReference(revision, hash)); }
        /// <summary>
        /// Because previous starts at 0, ids must be positive and strictly ascending, which also
        /// rules out duplicates. A row's health is zero exactly when its state is Broken.
        /// </summary>
        public static void Validate(ObjectPlanStateSnapshot state) { ArgumentNullException.ThrowIfNull(state); ValidateIdentity(state.BaseReceipt, state.StateRevision, state.ResolvedPlanHash); if (state.States == null || state.States.Length > MaximumStates) throw new InvalidDataException("Invalid object state count."); int previous = 0; foreach (var row in state.States) { if (row.Id <= previous || row.Health < 0 || !Enum.IsDefined(row.State) || (row.Health == 0) != (row.State == ObjectIntactState.Broken)) throw new InvalidDataException("Object state rows must be sorted, unique and have consistent health."); previous = row.Id; } }
        /// <summary>
        /// The envelope budget is checked before allocating, so a snapshot that could not be framed
        /// fails here rather than at send time. The hash string must decode to exactly 32 bytes for
        /// CopyTo to fill its slot.
        /// </summary>
        public static byte[] ToBytes(ObjectPlanStateSnapshot state) { Validate(state); int length = HeaderSize + state.States.Length * RowSize; if (length + LockstepEnvelope.HeaderSizeBytes > LockstepEnvelope.MaxPayloadSize) throw new InvalidDataException("Object state exceeds the complete envelope budget."); byte[] data = new byte[length]; BinaryPrimitives.WriteInt32LittleEndian(data, Magic); BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4), 1); ObjectPlanReceiptSerializer.Write(data.AsSpan(8, 52), state.BaseReceipt); BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(60), state.StateRevision); Convert.FromHexString(state.ResolvedPlanHash).CopyTo(data.AsSpan(68, 32)); BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(100), state.States.Length); int offset = HeaderSize; foreach (var row in state.States) { BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset), row.Id); BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset + 4), row.Health); BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(offset + 8), (int)row.State); offset += RowSize; } return data; }
        /// <summary>
        /// The count is range-checked before it is multiplied, and the total length must match
        /// exactly, so trailing or missing bytes are rejected. The hash is rebuilt as lowercase
        /// hex, and the final Validate enforces row order and health rules on the decoded rows.
        /// </summary>
        public static ObjectPlanStateSnapshot FromBytes(ReadOnlySpan<byte> data) { if (data.Length < HeaderSize || data.Length + LockstepEnvelope.HeaderSizeBytes > LockstepEnvelope.MaxPayloadSize || BinaryPrimitives.ReadInt32LittleEndian(data) != Magic || BinaryPrimitives.ReadInt32LittleEndian(data[4..]) != 1) throw new InvalidDataException("Invalid object state header or envelope budget."); var receipt = ObjectPlanReceiptSerializer.FromBytes(data.Slice(8, 52)); long revision = BinaryPrimitives.ReadInt64LittleEndian(data[60..]); string hash = Convert.ToHexString(data.Slice(68, 32)).ToLowerInvariant(); int count = BinaryPrimitives.ReadInt32LittleEndian(data[100..]); if (count < 0 || count > MaximumStates || data.Length != HeaderSize + count * RowSize) throw new InvalidDataException("Invalid object state count or length."); ValidateIdentity(receipt, revision, hash); ObjectPlanHealthState[] rows = new ObjectPlanHealthState[count]; for (int i = 0, offset = HeaderSize; i < count; i++, offset += RowSize) rows[i] = new ObjectPlanHealthState(BinaryPrimitives.ReadInt32LittleEndian(data[offset..]), BinaryPrimitives.ReadInt32LittleEndian(data[(offset + 4)..]), (ObjectIntactState)BinaryPrimitives.ReadInt32LittleEndian(data[(offset + 8)..])); ObjectPlanStateSnapshot state = new(receipt, revision, hash, rows); Validate(state); return state; }
        public static byte[] AckToBytes(ObjectPlanStateAck ack) { ArgumentNullException.ThrowIfNull(ack); ValidateIdentity(ack.BaseReceipt, ack.StateRevision, ack.ResolvedPlanHash); byte[] data = new byte[AckSize]; BinaryPrimitives.WriteInt32LittleEndian(data, AckMagic); BinaryPrimitives.WriteInt32LittleEndian(data.AsSpan(4), 1); ObjectPlanReceiptSerializer.Write(data.AsSpan(8, 52), ack.BaseReceipt); BinaryPrimitives.WriteInt64LittleEndian(data.AsSpan(60), ack.StateRevision); Convert.FromHexString(ack.ResolvedPlanHash).CopyTo(data.AsSpan(68, 32)); return data; }
        /// <summary>
        /// Only an exact 100-byte buffer is accepted, so a snapshot sent where an acknowledgement
        /// is expected fails on length as well as on magic.
        /// </summary>
        public static ObjectPlanStateAck AckFromBytes(ReadOnlySpan<byte> data) { if (data.Length != AckSize || BinaryPrimitives.ReadInt32LittleEndian(data) != AckMagic || BinaryPrimitives.ReadInt32LittleEndian(data[4..]) != 1) throw new InvalidDataException("Invalid object state acknowledgement."); var ack = new ObjectPlanStateAck(ObjectPlanReceiptSerializer.FromBytes(data.Slice(8, 52)), BinaryPrimitives.ReadInt64LittleEndian(data[60..]), Convert.ToHexString(data.Slice(68, 32)).ToLowerInvariant()); ValidateIdentity(ack.BaseReceipt, ack.StateRevision, ack.ResolvedPlanHash); return ack; }

        /// <summary>
        /// Rebuilds the resolved plan from an untouched baseline and rejects any snapshot whose
        /// rows, coverage or resulting hash disagree with it.
        /// </summary>
        public static ResolvedObjectPlacement[] ApplyState(IReadOnlyList<ResolvedObjectPlacement> baseline, ObjectPlanStateSnapshot state)
        {
            // A receipt arena index below zero skips the per-object arena check made below.
            ArgumentNullException.ThrowIfNull(baseline); Validate(state); if (baseline.Count > MaximumStates || ObjectColliderMath.ComputePlanHash(baseline) != state.BaseReceipt.PlanHash) throw new InvalidDataException("Object state does not identify this immutable base plan."); var byId = state.States.ToDictionary(row => row.Id); var result = new ResolvedObjectPlacement[baseline.Count]; int covered = 0;
            // Every breakable object in the baseline must start intact at full health and must
            // have a row. Objects that are not breakable are copied unchanged. When a row makes an
            // object Broken, each component stops being solid and stops blocking projectiles and
            // line of sight. The canonical hash is recomputed from the updated object, so it must
            // be the last field set.
            for (int i = 0; i < baseline.Count; i++) { var baseObject = baseline[i]; ObjectColliderMath.Validate(baseObject); if (baseObject.CanonicalHash != ObjectColliderMath.ComputeCanonicalHash(baseObject) || (state.BaseReceipt.ArenaIndex >= 0 && baseObject.ArenaIndex != state.BaseReceipt.ArenaIndex)) throw new InvalidDataException("Invalid baseline canonical identity or arena."); if (!baseObject.Breakable) { result[i] = baseObject; continue; } covered++; if (baseObject.State != ObjectIntactState.Intact || baseObject.Health != baseObject.MaxHealth || !byId.TryGetValue(baseObject.Id, out var row) || row.Health > baseObject.MaxHealth) throw new InvalidDataException("Object state must cover every intact baseline breakable with valid health."); if (row.Health == baseObject.Health && row.State == baseObject.State) { result[i] = baseObject; continue; } var components = baseObject.Components; if (row.State == ObjectIntactState.Broken) components = components.Select(component => component with { Solid = false, BlocksProjectiles = false, BlocksLineOfSight = false }).ToArray(); var current = baseObject with { Health = row.Health, State = row.State, Components = components }; result[i] = current with { CanonicalHash = ObjectColliderMath.ComputeCanonicalHash(current) }; }
            // Each breakable adds one to covered only after its row was found, so a count lower
            // than the number of rows means the snapshot carries rows for ids that no baseline
            // breakable used.
            if (covered != byId.Count || ObjectColliderMath.ComputePlanHash(result) != state.ResolvedPlanHash) throw new InvalidDataException("Object state coverage or resolved canonical hash disagrees."); return result;
        }
        public static ObjectPlanStateSnapshot CreateState(ObjectPlanReceipt receipt, IReadOnlyList<ResolvedObjectPlacement> baseline, IReadOnlyList<ResolvedObjectPlacement> current, long revision)
        {
            // ApplyState runs only as a check: if the current objects cannot be reached from the
            // baseline through these rows, it throws and no snapshot is returned.
            ArgumentNullException.ThrowIfNull(current); var rows = current.Where(item => item.Breakable).OrderBy(item => item.Id).Select(item => new ObjectPlanHealthState(item.Id, item.Health, item.State)).ToArray(); var state = new ObjectPlanStateSnapshot(receipt, revision, ObjectColliderMath.ComputePlanHash(current), rows); ApplyState(baseline, state); return state;
        }
    }
}
