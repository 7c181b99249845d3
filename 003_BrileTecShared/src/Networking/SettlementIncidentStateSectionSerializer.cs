/*
 * Encodes and decodes a settlement's list of active incidents, all little-endian. The payload is
 * marker 0 for no content (which reads back as null), or marker 1 followed by viewer id,
 * settlement id, row count and, for each row, an aggressor key, the first and last hostile world
 * ticks and a hit count. ToBytes validates the view and sizes the buffer exactly from its rows
 * before writing. FromBytes bounds-checks every field as it parses, then runs the same Validate as
 * the writer, so any decoded view obeys the rules required for encoding.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CombatCore.Determinism;

namespace BrileTec.Shared.Networking
{
    public static class SettlementIncidentStateSectionSerializer
    {
        private const int MaxIncidents = 256;
        /// <summary>
        /// This limit counts UTF-16 code units (string.Length), not characters. Each unit needs at
        /// most three UTF-8 bytes, giving the 192-byte ceiling; a surrogate pair takes two units
        /// and four bytes, so it stays within that ceiling.
        /// </summary>
        private const int MaxAggressorKeyLength = 64;
        // Aggressor keys are scoped 64-character strings and may contain
        // multibyte UTF-8. Keep the byte bound derived from that string cap.
        private const int MaxSettlerKeyUtf8Bytes = MaxAggressorKeyLength * 3;

        public static byte[] ToBytes(SettlementIncidentStateView? view)
        {
            if (view == null) return new[] { (byte)0 };
            if (!view.HasContent)
            {
                // An empty view must have settlement 0 and a non-null, empty list. Unlike
                // Validate, this check accepts viewer 0.
                if (view.ViewerPlayerId < 0 || view.SettlementId != 0 ||
                    view.ActiveIncidents is null || view.ActiveIncidents.Count != 0)
                    throw new InvalidDataException("SettlementIncidentState has invalid empty-marker state.");
                return new[] { (byte)0 };
            }
            Validate(view, true);
            // The header is 13 bytes: the marker plus three int32 fields. Each row adds its
            // serialized key plus 20 bytes for the two int64 ticks and the int32 hit count.
            int size = 1 + sizeof(int) + sizeof(int) + sizeof(int);
            foreach (var incident in view.ActiveIncidents)
                size += DeterministicSerializer.GetStringSize(incident.AggressorKey) + sizeof(long) + sizeof(long) + sizeof(int);
            var data = new byte[size];
            var span = data.AsSpan();
            int p = 0;
            span[p++] = 1;
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(p, sizeof(int)), view.ViewerPlayerId); p += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(p, sizeof(int)), view.SettlementId); p += sizeof(int);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(p, sizeof(int)), view.ActiveIncidents.Count); p += sizeof(int);
            foreach (var incident in view.ActiveIncidents)
            {
                // ReadAggressorKey reads a key back as an int32 little-endian byte length followed
                // by that many UTF-8 bytes, so the bytes written here must keep that shape.
                DeterministicSerializer.WriteString(span, ref p, incident.AggressorKey);
                BinaryPrimitives.WriteInt64LittleEndian(span.Slice(p, sizeof(long)), incident.FirstHostileWorldTick); p += sizeof(long);
                BinaryPrimitives.WriteInt64LittleEndian(span.Slice(p, sizeof(long)), incident.LastHostileWorldTick); p += sizeof(long);
                BinaryPrimitives.WriteInt32LittleEndian(span.Slice(p, sizeof(int)), incident.HostileHits); p += sizeof(int);
            }
            return data;
        }

        public static SettlementIncidentStateView? FromBytes(ReadOnlySpan<byte> data)
        {
            int p = 0;
            ProtocolBinaryIO.EnsureRemaining(data, p, 1, "settlement incident marker");
            byte marker = data[p++];
            if (marker == 0)
            {
                if (p != data.Length) throw new InvalidDataException("SettlementIncidentState empty payload has trailing bytes.");
                return null;
            }
            if (marker != 1) throw new InvalidDataException("SettlementIncidentState payload has an invalid marker.");
            ProtocolBinaryIO.EnsureRemaining(data, p, 12, "settlement incident header");
            int viewer = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(p, sizeof(int))); p += sizeof(int);
            int settlement = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(p, sizeof(int))); p += sizeof(int);
            int count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(p, sizeof(int))); p += sizeof(int);
            // The count is capped at 256 before the row array is allocated.
            if (count < 0 || count > MaxIncidents) throw new InvalidDataException("SettlementIncidentState payload has invalid incident count.");
            var incidents = new SettlementIncidentEntry[count];
            for (int i = 0; i < count; i++)
            {
                string key = ReadAggressorKey(data, ref p, i);
                // These 20 bytes are the two int64 ticks and the int32 hit count.
                ProtocolBinaryIO.EnsureRemaining(data, p, 20, $"settlement incident[{i}]");
                long first = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(p, sizeof(long))); p += sizeof(long);
                long last = BinaryPrimitives.ReadInt64LittleEndian(data.Slice(p, sizeof(long))); p += sizeof(long);
                int hits = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(p, sizeof(int))); p += sizeof(int);
                incidents[i] = new SettlementIncidentEntry(key, first, last, hits);
            }
            if (p != data.Length) throw new InvalidDataException("SettlementIncidentState payload has trailing bytes.");
            var view = new SettlementIncidentStateView(viewer, settlement, incidents);
            // Duplicate keys, tick order, hit counts and the header are checked only once the
            // whole byte structure has parsed.
            Validate(view, true);
            return view;
        }

        private static readonly UTF8Encoding StrictUtf8 = new(
            encoderShouldEmitUTF8Identifier: false,
            throwOnInvalidBytes: true);

        private static string ReadAggressorKey(ReadOnlySpan<byte> data, ref int offset, int index)
        {
            ProtocolBinaryIO.EnsureRemaining(data, offset, sizeof(int), $"settlement incident[{index}] key length");
            int byteLength = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            // A zero-length key is rejected here, matching ValidateAggressorKey's ban on empty
            // strings; 192 is the most bytes that 64 UTF-16 units can encode to.
            if (byteLength <= 0 || byteLength > MaxSettlerKeyUtf8Bytes)
                throw new InvalidDataException($"SettlementIncidentState payload has invalid aggressor key length for row {index}.");
            ProtocolBinaryIO.EnsureRemaining(data, offset, byteLength, $"settlement incident[{index}] key");
            try
            {
                // The too-long check thrown inside this try is an InvalidDataException, which the
                // DecoderFallbackException handler does not catch, so it propagates unchanged. For
                // example, 90 two-byte characters make 180 bytes, which passes the byte check, but
                // 90 units exceed 64 and are rejected.
                string key = StrictUtf8.GetString(data.Slice(offset, byteLength));
                offset += byteLength;
                // Enforce the scoped-key length contract before the key is used.
                if (key.Length > MaxAggressorKeyLength)
                    throw new InvalidDataException(
                        $"SettlementIncidentState payload has invalid aggressor key for row {index}.");
                return key;
            }
            catch (DecoderFallbackException ex)
            {
                throw new InvalidDataException(
                    $"SettlementIncidentState payload has invalid UTF-8 in aggressor key row {index}.", ex);
            }
        }

        private static void ValidateAggressorKey(string value)
        {
            // Exact UTF-8 byte ceiling with no normalization.
            if (string.IsNullOrEmpty(value) ||
                value.Length > MaxAggressorKeyLength)
            {
                throw new InvalidDataException("SettlementIncidentState has an invalid aggressor key.");
            }
            try
            {
                // GetByteCount also serves as the strict check: an unpaired surrogate raises
                // EncoderFallbackException, which is rewrapped as InvalidDataException.
                if (StrictUtf8.GetByteCount(value) > MaxSettlerKeyUtf8Bytes)
                {
                    throw new InvalidDataException(
                        "SettlementIncidentState has an oversized aggressor key.");
                }
            }
            catch (EncoderFallbackException ex)
            {
                throw new InvalidDataException(
                    "SettlementIncidentState has invalid UTF-16 in aggressor key.", ex);
            }
        }

        private static void Validate(SettlementIncidentStateView view, bool requireContent)
        {
            // A content view needs a positive viewer, while settlement 0 passes this check.
            if (view.ViewerPlayerId <= 0 || view.SettlementId < 0 || view.ActiveIncidents is null)
                throw new InvalidDataException("SettlementIncidentState has an invalid header.");
            if (requireContent && !view.HasContent)
                throw new InvalidDataException("SettlementIncidentState content marker carries no content.");
            if (view.ActiveIncidents.Count > MaxIncidents)
                throw new InvalidDataException("SettlementIncidentState exceeds the incident cap.");
            // Keys are compared ordinally, so keys that differ only in case or Unicode
            // normalization count as distinct.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var incident in view.ActiveIncidents)
            {
                ValidateAggressorKey(incident.AggressorKey);
                // Each row needs a unique key, a non-negative first tick, a last tick no earlier
                // than the first, and at least one hit. For example, first 10 and last 5 is
                // rejected, while first 10, last 10 with 1 hit passes.
                if (!seen.Add(incident.AggressorKey) || incident.FirstHostileWorldTick < 0 ||
                    incident.LastHostileWorldTick < incident.FirstHostileWorldTick || incident.HostileHits <= 0)
                    throw new InvalidDataException("SettlementIncidentState has an invalid incident row.");
            }
        }
    }
}
