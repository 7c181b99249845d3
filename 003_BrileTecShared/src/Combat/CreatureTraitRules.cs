/*
 * Turns a creature's trait tiers into multipliers, movement tuning and display text, with every
 * tier other than II or III treated as tier I. Ranked archetypes override the profile's Agility,
 * and the tuning from Tracking drives TurnTowards, which rotates a facing by at most a time-scaled
 * angle per call. DescribeAgility formats the same tuning values for display, so changing Tracking
 * also changes the text.
 */
using System;
using System.Numerics;
using BrileTec.Shared.GameData;

namespace BrileTec.Shared.Combat;

/// <summary>Pure trait formulae for creatures.</summary>
public static class CreatureTraitRules
{
    /// <summary>Ranked archetypes grant Agility III regardless of the character's selected trait.</summary>
    public static bool HasRankBenefits(byte archetype) =>
        archetype is 4 or 6 or 7 ? true : false;

    /// <summary>
    /// Archetypes 4, 6 and 7 ignore the profile's Agility and always get tier III.
    /// </summary>
    public static TraitTier EffectiveAgility(
        CreatureTraitProfile traits,
        byte archetype) => HasRankBenefits(archetype) ? TraitTier.III : traits.Agility;

    /// <summary>
    /// Any tier that is not II or III, including unexpected enum values, falls through to the
    /// weakest tuning.
    /// </summary>
    public static AgilityTracking Tracking(TraitTier tier) => tier switch
    {
        TraitTier.II => new(0.65f, 240, 3, 0.2f),
        TraitTier.III => new(0.85f, 360, 1, 0.4f),
        _ => new(0.35f, 120, 6, 0)
    };

    public static float OutgoingKnockback(TraitTier tier) => tier switch
    {
        TraitTier.II => 1.25f,
        TraitTier.III => 1.5f,
        _ => 1
    };

    public static float IncomingKnockback(TraitTier tier) => tier == TraitTier.III ? 0.75f : 1;
    public static float CuttingMultiplier(TraitTier tier) => tier == TraitTier.III ? 3 : 1;
    /// <summary>
    /// The check is an ordering comparison, so tier II, tier III and any higher enum value get the
    /// discount.
    /// </summary>
    public static float ManaCostMultiplier(TraitTier tier) => tier < TraitTier.II ? 1 : 0.75f;
    public static float CooldownMultiplier(TraitTier tier) => tier < TraitTier.II ? 1 : 0.75f;
    public static float MagicDamageMultiplier(TraitTier tier) => tier < TraitTier.II ? 1 : 1.1f;

    /// <summary>
    /// Only Defence III has this reduction, and only while the character is above 25% of normal
    /// maximum health and not injured.
    /// </summary>
    public static float DefenceDamageMultiplier(TraitTier tier, float health, float normalMaximum, bool injured) =>
        tier == TraitTier.III && !injured && health > normalMaximum * 0.25f ? 0.75f : 1;

    /// <summary>
    /// Moves only the partial turn budget permitted for the elapsed time.
    /// </summary>
    public static Vector2 TurnTowards(Vector2 current, Vector2 desired, AgilityTracking tuning, float seconds)
    {
        // A desired vector shorter than 0.001 gives no direction to turn toward, so the facing is
        // kept.
        if (desired.LengthSquared() < 1e-6f) return current;
        desired = Vector2.Normalize(desired);
        // With no usable current facing there is nothing to rotate from, so the result snaps
        // straight to the desired direction.
        if (current.LengthSquared() < 1e-6f) return desired;
        current = Vector2.Normalize(current);
        // Atan2 of the 2D cross product and the dot product gives the signed angle from current to
        // desired, positive counterclockwise; current (1,0) and desired (0,1) give cross 1 and dot
        // 0, so π/2.
        var signed = MathF.Atan2(
            current.X * desired.Y - current.Y * desired.X,
            Vector2.Dot(current, desired));
        // Angles inside the deadband return the unchanged facing, so small offsets cause no
        // turning.
        if (MathF.Abs(signed) <= tuning.DeadbandDegrees * MathF.PI / 180) return current;
        // Negative elapsed time becomes a zero budget; 240 degrees per second over 0.5 s gives 120
        // degrees, about 2.09 radians.
        var budget = tuning.DegreesPerSecond * MathF.PI / 180 * MathF.Max(0, seconds);
        // Clamping keeps a single call from turning past the budget in either direction.
        var clamped = Math.Clamp(signed, -budget, budget);
        // Standard 2D rotation of the normalised current vector, so the result stays unit length.
        return new(
            current.X * MathF.Cos(clamped) - current.Y * MathF.Sin(clamped),
            current.X * MathF.Sin(clamped) + current.Y * MathF.Cos(clamped));
    }

    public static string Roman(TraitTier tier) => tier switch
    {
        TraitTier.II => "II",
        TraitTier.III => "III",
        _ => "I"
    };

    public static string DescribeStrength(TraitTier tier) => tier switch
    {
        TraitTier.II => "25% stronger knockback. Critical hits: 20% chance of 0.75s stun; normal hits: 10% chance of 0.5s stun. 2s stun immunity afterwards.",
        TraitTier.III => "50% stronger knockback; cutting chance x3. Critical hits: 20% chance of 0.75s stun; normal hits: 10% chance of 0.5s stun. 2s stun immunity afterwards.",
        _ => "Ordinary attack strength."
    };

    public static string DescribeDefence(TraitTier tier) => tier switch
    {
        TraitTier.II => "Short reactive dodges without invulnerability; heals 0.15% maximum health per second.",
        TraitTier.III => "Short reactive dodges and slow healing. Defensive reaction skill; 25% less knockback. 25% damage reduction above 25% health while all limbs are intact.",
        _ => "Ordinary defensive behavior. Armour and resistances apply separately."
    };

    public static string DescribeAgility(TraitTier tier)
    {
        // The P0 format turns fractions into whole percentages in the current culture.
        var movement = Tracking(tier);
        return
            $"Tracks the committed target through {movement.Window:P0} of preparation to contact; " +
            $"turns up to {movement.DegreesPerSecond:0} degrees/s. Charges steer through " +
            $"{movement.ChargeWindow:P0} of travel, up to 60 degrees total.";
    }

    public static string DescribeMagic(TraitTier tier) => tier switch
    {
        TraitTier.II => "25% lower mana costs and cooldowns; 10% more magic damage. Qualifying hits refund 20% per distinct player or elite, up to 60%.",
        TraitTier.III => "25% lower mana costs and cooldowns; 10% more magic damage. Qualifying hits refund 20% per distinct player or elite, up to 60%. Defensive blink and repulsion aura.",
        _ => "Ordinary authored spellcasting."
    };
}
