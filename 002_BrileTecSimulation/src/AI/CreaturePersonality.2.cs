using System;
using BrileTec.Shared.GameData;

namespace BrileTec.Simulation.AI
{
    // =================================================================
    //                  PER-CLASS PERSONALITY
    // =================================================================
    //
    // `CreaturePersonalities` gives each class its own temperament defaults. The
    // bestiary can override any value per creature (see
    // `CreatureAiDefinition`).

    public static class CreaturePersonalities
    {
        // ------------------------- Stock class personalities

        private static readonly CreaturePersonality Humanoid = new(
            courage: 1.0f, packLoyalty: 0.45f,
            moveWhileAttacking: true, neverFlee: false,
            ability: SpecialAbilityId.None);

        /// <summary>
        /// Spiders have high courage but hold position while attacking and gain little from allies.
        /// </summary>
        private static readonly CreaturePersonality Spider = new(
            courage: 1.6f, packLoyalty: 0.20f,
            moveWhileAttacking: false, neverFlee: false,
            ability: SpecialAbilityId.None);

        /// <summary>
        /// Wolves have the highest pack loyalty of the stock classes.
        /// </summary>
        private static readonly CreaturePersonality Wolf = new(
            courage: 1.1f, packLoyalty: 0.85f,
            moveWhileAttacking: true, neverFlee: false,
            ability: SpecialAbilityId.None);

        /// <summary>
        /// Beasts have the lowest stock courage, so they reach their flee line first. At base 0.35
        /// and no allies, they start to retreat below about 0.39 hp.
        /// </summary>
        private static readonly CreaturePersonality Beast = new(
            courage: 0.9f, packLoyalty: 0.35f,
            moveWhileAttacking: false, neverFlee: false,
            ability: SpecialAbilityId.None);

        /// <summary>
        /// Constructs rank second in courage after spiders.
        /// </summary>
        private static readonly CreaturePersonality Construct = new(
            courage: 1.3f, packLoyalty: 0.20f,
            moveWhileAttacking: false, neverFlee: false,
            ability: SpecialAbilityId.None);

        /// <summary>Stock personality for a creature class. Total over the enum — a
        /// new class falls back to Humanoid rather than throwing mid-movement.</summary>
        public static CreaturePersonality For(CreatureClass creatureClass) => creatureClass switch
        {
            CreatureClass.Spider => Spider,
            CreatureClass.Wolf => Wolf,
            CreatureClass.Beast => Beast,
            CreatureClass.Construct => Construct,
            _ => Humanoid,
        };

        /// <summary>
        /// Resolve a spawning creature's class personality and stamp it onto the live
        /// agent, letting the creature definition's optional AI block override any
        /// field.
        /// </summary>
        public static void Stamp(AIAgentState agent,
                                 CreatureClass creatureClass,
                                 CreatureAiDefinition? ai)
        {
            // Each override field is applied on its own. A null AI block or a null field keeps the
            // class value, so a definition can override just one trait.
            CreaturePersonality p = For(creatureClass);
            agent.Class           = creatureClass;
            agent.Courage         = ai?.CourageOverride         ?? p.Courage;
            agent.PackLoyalty     = ai?.PackLoyaltyOverride     ?? p.PackLoyalty;
            agent.CanMoveWhileAttacking = ai?.MoveWhileAttackingOverride ?? p.MoveWhileAttacking;
            agent.NeverFlee       = ai?.NeverFleeOverride       ?? p.NeverFlee;
            // A null or blank ability name keeps the class ability. An unrecognised name gives
            // None, which replaces the class ability instead of falling back to it.
            agent.Ability         = ResolveAbility(ai?.SpecialAbility) ?? p.Ability;
            // A custom ability needs a cooldown to be rationed — default to a boss's.
            if (agent.Ability != SpecialAbilityId.None)
                agent.AbilityCooldownTicks = ai?.AbilityCooldownTicks
                                                    is > 0 and var t
                                                    ? t
                                                    : BossAbilityTuning.BossCooldownTicks;
        }

        /// <summary>Parse a bestiary ability name; empty → null so the class
        /// default stands, unknown → None. Case-insensitive.</summary>
        private static SpecialAbilityId? ResolveAbility(string? name)
        {
            // This returns null instead of None so that Stamp's null-coalescing keeps the class
            // default when the bestiary leaves the field blank.
            if (string.IsNullOrWhiteSpace(name)) return null;
            return Enum.TryParse<SpecialAbilityId>(name, ignoreCase: true, out SpecialAbilityId parsed)
                ? parsed
                : SpecialAbilityId.None;
        }
    }

    // =================================================================
    //                  ENGAGEMENT STANCE (hp-aware)
    // =================================================================
    //
    // One function decides the stance from health, courage, nearby allies,
    // relative speed and distance to the threat. It returns a stance the
    // movement code obeys, so this owns nothing about locomotion.

    /// <summary>
    /// Pure inputs snapshot for the engagement decisions. Kept value-typed and
    /// side-effect-free so the decision is trivially unit-testable.
    /// </summary>
    public readonly struct EngagementFacts
    {
        /// <summary>Current health / max health.</summary>
        public readonly float HealthRatio;
        /// <summary>Distance from self to the threat.</summary>
        public readonly float DistanceToThreat;
        /// <summary>Our own attack range — a threat at or inside it is in melee.</summary>
        public readonly float AttackRange;
        /// <summary>self.Speed / target.Speed (≥1 when outrunning the threat).</summary>
        public readonly float SpeedRatio;
        /// <summary>Living allies within <see cref="EngagementPlanner.AllyCourageRadius"/>.</summary>
        public readonly int NearbyAllyCount;
        /// <summary>Courage multiplier. Higher = stays put longer.</summary>
        public readonly float Courage;
        /// <summary>Stat-block base flee threshold (defaults to 0.35).</summary>
        public readonly float BaseFleeLine;
        /// <summary>A corner / boundary blocks the escape line.</summary>
        public readonly bool EscapeBlocked;
        /// <summary>Retreat is not allowed; always commit.</summary>
        public readonly bool NeverFlee;

        /// <summary>
        /// This takes nine positional arguments of similar types, so swapping any two float
        /// arguments still compiles.
        /// </summary>
        public EngagementFacts(float healthRatio, float distanceToThreat, float attackRange,
                               float speedRatio, int nearbyAllyCount, float courage,
                               float baseFleeLine, bool escapeBlocked, bool neverFlee)
        {
            // Values are stored unchecked. The caller is responsible for ranges such as a ratio
            // between 0 and 1 and a non-negative ally count.
            HealthRatio       = healthRatio;
            DistanceToThreat  = distanceToThreat;
            AttackRange       = attackRange;
            SpeedRatio        = speedRatio;
            NearbyAllyCount   = nearbyAllyCount;
            Courage           = courage;
            BaseFleeLine      = baseFleeLine;
            EscapeBlocked     = escapeBlocked;
            NeverFlee         = neverFlee;
        }
    }

    /// <summary>
    /// Stance selector: hp ratio vs the *effective* flee line (base ÷ courage, boosted
    /// by standing near allies). Courage high → low effective line → stays until nearly
    /// dead. Pure function — no state, no field deps.
    /// </summary>
    public static class EngagementPlanner
    {
        /// <summary>Default flee line.</summary>
        public const float DefaultBaseFleeLine = 0.35f;

        /// <summary>Allies within this radius add to courage.</summary>
        public const float AllyCourageRadius = 7f;

        // Courage added per nearby ally, and its cap.
        private const float CouragePerAlly      = 0.06f;
        /// <summary>
        /// With 0.06 per ally, the cap is reached at 5 allies. Any allies beyond that add nothing.
        /// </summary>
        private const float MaxAllyCourageBonus = 0.30f;

        // A creature escapes when its speed clears the threat's by this
        // margin AND nothing cornered it.
        private const float EscapeSpeedMargin   = 1.05f;

        // Hysteresis. Once in a low-hp stance we hold it until hp
        // moves BACK by this much past the entry line — stops per-tick
        // flaps when hp sits right on a line.
        private const float HysteresisBand      = 0.05f;

        // Melee-adjacency multiplier on the attack range.
        private const float AdjacentRangeFactor = 1.50f;

        /// <summary>
        /// Select an engagement stance without a prior stance. See
        /// <see cref="Select(in EngagementFacts, CreatureStance)"/> for the
        /// hysteresis-carrying form.
        /// </summary>
        public static CreatureStance Select(in EngagementFacts f)
        {
            // With None as the prior stance, no hysteresis band is added. This form always uses
            // the plain effective flee line.
            return Select(in f, CreatureStance.None);
        }

        /// <summary>
        /// <para>
        /// Select an engagement stance, applying hysteresis against the prior
        /// tick's stance: a creature already in a low-hp stance keeps it until
        /// hp clears the flee line plus a band.
        /// </para>
        /// <para>
        /// Precedence (first match wins):
        /// 1. NeverFlee → Commit.
        /// 2. hp above the (hysteresis-adjusted) flee line → Commit.
        /// 3. Clean escape (speed margin AND lane clear) → Flee.
        /// 4. Close to the threat, or escape blocked → DesperateAllIn.
        /// 5. Otherwise → FightingRetreat.
        /// </para>
        /// </summary>
        public static CreatureStance Select(in EngagementFacts f,
                                            CreatureStance previousStance)
        {
            // Boss ability forbids retreat entirely.
            if (f.NeverFlee) return CreatureStance.Commit;

            // Pack courage: with allies about, a creature fights on past its
            // solo flee line.
            float allyBonus = System.MathF.Min(f.NearbyAllyCount * CouragePerAlly,
                                               MaxAllyCourageBonus);

            // Courage rescales the threshold rather than adding to hp.
            float effCourage = f.Courage + allyBonus;
            // Courage plus ally bonus is clamped to 0.01, so the effective flee line can be at
            // most 100 times the base line. With a zero or negative courage override, the creature
            // never returns Commit, even at full health.
            if (effCourage < 0.01f) effCourage = 0.01f;   // no divide-by-~zero
            // A zero or negative stat-block value falls back to the default line, so a missing
            // value cannot give a zero line that would mean never fleeing.
            float fleeLine = f.BaseFleeLine > 0 ? f.BaseFleeLine : DefaultBaseFleeLine;
            // Dividing by courage moves the line. With base 0.35, courage 1.0 and no allies the
            // line is 0.35. Courage 1.6 lowers it to about 0.22. Courage 0.5 raises it to 0.70,
            // and courage 0.3 pushes it past 1.0, so that creature would leave Commit even at full
            // health.
            float effFleeLine = fleeLine / effCourage;

            // Hysteresis: an entered low-hp state persists until hp climbs back
            // above the entry line + band.
            bool wasLowHpState = previousStance == CreatureStance.Flee
                                 || previousStance == CreatureStance.FightingRetreat
                                 || previousStance == CreatureStance.DesperateAllIn;
            // The band applies only when the previous tick was already a low-hp stance. For
            // example, with an effective line of 0.35, a fleeing creature keeps fleeing until hp
            // goes above 0.40. A committed creature switches as soon as hp reaches 0.35.
            float holdLine = wasLowHpState ? effFleeLine + HysteresisBand
                                           : effFleeLine;
            // This uses a strict greater-than, so hp exactly on the hold line falls through to the
            // low-hp branches and never returns Commit.
            if (f.HealthRatio > holdLine) return CreatureStance.Commit;

            // Clean escape: our speed clears the threat's by a real margin AND the
            // lane is open.
            bool escapement = f.SpeedRatio >= EscapeSpeedMargin
                              && !f.EscapeBlocked;
            // Escape is checked before adjacency, so a creature that is fast enough and not
            // cornered flees even when the threat is already inside its melee reach.
            if (escapement)
                return CreatureStance.Flee;

            // Close, or cornered with no clean escape left → dead ground.
            bool adjacent = f.DistanceToThreat <= f.AttackRange * AdjacentRangeFactor;
            // An adjacent threat counts up to 1.5 times attack range. With range 2, any threat
            // within 3 units triggers DesperateAllIn.
            if (adjacent || f.EscapeBlocked)
                return CreatureStance.DesperateAllIn;

            // Low hp but not cornered: run for it, but keep fighting.
            return CreatureStance.FightingRetreat;
        }
    }

    // =================================================================
    // Squad stance facts from leader commands
    // =================================================================

    /// <summary>
    /// Leader-held command state, applied to each minion.
    /// </summary>
    public sealed class SquadCommandState
    {
        /// <summary>
        /// This stance and position mode are copied to every minion in ApplyTo.
        /// </summary>
        public BrileTec.Shared.AI.SquadStance Stance { get; set; }

        public BrileTec.Shared.AI.SquadPositionMode PositionMode { get; set; }

        public float HomeX { get; set; }
        public float HomeZ { get; set; }

        /// <summary>Temporary override stance, active until expiry.</summary>
        public BrileTec.Shared.AI.SquadStance TempStance { get; set; }

        /// <summary>
        /// Only the tick value is stored here.
        /// </summary>
        public int TempStanceExpiryTick { get; set; }

        /// <summary>
        /// This overwrites all of the minion's squad fields on every call.
        /// </summary>
        public void ApplyTo(AIAgentState minion)
        {
            // The base stance is set unconditionally, even while a temporary stance is present.
            minion.SquadStance = Stance;
            minion.SquadPositionMode = PositionMode;
            if (PositionMode == BrileTec.Shared.AI.SquadPositionMode.AnchorAtCommandTime)
            {
                // In anchor mode the home point is each minion's own position at the moment the
                // command is applied. This means every minion gets a different home, and the
                // leader's HomeX and HomeZ are ignored.
                minion.SquadHomeX = minion.X;
                minion.SquadHomeZ = minion.Z;
            }
            else
            {
                // In any other mode, every minion shares the leader's stored home point.
                minion.SquadHomeX = HomeX;
                minion.SquadHomeZ = HomeZ;
            }
            // The temporary stance and its expiry tick are copied on every call, whether or not
            // they are set. Applying a command therefore overwrites any temporary stance the
            // minion already had.
            minion.TempSquadStance = TempStance;
            minion.TempSquadStanceExpiryTick = TempStanceExpiryTick;
        }
    }
}
