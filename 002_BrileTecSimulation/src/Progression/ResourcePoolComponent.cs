using System.Diagnostics.CodeAnalysis;

namespace BrileTec.Simulation.Progression;

/// <summary>
/// Authoritative per-entity resource pool (Energy/Mana/Stamina/Rage).
/// </summary>
[SuppressMessage("Style", "IDE1006")]
public sealed class ResourcePoolComponent
{
    // Seconds an energy hit blocks mana regen and spending.
    public const float EnergyBlocksManaSeconds = 1.0f;

    /// <summary>
    /// Each resource pairs a current value with a maximum; nothing here clamps the current value to
    /// its maximum.
    /// </summary>
    public float Energy { get; set; }
    public float MaxEnergy { get; set; }

    public float Mana { get; set; }
    public float MaxMana { get; set; }

    public float Stamina { get; set; }
    public float MaxStamina { get; set; }

    public float Rage { get; set; }
    public float MaxRage { get; set; }

    /// <summary>
    /// Seconds remaining during which mana regen and spending are blocked; see
    /// EnergyBlocksManaSeconds.
    /// </summary>
    public float ManaBlockSeconds { get; set; }
}
