/*
 * Declares shared game-content enums: creature classes, guide diagrams and sections, skill kinds,
 * forms, behaviors, stats, disciplines and categories, settlement zones, shops, professions,
 * quests, AI goals, effect types, rarity VFX tiers and build pieces. Only RarityVfxTier sets
 * explicit values; the others number by declaration order, so inserting a member renumbers the
 * members after it.
 */
using BrileTec.Shared.Combat;

namespace BrileTec.Shared.GameData
{
    public enum CreatureClass : byte
    {
        Humanoid,
        Beast,
        Spider,
        Wolf,
        Construct,
    }

    /// <summary>A guided-tour explanation scene. Derived from the palette, snapshot, and creature content.</summary>
    public enum GuideDiagram
    {
        /// <summary>
        /// GuideDiagram has no byte base, so its values are int, with Vocabulary at 0 and Controls
        /// at 6.
        /// </summary>
        Vocabulary,
        Creature,
        Equipment,
        Skill,
        Effect,
        Vitals,
        Controls,
    }

    /// <summary>One part of the map-table explanation. The client owns its presentation.</summary>
    public enum GuideSection
    {
        Symbols,
        Equipment,
        Skills,
        Combat,
        Controls,
    }

    public enum SkillKind : byte
    {
        Active,
        Passive,
        Specialization,
    }

    public enum SkillExecutionForm : byte
    {
        Woven,
        Basic,
    }

    public enum SkillBasicBehavior : byte
    {
        Physical,
        ThrownDevice,
        PoweredTool,
        LinkDevice,
        WarRhythm,
        ShieldPost,
        DressingMist,
        DefensiveShove,
    }

    public enum SkillLearningStat : byte
    {
        Attack,
        Defense,
        MagicPower,
    }

    public enum SkillDiscipline : byte
    {
        Fundamental,
        Warrior,
        Mage,
        Assassin,
        Necromancer,
    }

    public enum SettlementZone : byte
    {
        /// <summary>
        /// BuildableClaim is 0, so a zero-initialized zone reads as buildable; PublicCombat is 1,
        /// RequiredRoute is 2 and CivicProtected is 3.
        /// </summary>
        BuildableClaim,
        PublicCombat,
        RequiredRoute,
        CivicProtected,
    }

    public enum ShopSpecialty : byte
    {
        None,
        Weapons,
        Armor,
        Supplies,
        Materials,
        Skills,
        Prototype,
    }

    public enum ProfessionType : byte
    {
        None,
        Leatherworking,
        Smithing,
        Alchemy,
        Enchanting,
    }

    public enum QuestCategory : byte
    {
        None,
        Orientation,
        Combat,
        Gathering,
        Crafting,
        Travel,
        Prestige,
    }

    public enum QuestObjectiveType : byte
    {
        /// <summary>
        /// None is 0 and CompleteEncounter is 10, so new objective types go after it to keep the
        /// existing numbers.
        /// </summary>
        None,
        KillCreature,
        KillPlayer,
        ReachLevel,
        CollectItem,
        InteractNpc,
        CompleteWave,
        CraftRecipe,
        PlaceBuildPiece,
        DecisionPoint,
        CompleteEncounter,
    }

    public enum SkillCategory : byte
    {
        /// <summary>
        /// Unknown is 0, so an unset category reads as Unknown; Summon is 9.
        /// </summary>
        Unknown,
        Area,
        Projectile,
        Beam,
        Mobility,
        ToggleAura,
        Utility,
        Melee,
        Armed,
        Summon,
    }

    public enum AIGoal : byte
    {
        None,
        Kill,
        Support,
    }

    public enum PassiveEffectType : byte
    {
        None,
        BulwarkReprisal,
        ArcaneEcho,
        ShadowAmbush,
    }

    public enum RarityVfxTier : byte
    {
        /// <summary>
        /// Explicit values run from None at 0 to LegendaryOutline at 4.
        /// </summary>
        None = 0,
        SubtleTrail = 1,
        EmissiveEdge = 2,
        AuraShell = 3,
        LegendaryOutline = 4,
    }

    public enum SkillEffectType : byte
    {
        /// <summary>
        /// None is 0 and Remedy is 22. Blink 11, Guard 20, RepulsionAura 21 and Remedy 22 share
        /// names with TraitSkillIds constants, but not their 2901–2904 numbers.
        /// </summary>
        None,
        Explosion,
        Arrow,
        Laser,
        Speed,
        Aura,
        WeaponSwap,
        Taunt,
        MeleeStrike,
        NextPlungeEmpower,
        StormLink,
        Blink,
        TalonDive,
        MeteorRain,
        Supershock,
        SummonUndead,
        HealingArea,
        ProtectiveArea,
        WebArea,
        Charge,
        Guard,
        RepulsionAura,
        Remedy,
    }

    public enum BuildPieceKind : byte
    {
        /// <summary>
        /// Floor is 0, so a zero-initialized piece kind reads as Floor rather than as an empty
        /// value.
        /// </summary>
        Floor,
        Wall,
        Door,
        DefensiveTower,
        Trap,
    }
}
