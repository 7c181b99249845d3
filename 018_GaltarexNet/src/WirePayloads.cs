using System.Buffers.Binary;
using System.Numerics;

namespace Galtarex.Net;

/// <summary>
/// The binary envelope bodies, little-endian, fixed length. A reader refuses a body of the wrong
/// length or one that carries a non-finite float.
/// </summary>
public static class WirePayloads
{
    /// <summary>Hotbar slots a challenger can cast from (keys 1–4).</summary>
    public const int SkillSlots = 4;

    // Ping / Pong: an 8-byte nonce.
    public static byte[] WritePing(long nonce)
    {
        var body = new byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(body, nonce);
        return body;
    }

    public static bool TryReadPing(ReadOnlySpan<byte> body, out long nonce)
    {
        nonce = body.Length == 8 ? BinaryPrimitives.ReadInt64LittleEndian(body) : 0;
        return body.Length == 8;
    }

    // ChallengerInput: moveX, moveZ (f32), flags (u8), attack direction X, Z (f32) — 17 bytes.
    public static byte[] WriteChallengerInput(float moveX, float moveZ, ChallengerInputFlags flags, float attackX, float attackZ)
    {
        var body = new byte[17];
        WriteSingle(body, 0, moveX);
        WriteSingle(body, 4, moveZ);
        body[8] = (byte)flags;
        WriteSingle(body, 9, attackX);
        WriteSingle(body, 13, attackZ);
        return body;
    }

    public static bool TryReadChallengerInput(ReadOnlySpan<byte> body,
        out float moveX, out float moveZ, out ChallengerInputFlags flags, out float attackX, out float attackZ)
    {
        var ok = body.Length == 17;
        moveX = ok ? ReadSingle(body, 0) : 0;
        moveZ = ok ? ReadSingle(body, 4) : 0;
        flags = ok ? (ChallengerInputFlags)body[8] : ChallengerInputFlags.None;
        attackX = ok ? ReadSingle(body, 9) : 0;
        attackZ = ok ? ReadSingle(body, 13) : 0;
        return ok && AllFinite(moveX, moveZ, attackX, attackZ);
    }

    // CastSkill: slot (u8, below SkillSlots), aim X, Z (f32) — 9 bytes.
    public static byte[] WriteCastSkill(byte slot, float aimX, float aimZ) => WriteSlotAim(slot, aimX, aimZ);

    public static bool TryReadCastSkill(ReadOnlySpan<byte> body, out byte slot, out float aimX, out float aimZ) =>
        TryReadSlotAim(body, out slot, out aimX, out aimZ) && slot < SkillSlots;

    // FireTrigger: creator slot (u8), aim X, Z (f32) — 9 bytes.
    public static byte[] WriteFireTrigger(byte slot, float aimX, float aimZ) => WriteSlotAim(slot, aimX, aimZ);

    public static bool TryReadFireTrigger(ReadOnlySpan<byte> body, out byte slot, out float aimX, out float aimZ) =>
        TryReadSlotAim(body, out slot, out aimX, out aimZ);

    // PossessCreature / MasterBasicAttack: an entity id (i32) — 4 bytes.
    public static byte[] WriteEntityId(int entityId)
    {
        var body = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(body, entityId);
        return body;
    }

    public static bool TryReadEntityId(ReadOnlySpan<byte> body, out int entityId)
    {
        entityId = body.Length == 4 ? BinaryPrimitives.ReadInt32LittleEndian(body) : 0;
        return body.Length == 4;
    }

    // MasterSteer: heading X, Z on the ground (f32; zero holds still), wants to run (u8) — 9 bytes.
    public static byte[] WriteSteer(Vector2 heading, bool wantsToRun)
    {
        var body = new byte[9];
        WriteSingle(body, 0, heading.X);
        WriteSingle(body, 4, heading.Y);
        body[8] = wantsToRun ? (byte)1 : (byte)0;
        return body;
    }

    public static bool TryReadSteer(ReadOnlySpan<byte> body, out Vector2 heading, out bool wantsToRun)
    {
        var ok = body.Length == 9 && body[8] <= 1;
        heading = ok ? new Vector2(ReadSingle(body, 0), ReadSingle(body, 4)) : Vector2.Zero;
        wantsToRun = ok && body[8] == 1;
        return ok && AllFinite(heading.X, heading.Y);
    }

    private static byte[] WriteSlotAim(byte slot, float aimX, float aimZ)
    {
        var body = new byte[9];
        body[0] = slot;
        WriteSingle(body, 1, aimX);
        WriteSingle(body, 5, aimZ);
        return body;
    }

    private static bool TryReadSlotAim(ReadOnlySpan<byte> body, out byte slot, out float aimX, out float aimZ)
    {
        var ok = body.Length == 9;
        slot = ok ? body[0] : (byte)0;
        aimX = ok ? ReadSingle(body, 1) : 0;
        aimZ = ok ? ReadSingle(body, 5) : 0;
        return ok && AllFinite(aimX, aimZ);
    }

    private static void WriteSingle(byte[] body, int offset, float value) =>
        BinaryPrimitives.WriteSingleLittleEndian(body.AsSpan(offset), value);

    private static float ReadSingle(ReadOnlySpan<byte> body, int offset) =>
        BinaryPrimitives.ReadSingleLittleEndian(body[offset..]);

    private static bool AllFinite(params ReadOnlySpan<float> values)
    {
        foreach (var value in values)
        {
            if (!float.IsFinite(value))
                return false;
        }
        return true;
    }
}
