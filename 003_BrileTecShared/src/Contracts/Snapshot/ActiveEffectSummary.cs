/*
 * Packs one active status effect into a small value: type id, remaining ticks, stack count and a
 * magnitude kept in hundredths in one byte, with conversions back to the effect enum and a float.
 */
using System;
using CombatCore.Status;

namespace BrileTec.Shared.Contracts.Snapshot;

public readonly struct ActiveEffectSummary
{
    public ActiveEffectSummary(byte type, ushort remainingTicks, byte magnitudeCenti, byte stackCount = 1)
    {
        Type = type;
        RemainingTicks = remainingTicks;
        MagnitudeCenti = magnitudeCenti;
        StackCount = stackCount;
    }

    public byte Type { get; }

    public ushort RemainingTicks { get; }

    public byte MagnitudeCenti { get; }

    public byte StackCount { get; }

    public StatusEffectType EffectType => (StatusEffectType)Type;

    public float Magnitude => MagnitudeCenti / 100f;

    public static byte QuantizeMagnitude(float magnitude)
    {
        if (magnitude <= 0f)
        {
            return 0;
        }

        // For example, 1.234 rounds to 123, while 3.0 gives 300 and clamps to 255, so any
        // magnitude above 2.55 saturates.
        int value = (int)MathF.Round(magnitude * 100f);
        return (byte)Math.Clamp(value, 0, byte.MaxValue);
    }
}
