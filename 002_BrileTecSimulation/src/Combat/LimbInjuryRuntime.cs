/*
 * Links combat entities (players and AI agents) to their LimbInjuryState and applies the rules
 * that depend on it. Capture builds an ActorCombatSnapshot of traits, mana, guard and dodge
 * timers, stun immunity and limb state. It reuses the snapshot cached on the injury state while
 * every captured field still matches, so repeated calls on an unchanged entity return the same
 * instance. While any limb is missing, health is capped at 70% of maximum and healing is halved.
 * Advance expires or clears injuries each tick and then re-clamps health to the new cap.
 */
using BrileTec.Shared.Combat;
using BrileTec.Shared.Items;
using BrileTec.Shared.UI;

namespace BrileTec.Simulation.Combat;

public static class LimbInjuryRuntime
{
    public static ActorCombatSnapshot Capture(BrileTec.Simulation.Core.ICombatEntity entity)
    {
        var injuryState = State(entity);
        var controller = entity as BrileTec.Simulation.AI.AIAgentState;
        var traits = controller?.Traits;
        var agility = controller is null
            ? TraitTier.I
            : Shared.Combat.CreatureTraitRules.EffectiveAgility(controller.Traits, controller.ArchetypeId);
        var mana = controller?.TraitState.Mana ?? 0F;
        var maximumMana = controller?.TraitState.MaximumMana ?? 0F;
        var guardUntilTick = controller?.TraitState.GuardUntilTick ?? 0;
        var dodgeUntilTick = controller?.TraitState.DodgeUntilTick ?? 0;
        // AI agents supply their own stun-immunity tick, and any other entity is read as a
        // PlayerState.
        var immunityUntilTick = controller?.StrengthStunImmuneUntilTick ??
            ((PlayerState)entity).StrengthStunImmuneUntilTick;
        // Only the two arm bits of the missing mask are reported as disabled equipment limbs.
        var disabledSlots = injuryState.MissingMask &
            (LimbInjuryRules.Bit(LimbId.LeftArm) | LimbInjuryRules.Bit(LimbId.RightArm));
        var cached = injuryState.PresentationSnapshot;
        // A cache hit needs the same traits object by reference, not just equal values. It also
        // needs an injury list whose limbs and expiry ticks match the live state. Any difference
        // builds a fresh snapshot.
        if (cached is not null &&
            ReferenceEquals(cached.Traits, traits) &&
            cached.EffectiveAgility == agility &&
            cached.Mana == mana &&
            cached.MaximumMana == maximumMana &&
            cached.GuardUntilTick == guardUntilTick &&
            cached.DodgeUntilTick == dodgeUntilTick &&
            cached.StrengthStunImmuneUntilTick == immunityUntilTick &&
            cached.RestorationTick == injuryState.RestorationTick &&
            cached.RestoredMask == injuryState.RestoredMask &&
            cached.DeathMissingMask == injuryState.DeathMissingMask &&
            cached.DisabledEquipmentLimbs == disabledSlots &&
            injuryState.MatchesPresentationInjuries(cached.Injuries))
        {
            return cached;
        }

        var snapshot = new ActorCombatSnapshot
        {
            Traits = traits,
            EffectiveAgility = agility,
            Mana = mana,
            MaximumMana = maximumMana,
            GuardUntilTick = guardUntilTick,
            DodgeUntilTick = dodgeUntilTick,
            StrengthStunImmuneUntilTick = immunityUntilTick,
            Injuries = injuryState.CapturePresentationInjuries(),
            RestorationTick = injuryState.RestorationTick,
            RestoredMask = injuryState.RestoredMask,
            DeathMissingMask = injuryState.DeathMissingMask,
            DisabledEquipmentLimbs = disabledSlots,
        };

        // Stored so the next Capture can return this same instance if nothing has changed.
        injuryState.PresentationSnapshot = snapshot;
        return snapshot;
    }

    /// <summary>
    /// Returns null for any entity that is neither a player nor an AI agent. HealthLimit and Heal
    /// guard it with ?., and Advance checks for null explicitly.
    /// </summary>
    public static LimbInjuryState State(BrileTec.Simulation.Core.ICombatEntity entity) => entity switch
    {
        PlayerState player => player.Injuries,
        BrileTec.Simulation.AI.AIAgentState agent => agent.Injuries,
        _ => null
    };

    /// <summary>
    /// Example: MaxHealth 100 gives a limit of 70 while any limb is missing, and 100 otherwise.
    /// </summary>
    public static float HealthLimit(BrileTec.Simulation.Core.ICombatEntity entity) =>
        entity.Vitals.MaxHealth * (State(entity)?.Any == true ? 0.7F : 1F);

    public static void ClampHealth(BrileTec.Simulation.Core.ICombatEntity entity) =>
        entity.Vitals = new VitalsComponent(entity.Vitals.MaxHealth, Math.Min(entity.Vitals.Health, HealthLimit(entity)));

    public static float Heal(BrileTec.Simulation.Core.ICombatEntity entity, float amount)
    {
        // Dead entities, non-finite amounts and non-positive amounts heal nothing and return 0.
        if (!entity.IsAlive || entity.Vitals.IsDead || !float.IsFinite(amount) || amount <= 0)
        {
            return 0F;
        }

        float previous = entity.Vitals.Health;
        // Example: an injured entity at 60/100 health receiving 40 healing gets 20 effective. 60 +
        // 20 is capped at the limit of 70, so health becomes 70 and 10 is returned.
        float effective = amount * (State(entity)?.Any == true ? 0.5F : 1F);
        entity.Vitals = new VitalsComponent(entity.Vitals.MaxHealth, Math.Min(HealthLimit(entity), previous + effective));
        // If health was above the cap beforehand, this write lowers it. The floor at 0 then
        // reports no healing instead of a negative amount.
        return Math.Max(0F, entity.Vitals.Health - previous);
    }

    public static void Advance(BrileTec.Simulation.Core.ICombatEntity entity, int tick)
    {
        var state = State(entity);
        if (state == null)
        {
            return;
        }

        // On death, the limbs still missing are added to DeathMissingMask before every injury is
        // cleared. Living entities only lose injuries whose expiry tick has passed.
        if (!entity.IsAlive || entity.Vitals.IsDead)
        {
            if (state.Any)
            {
                state.DeathMissingMask |= state.MissingMask;
            }
            state.Clear(tick);
        }
        else
        {
            state.Expire(tick);
        }
        // Runs on both branches, so health follows the cap for the injury state just produced.
        ClampHealth(entity);
    }

    /// <summary>
    /// Whether equipment is active depends on the player's current missing-limb mask, so losing a
    /// limb can switch off an item in a slot.
    /// </summary>
    public static bool CanUseItem(PlayerState player, ItemTemplate item, EquipmentSlot slot) =>
        ItemStatRules.IsEquipmentActive(item, slot, player.Injuries.MissingMask);

    /// <summary>
    /// An agent can attack only if its weapon type, and any need for both arms, can still be met
    /// with the limbs it has.
    /// </summary>
    internal static bool CanAttack(BrileTec.Simulation.AI.AIAgentState agent) =>
        CuttingRules.CanUseWeapon(agent.Injuries.MissingMask, agent.EquippedWeaponType, agent.Cutting.RequiresBothArms);
}
