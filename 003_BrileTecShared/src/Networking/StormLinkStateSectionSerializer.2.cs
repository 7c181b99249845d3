/*
 * Encodes a snapshot of StormLink states as a 4-byte entry count followed by variable-length
 * entries, and decodes the same layout back with strict validation. ToBytes sorts entries by
 * caster id and checks each with ValidateEntry. It sizes the buffer exactly in a first pass and
 * fills it in a second. FromBytes reads field by field with bounds checks, applies the same
 * ValidateEntry rules and uniqueness check, reports rule violations as InvalidDataException and
 * rejects trailing bytes.
 */
using System.Buffers.Binary;
using System.IO;

namespace BrileTec.Shared.Networking
{
    /// <summary>
    /// Fixed little-endian encoding for the optional <see cref="WorldStateCodec"/>
    /// StormLink section. Entries are sorted before writing so the output is
    /// deterministic.
    /// </summary>
    public static class StormLinkStateSectionSerializer
    {
        public const int MaxStates = 256;
        public const int MaxRelays = 4;
        private const int HeaderSize = sizeof(int);
        /// <summary>
        /// An entry without relays takes 30 bytes: instance and caster ids (8) plus rank (1),
        /// endpoints A and B (8) plus relay count (1), then pulse and expiry ticks (8) plus
        /// corridor radius (4). Each relay adds 4 more bytes.
        /// </summary>
        private const int FixedEntrySize =
            sizeof(int) * 2 + sizeof(byte)
                                            + sizeof(int) * 2 + sizeof(byte)
                                            + sizeof(int) * 2 + sizeof(float);

        public static byte[] ToBytes(StormLinkStateSnapshot snapshot)
        {
            // A null snapshot or a null States list encodes as zero entries. Sorting by caster id
            // makes the output independent of input order. Because ValidateEntry then demands
            // strictly ascending caster ids, two entries with the same caster fail.
            StormLinkStateEntrySnapshot[] states = (snapshot?.States
                                                    ?? Array.Empty<StormLinkStateEntrySnapshot>())
                .OrderBy(static state => state.CasterEntityId)
                .ThenBy(static state => state.InstanceId)
                .ToArray();
            if (states.Length > MaxStates)
                throw new InvalidOperationException(
                    $"StormLinkState cannot contain more than {MaxStates} entries.");

            // The first pass validates every entry and totals the size, so the buffer is allocated
            // once at its exact length. Example: two entries with 2 and 0 relays give 4 + (30 + 8)
            // + 30 = 72 bytes. Checked arithmetic turns an int overflow into OverflowException.
            int length = HeaderSize;
            int previousCasterId = 0;
            var instanceIds = new HashSet<int>();
            for (int index = 0; index < states.Length; index++)
            {
                if (!instanceIds.Add(states[index].InstanceId))
                    throw new InvalidOperationException(
                        "StormLinkState instance ids must be unique.");
                // previousCasterId starts at 0 and caster ids must be positive, so the first entry
                // passes the ordering check whenever its caster id is valid.
                ValidateEntry(states[index], previousCasterId, requireSorted: true);
                previousCasterId = states[index].CasterEntityId;
                length = checked(length + FixedEntrySize
                                  + states[index].RelayEntityIds.Count * sizeof(int));
            }

            var bytes = new byte[length];
            Span<byte> data = bytes;
            int offset = 0;
            BinaryPrimitives.WriteInt32LittleEndian(data[offset..],
                states.Length);
            offset += HeaderSize;
            for (int index = 0; index < states.Length; index++)
            {
                StormLinkStateEntrySnapshot state = states[index];
                WriteInt32(data, ref offset, state.InstanceId);
                WriteInt32(data, ref offset, state.CasterEntityId);
                // ValidateEntry has already limited rank to 1..4 and the relay count to at most 4,
                // so neither checked byte cast in this loop can overflow.
                data[offset++] = checked((byte)state.Rank);
                WriteInt32(data, ref offset, state.EndpointAEntityId);
                WriteInt32(data, ref offset, state.EndpointBEntityId);
                data[offset++] = checked((byte)state.RelayEntityIds.Count);
                for (int relayIndex = 0; relayIndex < state.RelayEntityIds.Count;
                     relayIndex++)
                    WriteInt32(data, ref offset, state.RelayEntityIds[relayIndex]);
                WriteInt32(data, ref offset, state.PulseTick);
                WriteInt32(data, ref offset, state.ExpiryTick);
                WriteSingle(data, ref offset, state.CorridorRadius);
            }

            return bytes;
        }

        public static StormLinkStateSnapshot FromBytes(ReadOnlySpan<byte> data)
        {
            // Even an empty snapshot carries the 4-byte count, so anything shorter is rejected.
            if (data.Length < HeaderSize)
                throw new InvalidDataException("StormLinkState payload too short.");

            int offset = 0;
            int count = ReadInt32(data, ref offset);
            // The count is bounded before the array is allocated, so a corrupt count cannot force
            // a huge allocation.
            if (count < 0 || count > MaxStates)
                throw new InvalidDataException(
                    "StormLinkState entry count is out of range.");

            var states = new StormLinkStateEntrySnapshot[count];
            int previousCasterId = 0;
            var instanceIds = new HashSet<int>();
            for (int index = 0; index < count; index++)
            {
                // Checks that a zero-relay entry (30 bytes) fits before reading. The relay count
                // is not known yet, so the rest is checked again once it is read.
                EnsureRemaining(data, offset, FixedEntrySize);
                int instanceId = ReadInt32(data, ref offset);
                int casterId = ReadInt32(data, ref offset);
                int rank = data[offset++];
                int endpointAId = ReadInt32(data, ref offset);
                int endpointBId = ReadInt32(data, ref offset);
                // Rank and relay count are single unsigned bytes, so they read as 0..255. The
                // relay count is capped at MaxRelays before the relay array is allocated.
                int relayCount = data[offset++];
                if (relayCount > MaxRelays)
                    throw new InvalidDataException(
                        "StormLinkState relay count is out of range.");
                // Covers the relays plus the pulse tick, expiry tick and radius that follow the
                // count byte. Example: a relayCount of 3 needs 12 + 12 = 24 more bytes.
                EnsureRemaining(data, offset, relayCount * sizeof(int)
                                               + sizeof(int) + sizeof(int) + sizeof(float));
                var relayIds = new int[relayCount];
                for (int relayIndex = 0; relayIndex < relayCount; relayIndex++)
                    relayIds[relayIndex] = ReadInt32(data, ref offset);
                int pulseTick = ReadInt32(data, ref offset);
                int expiryTick = ReadInt32(data, ref offset);
                float corridorRadius = ReadSingle(data, ref offset);

                var state = new StormLinkStateEntrySnapshot(
                    instanceId, casterId, rank, endpointAId, endpointBId,
                    relayIds, pulseTick, expiryTick, corridorRadius);
                // The duplicate check and ValidateEntry throw InvalidOperationException, the
                // encoder's error type. Rethrowing it as InvalidDataException with the same
                // message makes a rule violation in received data surface the same way as a bounds
                // error.
                try
                {
                    if (!instanceIds.Add(instanceId))
                        throw new InvalidOperationException(
                            "StormLinkState instance ids must be unique.");
                    ValidateEntry(state, previousCasterId, requireSorted: true);
                }
                catch (InvalidOperationException ex)
                {
                    throw new InvalidDataException(ex.Message, ex);
                }
                previousCasterId = casterId;
                states[index] = state;
            }

            // Every byte must be consumed. A payload longer than its entries is treated as corrupt
            // rather than ignored.
            if (offset != data.Length)
                throw new InvalidDataException(
                    "StormLinkState payload has trailing bytes.");
            // Zero entries yield the shared Empty instance instead of a new snapshot.
            return states.Length == 0
                ? StormLinkStateSnapshot.Empty
                : new StormLinkStateSnapshot(states);
        }

        /// <summary>
        /// These are the rules shared by encoding and decoding, and each failure throws
        /// InvalidOperationException. An EndpointBEntityId of 0 is what the messages call a mark,
        /// and a mark may carry neither relays nor a pulse tick. Caster, endpoints and relays must
        /// all be distinct. Ticks must satisfy 0 &lt;= PulseTick &lt;= ExpiryTick with ExpiryTick
        /// &gt; 0. CorridorRadius must be finite and within (0, 64].
        /// </summary>
        private static void ValidateEntry(StormLinkStateEntrySnapshot state,
                                          int previousCasterId,
                                          bool requireSorted)
        {
            if (state.InstanceId <= 0 || state.CasterEntityId <= 0)
                throw new InvalidOperationException(
                    "StormLinkState instance and caster ids must be positive.");
            if (requireSorted && state.CasterEntityId <= previousCasterId)
                throw new InvalidOperationException(
                    "StormLinkState entries must have unique, ascending caster ids.");
            if (state.Rank is < 1 or > 4)
                throw new InvalidOperationException(
                    "StormLinkState rank must be between 1 and 4.");
            if (state.EndpointAEntityId <= 0 || state.EndpointBEntityId < 0)
                throw new InvalidOperationException(
                    "StormLinkState endpoint ids are invalid.");
            if (state.EndpointBEntityId == state.EndpointAEntityId)
                throw new InvalidOperationException(
                    "StormLinkState endpoints must be different.");
            if (state.CasterEntityId == state.EndpointAEntityId
                || state.CasterEntityId == state.EndpointBEntityId)
                throw new InvalidOperationException(
                    "StormLinkState caster and endpoint ids must be different.");
            if (state.RelayEntityIds.Count > MaxRelays)
                throw new InvalidOperationException(
                    $"StormLinkState cannot contain more than {MaxRelays} relays.");
            if (state.PulseTick < 0 || state.ExpiryTick <= 0
                || state.PulseTick > state.ExpiryTick)
                throw new InvalidOperationException(
                    "StormLinkState tick values are invalid.");
            if (!float.IsFinite(state.CorridorRadius)
                || state.CorridorRadius <= 0f
                || state.CorridorRadius > 64f)
                throw new InvalidOperationException(
                    "StormLinkState corridor radius is invalid.");
            if (state.EndpointBEntityId == 0
                && (state.RelayEntityIds.Count != 0 || state.PulseTick != 0))
                throw new InvalidOperationException(
                    "StormLinkState marks cannot carry relays or a pulse tick.");

            var relayIds = new HashSet<int>();
            for (int index = 0; index < state.RelayEntityIds.Count; index++)
            {
                int relayId = state.RelayEntityIds[index];
                // The relayId <= 0 test also rejects a relay equal to a zero endpoint B.
                // HashSet.Add returning false catches a repeated relay.
                if (relayId <= 0
                    || relayId == state.CasterEntityId
                    || relayId == state.EndpointAEntityId
                    || relayId == state.EndpointBEntityId
                    || !relayIds.Add(relayId))
                    throw new InvalidOperationException(
                        "StormLinkState relay ids must be positive, unique, and distinct from endpoints.");
            }
        }

        /// <summary>
        /// Has no bounds check of its own, because ToBytes presizes the buffer. Slice would throw
        /// ArgumentOutOfRangeException if the offset ran past the end.
        /// </summary>
        private static void WriteInt32(Span<byte> data, ref int offset,
                                       int value)
        {
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset,
                sizeof(int)), value);
            offset += sizeof(int);
        }

        /// <summary>
        /// Checks bounds first, so truncation raises InvalidDataException instead of a slice error,
        /// then advances offset past the value.
        /// </summary>
        private static int ReadInt32(ReadOnlySpan<byte> data, ref int offset)
        {
            EnsureRemaining(data, offset, sizeof(int));
            int value = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(
                offset, sizeof(int)));
            offset += sizeof(int);
            return value;
        }

        private static void WriteSingle(Span<byte> data, ref int offset,
                                        float value)
        {
            BinaryPrimitives.WriteSingleLittleEndian(data.Slice(offset,
                sizeof(float)), value);
            offset += sizeof(float);
        }

        private static float ReadSingle(ReadOnlySpan<byte> data, ref int offset)
        {
            EnsureRemaining(data, offset, sizeof(float));
            float value = BinaryPrimitives.ReadSingleLittleEndian(data.Slice(
                offset, sizeof(float)));
            offset += sizeof(float);
            return value;
        }

        /// <summary>
        /// Compares offset against data.Length - required instead of adding offset + required, so
        /// the check cannot overflow int. Example: length 10, offset 8 and required 4 give 8 &gt;
        /// 6, which throws.
        /// </summary>
        private static void EnsureRemaining(ReadOnlySpan<byte> data, int offset,
                                            int required)
        {
            if (required < 0 || offset < 0 || offset > data.Length - required)
                throw new InvalidDataException(
                    "StormLinkState payload truncated.");
        }
    }
}
