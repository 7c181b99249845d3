/*
 * Maps a creature class to a fixed behaviour profile and copies it onto an AI agent, letting
 * per-asset AI settings override each field. Stamp first resets traits, cutting and mana state
 * from the creature definition or fresh defaults. It then writes class values, with any override
 * in the AI definition taking precedence field by field. An ability name is parsed without regard
 * to case, and a cooldown is written only when an ability results.
 */
using BrileTec.Shared.Combat;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.AI;

/// <summary>
/// Stamps a <see cref="CreatureClass"/>'s behaviour profile onto an agent.
/// </summary>
public static class CreaturePersonalities
{
    /// <summary>
    /// Every built-in profile carries SpecialAbilityId.None, so an ability can only come from the
    /// asset's AI definition.
    /// </summary>
    private static readonly CreaturePersonality Humanoid = new(1.0f, 0.45f, false, false, SpecialAbilityId.None);
    private static readonly CreaturePersonality Spider = new(1.6f, 0.2f, false, false, SpecialAbilityId.None);
    private static readonly CreaturePersonality Wolf = new(1.1f, 0.85f, false, false, SpecialAbilityId.None);
    private static readonly CreaturePersonality Beast = new(0.9f, 0.35f, false, false, SpecialAbilityId.None);
    private static readonly CreaturePersonality Construct = new(1.3f, 0.2f, false, false, SpecialAbilityId.None);

    /// <summary>
    /// Any class without its own arm falls back to the Humanoid profile.
    /// </summary>
    public static CreaturePersonality For(CreatureClass creatureClass) => creatureClass switch
    {
        CreatureClass.Spider => Spider,
        CreatureClass.Wolf => Wolf,
        CreatureClass.Beast => Beast,
        CreatureClass.Construct => Construct,
        _ => Humanoid,
    };

    /// <summary>
    /// Applies a class profile and then the per-asset overrides from the
    /// definition. The trait profile is always set (never left default).
    /// </summary>
    public static void Stamp(
        AIAgentState agent,
        CreatureClass creatureClass,
        CreatureAiDefinition? ai,
        CreatureDefinition? definition = null)
    {
        CreaturePersonality profile = For(creatureClass);
        // With no definition, a new default profile replaces whatever the agent held before.
        agent.Traits = definition?.Traits ?? new CreatureTraitProfile();
        agent.Cutting = definition?.Cutting ?? new CuttingProfile();
        agent.TraitState.Initialize(definition?.Mana ?? new CreatureManaProfile());
        agent.Class = creatureClass;
        agent.AlwaysPrecise = ai?.AlwaysPrecise ?? false;
        agent.Courage = ai?.CourageOverride ?? profile.Courage;
        agent.PackLoyalty = ai?.PackLoyaltyOverride ?? profile.PackLoyalty;
        agent.CanMoveWhileAttacking = ai?.MoveWhileAttackingOverride ?? profile.MoveWhileAttacking;
        agent.NeverFlee = ai?.NeverFleeOverride ?? profile.NeverFlee;
        // A blank name falls through to the class ability, but an unrecognised name yields None
        // and so suppresses it.
        agent.Ability = ResolveAbility(ai?.SpecialAbility) ?? profile.Ability;
        if (agent.Ability != SpecialAbilityId.None)
        {
            // A positive override wins; zero, negative or absent uses the boss cooldown, so an
            // override of 0 gives BossCooldownTicks.
            agent.AbilityCooldownTicks = ai?.AbilityCooldownTicks is > 0 and var ticks
                ? ticks
                : BossAbilityTuning.BossCooldownTicks;
        }
    }

    private static SpecialAbilityId? ResolveAbility(string? name)
        => string.IsNullOrWhiteSpace(name)
            ? null
            : Enum.TryParse(name, ignoreCase: true, out SpecialAbilityId id) ? id : SpecialAbilityId.None;
}
