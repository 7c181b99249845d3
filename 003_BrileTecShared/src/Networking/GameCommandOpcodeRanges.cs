namespace BrileTec.Shared.Networking;

public static class GameCommandOpcodeRanges
{
    public const byte MaxAssignedAldetoOpcode = 0x6D;

    public const byte AldetoReservedEndExclusive = 0x50;

    public const byte AldetoExtendedStart = 0x61;

    public const byte BridgeRtsStart = 0x50;

    public const byte BridgeRtsEnd = 0x60;

    public const byte GamePrivateStart = 0xE0;

    /// <summary>
    /// 0x50 through 0x60 inclusive, plus 0xE0 and up. Together with IsAldetoOpcode, this covers
    /// every byte value exactly once.
    /// </summary>
    public static bool IsPeerGated(byte opcode)
    {
        return (opcode is >= BridgeRtsStart and <= BridgeRtsEnd)
            || opcode >= GamePrivateStart;
    }

    public static bool IsAldetoOpcode(byte opcode)
    {
        return opcode < AldetoReservedEndExclusive
            || (opcode >= AldetoExtendedStart && opcode < GamePrivateStart);
    }
}
