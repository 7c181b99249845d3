namespace BrileTec.Shared.Combat;

/// <summary>
/// Fixed skill ids, which must not collide with other skill ids.
/// </summary>
public static class TraitSkillIds
{
    public const int Guard = 2901;
    public const int Blink = 2902;
    public const int RepulsionAura = 2903;
    public const int Remedy = 2904;
}

public enum TraitTier : byte
{
    /// <summary>
    /// Tiers start at 1, so a zero value is not a valid tier.
    /// </summary>
    I = 1,
    II = 2,
    III = 3,
}
