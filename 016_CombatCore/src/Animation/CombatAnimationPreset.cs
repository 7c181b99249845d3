namespace BrileTec.Shared.Combat;

public enum CombatAnimationPreset : byte
{
    /// <summary>
    /// Byte values may cross the network, so existing numbers must not change.
    /// </summary>
    WeaponForward = 0,
    WeaponSlash = 1,
    ArcanePulse = 2,
    ArcaneBurst = 3,
    UnarmedPunch = 4,
    WeaponCleave = 5,
}
