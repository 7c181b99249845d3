using System.Text.Json.Serialization;

namespace BrileTec.Shared.Combat;

/// <summary>
/// The four persistent creature traits. A parsed profile is genuine only when
/// every axis is a real tier value.
/// </summary>
public sealed record CreatureTraitProfile
{
    public TraitTier Strength { get; init; } = TraitTier.I;
    public TraitTier Defence { get; init; } = TraitTier.I;
    public TraitTier Agility { get; init; } = TraitTier.I;
    public TraitTier Magic { get; init; } = TraitTier.I;

    /// <summary>
    /// Computed, not serialized. Deserialized enums can hold any number, so check this after
    /// parsing.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Valid(Strength) && Valid(Defence) && Valid(Agility) && Valid(Magic);

    private static bool Valid(TraitTier tier) =>
        tier >= TraitTier.I && tier <= TraitTier.III;
}

/// <summary>Static mana pool and regeneration; defaults are 100 and 2 per second.</summary>
public sealed record CreatureManaProfile
{
    /// <summary>
    /// Defaults apply when the JSON omits a field.
    /// </summary>
    public float Maximum { get; init; } = 100f;
    public float RegenerationPerSecond { get; init; } = 2f;
}
