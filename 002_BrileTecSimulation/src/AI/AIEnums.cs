/*
 * Byte-backed enumerations for agent AI. They cover how an agent is controlled, its combat
 * awareness, courage phase, stance, free-roamer mood, special ability and squad tactic.
 * CreatureAbility and SquadFact are flag sets whose values are distinct bits and combine with
 * bitwise OR.
 */
using System;

namespace BrileTec.Simulation.AI
{
    public enum AgentControlMode : byte
    {
        None = 0,
        Hold = 1,
        MoveTo = 2,
        AttackTarget = 3,
        Follow = 4,
        Steer = 5,
        AttackNow = 6,
    }

    public enum CombatAwareness : byte
    {
        Unaware = 0,
        Alerted = 1,
        Engaged = 2,
        Searching = 3,
        Disengaged = 4,
    }

    internal enum CouragePhase : byte
    {
        Calm = 0,
        Scared = 1,
        Brave = 2,
    }

    /// <summary>
    /// The enum is ushort-backed, so up to sixteen distinct ability bits fit. For example,
    /// ChargeDash|BackStep is 5.
    /// </summary>
    [Flags]
    public enum CreatureAbility : ushort
    {
        None = 0,
        ChargeDash = 1,
        KnockbackShove = 2,
        BackStep = 4,
        FrenzyOnLowHP = 8,
        StunOnHit = 16,
    }

    public enum CreatureStance : byte
    {
        Commit = 0,
        FightingRetreat = 1,
        Flee = 2,
        DesperateAllIn = 3,
    }

    public enum FreeRoamerMood : byte
    {
        Wander = 0,
        Curious = 1,
        Aggressive = 2,
        Fleeing = 3,
    }

    public enum SpecialAbilityId : byte
    {
        None = 0,
        GroundSlam = 1,
    }

    /// <summary>
    /// All four facts fit in one byte. For example, HasTarget|SquadHurt is 5.
    /// </summary>
    [Flags]
    public enum SquadFact : byte
    {
        None = 0,
        HasTarget = 1,
        TargetInRange = 2,
        SquadHurt = 4,
        SquadLarge = 8,
    }

    public enum SquadTactic : byte
    {
        Advance = 0,
        Surround = 1,
        FocusFire = 2,
        RetreatRegroup = 3,
    }
}
