/*
 * Carries one player's squad order and turns it into bytes and back. The order holds an action, a
 * slot parameter, a group, a target, a position, a duration, the chosen units, a commander epoch
 * and an optional agent memory request. The constructor, Serialize and Deserialize all call
 * Validate, so a value that breaks a field rule throws ArgumentException instead of being built,
 * written or returned. Serialize always writes format version 3, with the memory request as a
 * length-prefixed System.Text.Json UTF-8 payload. Deserialize also reads versions 1 and 2, using
 * -1 for CommanderEpoch and null for MemoryRequest where the older layout lacks them, and
 * GetSerializedSize mirrors the written layout so a caller can size the buffer first.
 */
using System;
using CombatCore.Determinism;
using BrileTec.Shared.AI;

namespace BrileTec.Shared.Commands {
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using GameAgent.Abstractions;

    /// <summary>
    /// Player-selected tactical command.
    /// </summary>
    public struct PlayerSquadCommand : IGameCommand, IDeterministicSerializable {
        /// <summary>
        /// [JsonInclude] lets System.Text.Json set these private setters; outside JSON, values
        /// change only through the constructor or Deserialize.
        /// </summary>
        [JsonInclude] public int PlayerId { get; private set; }
        [JsonInclude] public int Revision { get; private set; }
        [JsonInclude] public int BattleId { get; private set; }
        [JsonInclude] public PlayerSquadAction Action { get; private set; }
        /// <summary>
        /// Not range-checked except for Register, where only 0 or 1 passes.
        /// </summary>
        [JsonInclude] public byte Param { get; private set; }
        /// <summary>
        /// Must be non-negative; Register needs 1 to 9, and a nonzero value is what lets some
        /// actions run with an empty UnitIds.
        /// </summary>
        [JsonInclude] public int GroupId { get; private set; }
        [JsonInclude] public int TargetId { get; private set; }
        /// <summary>
        /// X and Z must be finite and within ±1e6, so NaN or infinity read from the wire is
        /// refused.
        /// </summary>
        [JsonInclude] public float X { get; private set; }
        [JsonInclude] public float Z { get; private set; }
        [JsonInclude] public int DurationTicks { get; private set; }
        /// <summary>
        /// Up to 50 positive, distinct IDs; the count travels as a single byte.
        /// </summary>
        [JsonInclude] public int[] UnitIds { get; private set; }
        /// <summary>
        /// Not checked by Validate; -1 is both the constructor default and the value given to
        /// version 1 payloads.
        /// </summary>
        [JsonInclude] public int CommanderEpoch { get; private set; }
        /// <summary>
        /// Allowed only with the Memory action, with ExpiresUtc unset and at most 8192 bytes once
        /// serialized to JSON.
        /// </summary>
        [JsonInclude] public GameAgent.Abstractions.AgentMemoryRequest? MemoryRequest { get; private set; }

        /// <summary>
        /// battleId defaults to 0, which passes because Validate refuses only negative battle IDs.
        /// </summary>
        public PlayerSquadCommand(
            int playerId,
            int revision,
            PlayerSquadAction action,
            byte param,
            int groupId,
            int targetId,
            float x,
            float z,
            int durationTicks,
            int[] unitIds,
            int battleId = 0,
            int commanderEpoch = -1,
            GameAgent.Abstractions.AgentMemoryRequest? memoryRequest = null)
        {
            PlayerId = playerId;
            Revision = revision;
            BattleId = battleId;
            Action = action;
            Param = param;
            GroupId = groupId;
            TargetId = targetId;
            X = x;
            Z = z;
            DurationTicks = durationTicks;
            // The copy keeps later edits to the caller's array out of the command; a null unitIds
            // throws NullReferenceException here, before Validate runs.
            UnitIds = (int[])unitIds.Clone();
            CommanderEpoch = commanderEpoch;
            MemoryRequest = memoryRequest;
            Validate();
        }

        public void Validate()
        {
            // Enum.IsDefined catches Action bytes that have no named member, which a decoded
            // payload can carry; DurationTicks may run from 0 to 6000 inclusive.
            bool invalid = BattleId < 0 || PlayerId <= 0 || Revision <= 0 ||
                           !Enum.IsDefined(Action) || GroupId < 0 || TargetId < 0 ||
                           !float.IsFinite(X) || !float.IsFinite(Z) ||
                           MathF.Abs(X) > 1e6f ||
                           MathF.Abs(Z) > 1e6f ||
                           DurationTicks < 0 ||
                           DurationTicks > 6000 ||
                           UnitIds == null || UnitIds.Length > 50;
            // This runs only when invalid is false, so UnitIds is non-null here. An empty
            // selection is allowed only when a nonzero GroupId is given and the action falls in
            // the Permanent–EmpowerCommander or AttachToArmy–MemoryPage range. Those ranges depend on the
            // enum's declaration order.
            bool scope = invalid ||
                         (UnitIds.Length == 0 && (GroupId == 0 ||
                          ((Action < PlayerSquadAction.Permanent || Action > PlayerSquadAction.EmpowerCommander) &&
                           (Action < PlayerSquadAction.AttachToArmy || Action > PlayerSquadAction.MemoryPage))));
            if (scope) {
                throw new ArgumentException("Invalid squad command.");
            }
            // Example: a Register command with a valid selection but GroupId 10, or Param 2,
            // passes the first block and fails here.
            if (Action == PlayerSquadAction.Register &&
                (GroupId < 1 || GroupId > 9 || Param > 1)) {
                throw new ArgumentException("Invalid squad slot.");
            }
            // The 8192 limit measures the JSON the request serializes to, which is the same byte
            // sequence Serialize writes.
            if (MemoryRequest != null &&
                (Action != PlayerSquadAction.Memory || MemoryRequest.ExpiresUtc != null ||
                 MemoryBytes().Length > 8192)) {
                throw new ArgumentException("Invalid squad memory request.");
            }
            // Pairwise duplicate check; with at most 50 units this is at most 1225 comparisons.
            for (int i = 0; i < UnitIds.Length; i++) {
                if (UnitIds[i] <= 0) {
                    throw new ArgumentException("Invalid unit.");
                }
                for (int j = 0; j < i; j++) {
                    if (UnitIds[i] == UnitIds[j]) {
                        throw new ArgumentException("Duplicate unit.");
                    }
                }
            }
        }

        /// <summary>
        /// Re-serializes on every call, so Validate, GetSerializedSize and Serialize each encode
        /// the request afresh; no request gives zero bytes.
        /// </summary>
        private byte[] MemoryBytes() {
            return MemoryRequest == null ? Array.Empty<byte>() : JsonSerializer.SerializeToUtf8Bytes(MemoryRequest);
        }

        /// <summary>
        /// 36 fixed bytes through the unit count, 4 per unit, then epoch, memory length and the
        /// JSON. Example: three units and no memory give 36 + 12 + 4 + 4 = 56.
        /// </summary>
        public int GetSerializedSize() {
            return 1 + 4 + 4 + 4 + 1 + 1 + 4 + 4 + 4 + 4 + 4 + 1 +
                   ((UnitIds?.Length ?? 0) * 4) + 4 + 4 + MemoryBytes().Length;
        }

        public void Serialize(Span<byte> buffer, ref int offset) {
            // Validating first means nothing is written for a bad command, and it guarantees
            // UnitIds is non-null with at most 50 entries, so the byte count below fits.
            Validate();
            // Version 3 adds memory after the authenticated identity fields.
            DeterministicSerializer.WriteByte(buffer, ref offset, 3);
            DeterministicSerializer.WriteInt32(buffer, ref offset, PlayerId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, Revision);
            DeterministicSerializer.WriteInt32(buffer, ref offset, BattleId);
            DeterministicSerializer.WriteByte(buffer, ref offset, (byte)Action);
            DeterministicSerializer.WriteByte(buffer, ref offset, Param);
            DeterministicSerializer.WriteInt32(buffer, ref offset, GroupId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, TargetId);
            DeterministicSerializer.WriteSingle(buffer, ref offset, X);
            DeterministicSerializer.WriteSingle(buffer, ref offset, Z);
            DeterministicSerializer.WriteInt32(buffer, ref offset, DurationTicks);
            DeterministicSerializer.WriteByte(buffer, ref offset, (byte)UnitIds.Length);
            foreach (int unitId in UnitIds) DeterministicSerializer.WriteInt32(buffer, ref offset, unitId);
            DeterministicSerializer.WriteInt32(buffer, ref offset, CommanderEpoch);
            byte[] memory = MemoryBytes();
            // A length of zero means no request, which Deserialize maps back to a null
            // MemoryRequest.
            DeterministicSerializer.WriteInt32(buffer, ref offset, memory.Length);
            // The raw copy bypasses the serializer, so offset is advanced by hand; Span.CopyTo
            // throws ArgumentException if the buffer is too short.
            memory.CopyTo(buffer.Slice(offset)); offset += memory.Length;
        }

        public void Deserialize(ReadOnlySpan<byte> buffer, ref int offset) {
            // The 36 bytes cover every field up to and including the unit-count byte, a prefix
            // shared by all three versions.
            if (buffer.Length - offset < 1 + (4 + 4 + 4 + 1 + 1 + 4 + 4) + 4 + 4 + 4 + 1) {
                throw new ArgumentException("Unsupported squad command.");
            }
            byte version = DeterministicSerializer.ReadByte(buffer, ref offset);
            if (version < 1 || version > 3) throw new ArgumentException("Unsupported squad command.");
            PlayerId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Revision = DeterministicSerializer.ReadInt32(buffer, ref offset);
            BattleId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            Action = (PlayerSquadAction)DeterministicSerializer.ReadByte(buffer, ref offset);
            Param = DeterministicSerializer.ReadByte(buffer, ref offset);
            GroupId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            TargetId = DeterministicSerializer.ReadInt32(buffer, ref offset);
            X = DeterministicSerializer.ReadSingle(buffer, ref offset);
            Z = DeterministicSerializer.ReadSingle(buffer, ref offset);
            DurationTicks = DeterministicSerializer.ReadInt32(buffer, ref offset);
            int count = DeterministicSerializer.ReadByte(buffer, ref offset);
            // Refuses counts above 50 and counts whose 4-byte IDs would run past the buffer,
            // before allocating the array.
            if (count > 50 || buffer.Length - offset < count * 4) {
                throw new ArgumentException("Invalid squad selection.");
            }
            UnitIds = new int[count];
            for (int i = 0; i < count; i++) UnitIds[i] = DeterministicSerializer.ReadInt32(buffer, ref offset);
            if (version >= 2 && buffer.Length - offset < 4) throw new ArgumentException("Missing commander epoch.");
            CommanderEpoch = version >= 2 ? DeterministicSerializer.ReadInt32(buffer, ref offset) : -1;
            // Cleared first so a reused struct that decodes a version 1 or 2 payload, or a
            // zero-length memory field, never keeps a previous request.
            MemoryRequest = null;
            if (version >= 3) {
                if (buffer.Length - offset < 4) throw new ArgumentException("Missing memory length.");
                int bytes = DeterministicSerializer.ReadInt32(buffer, ref offset);
                if (bytes < 0 || bytes > 8192 || buffer.Length - offset < bytes) {
                    throw new ArgumentException("Invalid memory length.");
                }
                if (bytes > 0) {
                    // A payload that is the JSON literal null deserializes to null and is refused.
                    MemoryRequest = JsonSerializer.Deserialize<AgentMemoryRequest>(buffer.Slice(offset, bytes)) ??
                                    throw new ArgumentException("Empty memory request.");
                }
                // Advances past the memory bytes whether or not any were present.
                offset += bytes;
            }
            // Fields are already overwritten when this or any earlier check throws, and offset has
            // moved past whatever was read.
            Validate();
        }
    }
}
