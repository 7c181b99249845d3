/*
 * Checks that DeterministicSerializer writes and reads each supported type at a shared running
 * offset. Every call advances the offset by exactly the bytes it used. Out-of-range reads and
 * writes throw and leave the offset where it was. It also checks that AuthoritativeScalar rounds
 * to thousandths and that Clamp01 maps NaN to zero.
 */
using System.Numerics;
using CombatCore.Determinism;

namespace CombatCore.Tests;

public class DeterministicSerializerTests
{
    [Fact]
    public void EachTypeRoundTripsAtARunningOffset()
    {
        var position = new Vector3(1.5f, -2f, 3.25f);
        // The layout is int32 (4), single (4), byte (1), bool (1), two strings and a Vector3 of
        // three singles (12). The string sizes come from GetStringSize, so the buffer size and the
        // writers have to agree.
        int size = 4 + 4 + 1 + 1 + DeterministicSerializer.GetStringSize("Zoë") + DeterministicSerializer.GetStringSize(null) + 12;
        var buffer = new byte[size];
        int offset = 0;
        DeterministicSerializer.WriteInt32(buffer, ref offset, -123456);
        DeterministicSerializer.WriteSingle(buffer, ref offset, 0.1f);
        DeterministicSerializer.WriteByte(buffer, ref offset, 200);
        DeterministicSerializer.WriteBool(buffer, ref offset, true);
        DeterministicSerializer.WriteString(buffer, ref offset, "Zoë");
        DeterministicSerializer.WriteString(buffer, ref offset, null);
        DeterministicSerializer.WriteVector3(buffer, ref offset, position);
        // An offset equal to size shows that each writer advanced by exactly the width counted
        // above, including what GetStringSize reported for both strings.
        Assert.Equal(size, offset);
        // The string goes out as the settlement readers expect it: a little-endian byte count,
        // then UTF-8 ("ë" takes two bytes).
        Assert.Equal(new byte[] { 4, 0, 0, 0, (byte)'Z', (byte)'o', 0xC3, 0xAB }, buffer[10..18]);

        // Reading restarts at zero and must follow the same order as the writes, since nothing in
        // the buffer marks where a field begins.
        offset = 0;
        Assert.Equal(-123456, DeterministicSerializer.ReadInt32(buffer, ref offset));
        // 0.1f compares equal after the round trip, so the float's bits come back unchanged rather
        // than being rounded.
        Assert.Equal(0.1f, DeterministicSerializer.ReadSingle(buffer, ref offset));
        Assert.Equal(200, DeterministicSerializer.ReadByte(buffer, ref offset));
        Assert.True(DeterministicSerializer.ReadBool(buffer, ref offset));
        Assert.Equal("Zoë", DeterministicSerializer.ReadString(buffer, ref offset));
        // The null written above reads back as null, not as an empty string.
        Assert.Null(DeterministicSerializer.ReadString(buffer, ref offset));
        Assert.Equal(position, DeterministicSerializer.ReadVector3(buffer, ref offset));
        Assert.Equal(size, offset);
    }

    [Fact]
    public void ShortBufferIsRefusedAndTheOffsetStays()
    {
        var buffer = new byte[6];
        int offset = 3;
        // From offset 3 of a 6-byte buffer only 3 bytes remain, which is fewer than the 4 an int32
        // or a single needs. "ab" needs its 4-byte prefix plus 2 bytes.
        Assert.Throws<ArgumentOutOfRangeException>(() => DeterministicSerializer.ReadInt32(buffer, ref offset));
        Assert.Throws<ArgumentOutOfRangeException>(() => DeterministicSerializer.WriteSingle(buffer, ref offset, 1f));
        Assert.Throws<ArgumentOutOfRangeException>(() => DeterministicSerializer.WriteString(buffer, ref offset, "ab"));
        // None of the three failed calls moved the offset, so the bounds are checked before
        // anything is advanced.
        Assert.Equal(3, offset);

        // A length prefix that runs past the end, or below the null marker, is refused too.
        offset = 0;
        // A prefix of 5 at bytes 0 to 3 leaves only 2 bytes after it, so reading the string must
        // fail.
        DeterministicSerializer.WriteInt32(buffer, ref offset, 5);
        offset = 0;
        Assert.Throws<ArgumentOutOfRangeException>(() => DeterministicSerializer.ReadString(buffer, ref offset));
        // The failed read left the offset at 0, so this write replaces the prefix with -2 at the
        // same place.
        DeterministicSerializer.WriteInt32(buffer, ref offset, -2);
        offset = 0;
        Assert.Throws<ArgumentOutOfRangeException>(() => DeterministicSerializer.ReadString(buffer, ref offset));
        Assert.Equal(0, offset);
    }

    [Fact]
    public void AuthoritativeScalarRoundsToThousandthsAndClamp01DropsNaN()
    {
        // 12.3456 comes back as 12.346, which is rounded to three decimals rather than truncated.
        Assert.Equal(12.346f, AuthoritativeScalar.FromFloat(12.3456f).ToSingle());
        // The test expects this negative input to become -0.002, not -0.001.
        Assert.Equal(-0.002f, AuthoritativeScalar.FromFloat(-0.0015f).ToSingle());
        // 1.0004 and 0.9996 both round to 1.000, so the two scalars compare equal.
        Assert.Equal(AuthoritativeScalar.FromFloat(1.0004f), AuthoritativeScalar.FromFloat(0.9996f));
        Assert.Equal(0f, DeterministicMathPolicy.Clamp01(float.NaN));
        Assert.Equal(1f, DeterministicMathPolicy.Clamp01(3f));
    }
}
