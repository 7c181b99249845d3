namespace BrileTec.Shared.UI;

/// <summary>
/// Machine classification of an ongoing "this action is not available right now"
/// reason. Exists so the client stops keying behaviour off the English text in
/// <see cref="ActorCombatReadout.AttackReason"/>, and so other clients
/// (Python / GDScript / web) do not have to hardcode those sentences.
///
/// <para><b>Wire contract</b>: these are written as raw numbers and STABLE:
/// never renumber, reorder or remove a member. Append new blockers at the end.</para>
/// </summary>
public enum CombatReadoutReason : byte
{
    /// <summary>Blocked, but the emitter did not classify it (future text, old server).</summary>
    Unknown = 0,
    /// <summary>
    /// Values are written out so the wire number never depends on member order, and the byte
    /// backing limits codes to 0–255. FromLegacy matches sentences exactly, including case and the
    /// final full stop, so rewording an emitter's text silently turns its code into Unknown.
    /// </summary>
    PlayerNotReady = 1,
    Stunned = 2,
    ChannelBlocksBasicAttacks = 3,
    WeaponSwapInProgress = 4,
    /// <summary>
    /// Both the attack and the cast sentence map here, so the code alone does not tell which action
    /// was blocked.
    /// </summary>
    SlowToAWalk = 5,
    AttackInProgress = 6,
    /// <summary>
    /// Also used for the sentence about diving while airborne.
    /// </summary>
    AirborneAttackRequiresInput = 7,
    TargetOrDirectionRequired = 8,
    NoSkillAssigned = 9,
    PassiveSkillsNotCast = 10,
    AlreadyCasting = 11,
    Rooted = 12,
    /// <summary>
    /// Shared by more than one skill's already-active text; which skill it was is not encoded.
    /// </summary>
    SkillAlreadyActive = 13,
    SkillLocked = 14,
    SkillOnCooldown = 15,
    NotInRangedStance = 16,
    MeleeWeaponRequired = 17,
    ManaLockedByEnergy = 18,
    /// <summary>
    /// Covers both energy and mana shortfalls; the resource is not distinguished.
    /// </summary>
    NotEnoughResource = 19,
    ObserveOnly = 20,
    SurfaceLoomRequired = 21,
    /// <summary>
    /// The next new blocker takes 23, and its sentence must also be added to FromLegacy or it
    /// reports as Unknown.
    /// </summary>
    SurfaceThreadRequired = 22,
}

/// <summary>
/// The one place the pipeline turns a specific "why not" sentence into its typed
/// reason. Kept next to the enum so the catalogue and the classification cannot
/// drift.
/// </summary>
public static class CombatReadoutReasons
{
    /// <summary>
    /// Maps a legacy ongoing-blocker sentence to its code. A null or empty reason
    /// (no blocker) maps to null; any sentence outside the catalogued set maps to
    /// <see cref="CombatReadoutReason.Unknown"/>, and the client falls back to the
    /// legacy string. This is the single place the free-form vocabulary is enumerated.
    /// </summary>
    public static CombatReadoutReason? FromLegacy(string reason) => reason switch
    {
        null or "" => null,
        "Player not ready." => CombatReadoutReason.PlayerNotReady,
        "Stunned." => CombatReadoutReason.Stunned,
        "Channel blocks basic attacks." => CombatReadoutReason.ChannelBlocksBasicAttacks,
        "Weapon swap in progress." => CombatReadoutReason.WeaponSwapInProgress,
        "Slow to a walk before attacking." or "Slow to a walk before casting." => CombatReadoutReason.SlowToAWalk,
        "Attack in progress." or "Already attacking." => CombatReadoutReason.AttackInProgress,
        "Airborne attack routing requires live input." or "Cannot dive while airborne." => CombatReadoutReason.AirborneAttackRequiresInput,
        "A target point or direction is required." => CombatReadoutReason.TargetOrDirectionRequired,
        "No skill assigned." => CombatReadoutReason.NoSkillAssigned,
        "Passive skills cannot be cast from the hotbar." => CombatReadoutReason.PassiveSkillsNotCast,
        "Already casting." => CombatReadoutReason.AlreadyCasting,
        "Rooted." => CombatReadoutReason.Rooted,
        "Seismic Charge is already armed." or "Storm Link already active." => CombatReadoutReason.SkillAlreadyActive,
        "Skill is not unlocked." => CombatReadoutReason.SkillLocked,
        "Skill on cooldown." => CombatReadoutReason.SkillOnCooldown,
        "A ranged stance and bow are required." => CombatReadoutReason.NotInRangedStance,
        "A melee weapon is required." => CombatReadoutReason.MeleeWeaponRequired,
        "Mana is locked while energy is in use." => CombatReadoutReason.ManaLockedByEnergy,
        "Not enough energy." or "Not enough mana." => CombatReadoutReason.NotEnoughResource,
        "Observe-only actor." => CombatReadoutReason.ObserveOnly,
        "Needs a Loom." => CombatReadoutReason.SurfaceLoomRequired,
        "Needs a thread." => CombatReadoutReason.SurfaceThreadRequired,
        _ => CombatReadoutReason.Unknown,
    };
}
