/*
 * Packs the full list of birds into fixed 70-byte rows after a 5-byte header holding a version
 * byte and the bird count, and reads them back. Both directions run every bird through the same
 * Validate checks and reject repeated entity ids, so a decoded list obeys the same rules as an
 * encoded one. Decoding requires the byte length to match the declared count exactly, which lets
 * the row reads proceed without further bounds checks.
 */
using System.Buffers.Binary;
using System.Numerics;
using BrileTec.Shared.Contracts.Snapshot;
using BrileTec.Shared.World;

namespace BrileTec.Shared.Networking;

/// <summary>
/// Fixed-size bird rows inside the already size-bounded player payload.
/// </summary>
public static class BirdSectionSerializer
{
    private const byte Version = 1;
    private const int HeaderSize = 5;
    /// <summary>
    /// Four ints (16), palette and activity bytes (2), position and velocity vectors (24), heading
    /// (4), phase tick and revision (8), destination (12) and destination heading (4) add up to 70.
    /// </summary>
    private const int RowSize = 70;
    /// <summary>
    /// At the cap a section is 5 + 63 × 70 = 4415 bytes.
    /// </summary>
    public const int MaximumBirds = 63;

    /// <summary>Encodes the complete set of living birds.</summary>
    public static byte[] ToBytes(IReadOnlyList<BirdSnapshot> birds)
    {
        // Checked before allocating, so the buffer can never exceed 4415 bytes.
        if (birds.Count > MaximumBirds) throw new InvalidDataException("Too many birds.");
        byte[] bytes = new byte[HeaderSize + birds.Count * RowSize];
        bytes[0] = Version;
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(1), birds.Count);
        int offset = HeaderSize;
        HashSet<int> ids = new();
        for (int i = 0; i < birds.Count; i++)
        {
            BirdSnapshot bird = birds[i];
            // Validation and the duplicate check run before a bird's row is written, so a failure
            // throws before that row is filled.
            Validate(bird);
            if (!ids.Add(bird.EntityId)) throw new InvalidDataException("Duplicate bird identity.");
            WriteInt(bytes, ref offset, bird.EntityId);
            WriteInt(bytes, ref offset, bird.ArenaIndex);
            WriteInt(bytes, ref offset, bird.TreeIndex);
            WriteInt(bytes, ref offset, bird.Branch);
            bytes[offset++] = bird.Palette;
            bytes[offset++] = (byte)bird.Activity;
            WriteVector(bytes, ref offset, bird.Position);
            WriteVector(bytes, ref offset, bird.Velocity);
            WriteFloat(bytes, ref offset, bird.Heading);
            WriteInt(bytes, ref offset, bird.PhaseTick);
            WriteInt(bytes, ref offset, bird.Revision);
            WriteVector(bytes, ref offset, bird.Destination);
            WriteFloat(bytes, ref offset, bird.DestinationHeading);
        }

        return bytes;
    }

    public static IReadOnlyList<BirdSnapshot> FromBytes(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < HeaderSize || bytes[0] != Version) throw new InvalidDataException("Invalid bird section header.");
        int count = BinaryPrimitives.ReadInt32LittleEndian(bytes[1..]);
        // The count is capped before the multiplication, so it cannot overflow; the length must
        // match exactly, so two birds need 5 + 140 = 145 bytes and both missing and trailing bytes
        // fail.
        if (count < 0 || count > MaximumBirds || bytes.Length != HeaderSize + count * RowSize)
            throw new InvalidDataException("Invalid bird section length.");
        BirdSnapshot[] result = new BirdSnapshot[count];
        HashSet<int> ids = new();
        int offset = HeaderSize;
        for (int i = 0; i < count; i++)
        {
            int id = ReadInt(bytes, ref offset);
            int arena = ReadInt(bytes, ref offset);
            int tree = ReadInt(bytes, ref offset);
            int branch = ReadInt(bytes, ref offset);
            byte palette = bytes[offset++];
            // The activity byte is cast without a check here; Validate rejects values outside
            // Perched to Flying once the row is read.
            BirdActivity activity = (BirdActivity)bytes[offset++];
            Vector3 position = ReadVector(bytes, ref offset);
            Vector3 velocity = ReadVector(bytes, ref offset);
            float heading = ReadFloat(bytes, ref offset);
            int phase = ReadInt(bytes, ref offset);
            int revision = ReadInt(bytes, ref offset);
            Vector3 destination = ReadVector(bytes, ref offset);
            float destinationHeading = ReadFloat(bytes, ref offset);
            BirdSnapshot bird = new(
                id,
                arena,
                tree,
                branch,
                palette,
                activity,
                position,
                velocity,
                heading,
                phase,
                revision,
                destination,
                destinationHeading);
            // Decoded rows get the same checks as encoded ones, and a repeated id anywhere in the
            // section rejects it.
            Validate(bird);
            if (!ids.Add(id)) throw new InvalidDataException("Duplicate bird identity.");
            result[i] = bird;
        }

        // Wrapped read-only so callers cannot replace entries in the array.
        return Array.AsReadOnly(result);
    }

    private static void Validate(BirdSnapshot bird)
    {
        // Checks run in order and only the first failing field is named: ids must be positive,
        // branch 0 to 3, palette 0 to 2, tree, phase tick and revision non-negative, the arena
        // valid for WorldArenaIndices, and all vectors and headings finite.
        string? problem =
            bird.EntityId <= 0 ? "identity" :
            bird.TreeIndex < 0 ? "tree" :
            bird.Branch is < 0 or > 3 ? "branch" :
            bird.Palette > 2 ? "palette" :
            bird.Activity is < BirdActivity.Perched or > BirdActivity.Flying ? "activity" :
            bird.PhaseTick < 0 ? "phase tick" :
            bird.Revision < 0 ? "revision" :
            !WorldArenaIndices.IsValid(bird.ArenaIndex) ? "arena" :
            !Finite(bird.Position) ? "position" :
            !Finite(bird.Velocity) ? "velocity" :
            !Finite(bird.Destination) ? "destination" :
            !float.IsFinite(bird.Heading) ? "heading" :
            !float.IsFinite(bird.DestinationHeading) ? "destination heading" :
            null;
        if (problem is not null)
            throw new InvalidDataException($"Invalid bird state: {problem} (bird {bird.EntityId}).");
    }

    private static bool Finite(Vector3 v) =>
        float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    private static void WriteInt(Span<byte> bytes, ref int at, int value)
    {
        BinaryPrimitives.WriteInt32LittleEndian(bytes[at..], value);
        at += 4;
    }

    private static void WriteFloat(Span<byte> bytes, ref int at, float value) =>
        WriteInt(bytes, ref at, BitConverter.SingleToInt32Bits(value));

    private static void WriteVector(Span<byte> bytes, ref int at, Vector3 v)
    {
        WriteFloat(bytes, ref at, v.X);
        WriteFloat(bytes, ref at, v.Y);
        WriteFloat(bytes, ref at, v.Z);
    }

    private static int ReadInt(ReadOnlySpan<byte> bytes, ref int at)
    {
        int value = BinaryPrimitives.ReadInt32LittleEndian(bytes[at..]);
        at += 4;
        return value;
    }

    private static float ReadFloat(ReadOnlySpan<byte> bytes, ref int at) =>
        BitConverter.Int32BitsToSingle(ReadInt(bytes, ref at));

    private static Vector3 ReadVector(ReadOnlySpan<byte> bytes, ref int at) =>
        new(ReadFloat(bytes, ref at), ReadFloat(bytes, ref at), ReadFloat(bytes, ref at));
}
