/*
 * Defines wave state, difficulty tier, wave modifier and staff arena-config action codes; all are
 * byte-backed except WaveModifier, which uses int.
 */
namespace BrileTec.Shared.Wave;

public enum WaveState : byte { Idle = 0, Spawning = 1, Active = 2, Completed = 3 }
public enum DifficultyTier : byte { Starter = 0, Standard = 1, Hard = 2, Brutal = 3, Extreme = 4 }

public enum WaveModifier
{
    None = 0,
    Swift = 1,
    Tanky = 2,
    EliteHeavy = 3,
    MiniBoss = 4,
    Hazard = 5
}

public enum ArenaConfigStaffActionType : byte
{
    ResetLock = 1,
    FinalVote = 2
}
