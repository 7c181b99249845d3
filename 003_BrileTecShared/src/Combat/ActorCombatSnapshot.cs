using System.Collections.Immutable;

namespace BrileTec.Shared.Combat;

/// <summary>
/// Complete, immutable combat stats for one actor.
/// Source/current life remains on the character; this is the part rendered,
/// resynchronized, and released together.
/// </summary>
public sealed record ActorCombatSnapshot
{
    public CreatureTraitProfile Traits { get; init; } = new();
    public TraitTier EffectiveAgility { get; init; } = TraitTier.I;
    public float Mana { get; init; }
    public float MaximumMana { get; init; }
    public ImmutableArray<LimbInjury> Injuries { get; init; } = [];

    public int GuardUntilTick { get; init; }
    public int DodgeUntilTick { get; init; }
    public int StrengthStunImmuneUntilTick { get; init; }

    // -1 is the exact sentinel for "no spell is in progress". Tick 0 is a
    // valid first-tick result, so it cannot stand for inactive state.
    public int RestorationTick { get; init; } = -1;
    public uint RestoredMask { get; init; }
    public uint DeathMissingMask { get; init; }

    public uint DisabledEquipmentLimbs { get; init; }

    /// <summary>
    /// Derived on every read from Injuries, one bit per injured limb. It is not stored, so it
    /// cannot drift from the injury list, and duplicate limbs collapse into one bit.
    /// </summary>
    public uint MissingMask
    {
        get {
            uint m = 0;
            // A default ImmutableArray throws when enumerated, for example when the initializer is
            // bypassed. Treat it as having no injuries.
            if (!Injuries.IsDefault)
                foreach (var injury in Injuries)
                    m |= LimbInjuryRules.Bit(injury.Limb);
            return m;
        }
    }
}
