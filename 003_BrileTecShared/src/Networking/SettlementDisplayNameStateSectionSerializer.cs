/*
 * Encodes and decodes one settlement's display-name section. It is a one-byte marker, then either
 * nothing (marker 0, which reads back as null) or a header of viewer id, settlement id and two
 * key-order hashes, followed by a counted list of member names and a counted list of incident
 * names. ToBytes first measures every name against a shared 2048-byte UTF-8 budget, cutting each
 * at a rune boundary to at most 64 bytes, and keeps those lengths so the write pass emits exactly
 * the same prefixes. FromBytes checks structure, per-name limits, identity and the aggregate
 * budget, then rejects trailing bytes. SettlementDisplayNameIdentity produces the nonzero order
 * hashes the header requires.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BrileTec.Shared.Networking
{
    public static class SettlementDisplayNameStateSectionSerializer
    {
        private const int MaxMemberRows = 32;
        private const int MaxIncidentRows = 64;
        private const int MaxNameUtf8Bytes = 64;
        private const int MaxTotalNameUtf8Bytes = 2048;

        /// <summary>
        /// The fixed 33 bytes are the marker (1), two int32 ids (8), two uint64 hashes (16) and two
        /// int32 counts (8). Each row adds one length byte, so with every cap full the total is 33
        /// + 32 + 64 + 2048 = 2177 bytes.
        /// </summary>
        public const int MaxPayloadBytes = 33 + MaxMemberRows + MaxIncidentRows + MaxTotalNameUtf8Bytes;

        public static byte[] ToBytes(SettlementDisplayNameStateView? view)
        {
            // A null view and a valid empty view both encode as the single byte 0, which FromBytes
            // turns back into null rather than into an empty view.
            if (view == null)
                return new[] { (byte)0 };
            if (!view.HasContent)
            {
                // A view without content may only be the exact all-zero state, since anything else
                // it carried would be lost when it collapses to the single 0 byte.
                ValidateEmpty(view);
                return new[] { (byte)0 };
            }
            ValidateHeader(view);

            // encodedLengths holds one byte per row, members first and then incidents, and each
            // length fits in a byte because MeasureName returns at most 64.
            int rowCount = view.MemberDisplayNames.Count + view.IncidentDisplayNames.Count;
            var encodedLengths = new byte[rowCount];
            // The local Measure function captures remaining, slot and encodedNameBytes and shares
            // them across both lists, so member names draw on the budget first. For example, 32
            // member names of 64 bytes each use all 2048 bytes, and every incident name then
            // measures 0.
            int remaining = MaxTotalNameUtf8Bytes;
            int slot = 0;
            int encodedNameBytes = 0;
            Measure(view.MemberDisplayNames);
            Measure(view.IncidentDisplayNames);

            int size = 33 + rowCount + encodedNameBytes;
            var data = new byte[size];
            var span = data.AsSpan();
            int p = 0;
            span[p++] = 1;
            WriteInt32(span, ref p, view.ViewerPlayerId);
            WriteInt32(span, ref p, view.SettlementId);
            WriteUInt64(span, ref p, view.MemberKeyOrderHash);
            WriteUInt64(span, ref p, view.IncidentKeyOrderHash);
            WriteInt32(span, ref p, view.MemberDisplayNames.Count);
            // slot is reset so the write pass reads encodedLengths in the same row order in which
            // the measure pass filled it.
            slot = 0;
            WriteNames(view.MemberDisplayNames, encodedLengths, ref slot, span, ref p);
            WriteInt32(span, ref p, view.IncidentDisplayNames.Count);
            WriteNames(view.IncidentDisplayNames, encodedLengths, ref slot, span, ref p);
            return data;

            void Measure(IReadOnlyList<string> names)
            {
                for (int i = 0; i < names.Count; i++)
                {
                    int encoded = MeasureName(names[i], remaining);
                    encodedLengths[slot++] = (byte)encoded;
                    remaining -= encoded;
                    encodedNameBytes += encoded;
                }
            }
        }

        public static SettlementDisplayNameStateView? FromBytes(ReadOnlySpan<byte> data)
        {
            int p = 0;
            ProtocolBinaryIO.EnsureRemaining(data, p, 1, "settlement display-name marker");
            byte marker = data[p++];
            if (marker == 0)
            {
                // An empty marker must be the whole payload.
                if (p != data.Length) throw new InvalidDataException("SettlementDisplayNameState empty payload has trailing bytes.");
                return null;
            }
            if (marker != 1)
                throw new InvalidDataException("SettlementDisplayNameState payload has an invalid marker.");

            // These 28 bytes cover the two ids, the two hashes and the member count. The incident
            // count is checked separately, after the member rows, whose length is known only once
            // they are read.
            ProtocolBinaryIO.EnsureRemaining(data, p, 4 + 4 + 8 + 8 + 4, "settlement display-name header");
            int viewerPlayerId = ReadInt32(data, ref p);
            int settlementId = ReadInt32(data, ref p);
            ulong memberKeyOrderHash = ReadUInt64(data, ref p);
            ulong incidentKeyOrderHash = ReadUInt64(data, ref p);
            int memberCount = ReadCount(data, ref p, MaxMemberRows, "member");
            var memberNames = ReadNames(data, ref p, memberCount, "member", out int memberByteCount);
            ProtocolBinaryIO.EnsureRemaining(data, p, 4, "settlement incident display-name count");
            int incidentCount = ReadCount(data, ref p, MaxIncidentRows, "incident");
            var incidentNames = ReadNames(data, ref p, incidentCount, "incident", out int incidentByteCount);
            // Identity and budget checks run after the whole payload has been parsed, so malformed
            // lengths are reported first. They mirror ValidateHeader and the writer's shared
            // 2048-byte budget.
            if (viewerPlayerId <= 0 || settlementId <= 0 || memberKeyOrderHash == 0UL || incidentKeyOrderHash == 0UL)
                throw new InvalidDataException("SettlementDisplayNameState payload has invalid identity.");
            if (memberByteCount + incidentByteCount > MaxTotalNameUtf8Bytes)
                throw new InvalidDataException("SettlementDisplayNameState payload exceeds the aggregate name-byte budget.");
            if (p != data.Length)
                throw new InvalidDataException("SettlementDisplayNameState payload has trailing bytes.");
            return new SettlementDisplayNameStateView(
                viewerPlayerId,
                settlementId,
                memberKeyOrderHash,
                incidentKeyOrderHash,
                memberNames,
                incidentNames);
        }

        /// <summary>
        /// With throwOnInvalidBytes, encoding throws EncoderFallbackException on unpaired
        /// surrogates and decoding throws DecoderFallbackException on malformed bytes, instead of
        /// substituting replacement characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new(
            encoderShouldEmitUTF8Identifier: false,
            throwOnInvalidBytes: true);

        private static void ValidateHeader(SettlementDisplayNameStateView view)
        {
            if (view.MemberDisplayNames is null || view.IncidentDisplayNames is null)
                throw new InvalidDataException("SettlementDisplayNameState requires non-null name lists.");
            if (view.ViewerPlayerId <= 0 ||
                view.SettlementId <= 0 ||
                view.MemberKeyOrderHash == 0UL ||
                view.IncidentKeyOrderHash == 0UL)
            {
                throw new InvalidDataException("SettlementDisplayNameState requires positive identity values.");
            }
            if (view.MemberDisplayNames.Count > MaxMemberRows ||
                view.IncidentDisplayNames.Count > MaxIncidentRows)
            {
                throw new InvalidDataException("SettlementDisplayNameState exceeds its row cap.");
            }
        }

        private static void ValidateEmpty(SettlementDisplayNameStateView view)
        {
            if (view.MemberDisplayNames is null ||
                view.IncidentDisplayNames is null ||
                view.ViewerPlayerId != 0 ||
                view.SettlementId != 0 ||
                view.MemberKeyOrderHash != 0UL ||
                view.IncidentKeyOrderHash != 0UL ||
                view.MemberDisplayNames.Count != 0 ||
                view.IncidentDisplayNames.Count != 0)
            {
                throw new InvalidDataException("SettlementDisplayNameState empty view must match the exact empty state.");
            }
        }

        private static int MeasureName(string name, int remainingNameBytes)
        {
            // Null, empty or whitespace-only names, and any name reached after the budget is
            // spent, take zero bytes. Such a row is still written with length 0 and reads back as
            // an empty string.
            if (remainingNameBytes <= 0 || string.IsNullOrWhiteSpace(name)) return 0;
            // Only the exception matters here: a lone surrogate fails the whole view instead of
            // being turned into a replacement character by EnumerateRunes below.
            try { StrictUtf8.GetByteCount(name); }
            catch (EncoderFallbackException ex)
            { throw new InvalidDataException("SettlementDisplayNameState contains invalid UTF-16.", ex); }
            // 64 equals MaxNameUtf8Bytes, the per-name limit that ReadNames enforces.
            int budget = Math.Min(remainingNameBytes, 64);
            int encoded = 0;
            bool hasNonWhiteSpace = false;
            foreach (var rune in name.EnumerateRunes())
            {
                // The loop stops at the first rune that does not fit, so a name is never cut
                // inside a UTF-8 sequence. For example, 30 three-byte characters with a budget of
                // 64 keep 21 runes (63 bytes), because a 22nd would need 66.
                if (encoded + rune.Utf8SequenceLength > budget) break;
                encoded += rune.Utf8SequenceLength;
                if (!Rune.IsWhiteSpace(rune)) hasNonWhiteSpace = true;
            }
            // A prefix that holds only whitespace drops to 0 bytes, because ReadNames rejects a
            // non-empty blank name.
            return hasNonWhiteSpace ? encoded : 0;
        }

        private static void WriteName(string name, int byteLength, Span<byte> data, ref int offset)
        {
            if (byteLength == 0 || name == null) return;
            int remaining = byteLength;
            // The loop re-walks the same runes MeasureName counted. Because byteLength is the
            // exact byte sum of that prefix, remaining reaches 0 right after the last measured
            // rune.
            foreach (var rune in name.EnumerateRunes())
            {
                if (rune.Utf8SequenceLength > remaining) break;
                // The destination slice is bounded by remaining, so encoding cannot spill past
                // this row's measured bytes.
                int written = rune.EncodeToUtf8(data.Slice(offset, remaining));
                offset += written;
                remaining -= written;
                if (remaining == 0) break;
            }
        }

        private static void WriteNames(
            IReadOnlyList<string> names,
            byte[] encodedLengths,
            ref int slot,
            Span<byte> data,
            ref int offset)
        {
            for (int i = 0; i < names.Count; i++)
            {
                int length = encodedLengths[slot++];
                // Each row is one length byte followed by its UTF-8 bytes; a zero length writes
                // only the length byte.
                data[offset++] = (byte)length;
                WriteName(names[i], length, data, ref offset);
            }
        }

        private static string[] ReadNames(
            ReadOnlySpan<byte> data,
            ref int offset,
            int count,
            string label,
            out int aggregateByteCount)
        {
            var result = new string[count];
            aggregateByteCount = 0;
            for (int i = 0; i < count; i++)
            {
                ProtocolBinaryIO.EnsureRemaining(data, offset, 1, $"settlement {label} display-name[{i}] length");
                int byteCount = data[offset++];
                // A length above 64 cannot come from ToBytes and is rejected before any decoding.
                if (byteCount > MaxNameUtf8Bytes)
                    throw new InvalidDataException($"SettlementDisplayNameState has an invalid {label} name length.");
                ProtocolBinaryIO.EnsureRemaining(data, offset, byteCount, $"settlement {label} display-name[{i}]");
                string name;
                try { name = StrictUtf8.GetString(data.Slice(offset, byteCount)); }
                catch (DecoderFallbackException ex)
                { throw new InvalidDataException($"SettlementDisplayNameState has invalid UTF-8 in {label} name[{i}].", ex); }
                offset += byteCount;
                // The running total is returned so FromBytes can enforce the 2048-byte budget
                // across both lists combined.
                aggregateByteCount += byteCount;
                // This mirrors MeasureName: a non-empty name must contain at least one
                // non-whitespace character.
                if (byteCount > 0 && string.IsNullOrWhiteSpace(name))
                    throw new InvalidDataException("SettlementDisplayNameState contains a blank non-empty name.");
                result[i] = name;
            }
            return result;
        }

        private static int ReadCount(ReadOnlySpan<byte> data, ref int offset, int max, string label)
        {
            // Callers must have ensured that four bytes remain. The count is range-checked against
            // the list's cap before any array is allocated.
            int count = ReadInt32(data, ref offset);
            if (count < 0 || count > max)
                throw new InvalidDataException($"SettlementDisplayNameState has an invalid {label} count.");
            return count;
        }

        private static void WriteInt32(Span<byte> data, ref int offset, int value)
        {
            BinaryPrimitives.WriteInt32LittleEndian(data.Slice(offset, sizeof(int)), value);
            offset += sizeof(int);
        }

        private static int ReadInt32(ReadOnlySpan<byte> data, ref int offset)
        {
            int value = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(offset, sizeof(int)));
            offset += sizeof(int);
            return value;
        }

        private static void WriteUInt64(Span<byte> data, ref int offset, ulong value)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(data.Slice(offset, sizeof(ulong)), value);
            offset += sizeof(ulong);
        }

        private static ulong ReadUInt64(ReadOnlySpan<byte> data, ref int offset)
        {
            ulong value = BinaryPrimitives.ReadUInt64LittleEndian(data.Slice(offset, sizeof(ulong)));
            offset += sizeof(ulong);
            return value;
        }
    }

    public static class SettlementDisplayNameIdentity
    {
        public static ulong ComputeMemberKeyOrderHash(IReadOnlyList<SettlementMemberEntry> members)
        {
            // The hash covers the row count and every key in list order, so reordering, adding or
            // changing rows changes it.
            ulong hash = Start(members.Count);
            for (int i = 0; i < members.Count; i++) hash = AddKey(hash, members[i].MemberKey);
            // 0 is remapped to 1 because the serializer treats a zero hash as the empty state and
            // rejects it in a content view.
            return hash == 0UL ? 1UL : hash;
        }

        public static ulong ComputeIncidentKeyOrderHash(IReadOnlyList<SettlementIncidentEntry> incidents)
        {
            ulong hash = Start(incidents.Count);
            for (int i = 0; i < incidents.Count; i++) hash = AddKey(hash, incidents[i].AggressorKey);
            return hash == 0UL ? 1UL : hash;
        }

        private static ulong Start(int count)
        {
            // These are the 64-bit FNV-1a offset basis and prime. The count's four bytes are mixed
            // lowest first, whatever the machine's byte order.
            ulong hash = 14695981039346656037UL;
            for (int shift = 0; shift < sizeof(int) * 8; shift += 8)
            {
                hash ^= (byte)(count >> shift);
                hash *= 1099511628211UL;
            }
            return hash;
        }

        private static ulong AddKey(ulong hash, string key)
        {
            // Hash canonical Unicode scalar bytes rather than UTF-16 surrogate
            // units, so every standards-conforming reader agrees on this hash.
            foreach (var rune in (key ?? string.Empty).EnumerateRunes())
            {
                // Each scalar value contributes four bytes, lowest first, so a supplementary
                // character such as U+1F600 hashes as one value rather than as two surrogate
                // units.
                uint value = (uint)rune.Value;
                for (int shift = 0; shift < sizeof(uint) * 8; shift += 8)
                {
                    hash ^= (byte)(value >> shift);
                    hash *= 1099511628211UL;
                }
            }
            // The 0xFF byte closes each key, so keys split differently across rows give different
            // byte streams: ["ab", ""] hashes a, b, FF, FF while ["a", "b"] hashes a, FF, b, FF.
            hash ^= 0xFFUL;
            hash *= 1099511628211UL;
            return hash;
        }
    }
}
