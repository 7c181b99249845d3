/*
 * Holds per-entity status effects in compact form for networking. Each effect is a type byte, a
 * count of remaining ticks and a magnitude in hundredths packed into one byte. Entries group
 * effects by entity id, and null lists passed to the constructors become empty arrays.
 */
using System;
using System.Collections.Generic;

namespace BrileTec.Shared.Networking;

public readonly struct ActiveEffectSummary
{
    public ActiveEffectSummary(byte type, ushort remainingTicks, byte magnitudeCenti)
    {
        Type = type;
        RemainingTicks = remainingTicks;
        MagnitudeCenti = magnitudeCenti;
    }

    public byte Type { get; }

    public ushort RemainingTicks { get; }

    public byte MagnitudeCenti { get; }

    /// <summary>
    /// A plain cast, so an unrecognised byte yields an unnamed enum value rather than an error.
    /// </summary>
    public CombatCore.Status.StatusEffectType EffectType => (CombatCore.Status.StatusEffectType)Type;

    public float Magnitude => MagnitudeCenti / 100.0f;

    /// <summary>
    /// Stores hundredths: 1.234 becomes 123, anything at or below 0 becomes 0, and 3.0 (300) is
    /// capped at 255, so the largest magnitude kept is 2.55.
    /// </summary>
    public static byte QuantizeMagnitude(float magnitude)
    {
        if (magnitude <= 0.0f)
        {
            return 0;
        }

        int qint = (int)MathF.Round(magnitude * 100.0f);
        return (byte)Math.Clamp(qint, 0, 255);
    }
}

public readonly struct StatusEffectEntrySnapshot
{
    public StatusEffectEntrySnapshot(int entityId, byte activeCount, IReadOnlyList<ActiveEffectSummary> effects)
    {
        EntityId = entityId;
        ActiveCount = activeCount;
        Effects = effects ?? Array.Empty<ActiveEffectSummary>();
    }

    public int EntityId { get; }

    public byte ActiveCount { get; }

    public IReadOnlyList<ActiveEffectSummary> Effects { get; }
}

public sealed class StatusEffectStateSnapshot
{
    public const int MaxEffectsPerEntity = 4;

    public StatusEffectStateSnapshot(IReadOnlyList<StatusEffectEntrySnapshot> entries)
    {
        Entries = entries ?? Array.Empty<StatusEffectEntrySnapshot>();
    }

    public IReadOnlyList<StatusEffectEntrySnapshot> Entries { get; }

    public static StatusEffectStateSnapshot Empty { get; } =
        new StatusEffectStateSnapshot(Array.Empty<StatusEffectEntrySnapshot>());
}
