namespace BrileTec.Shared.Items;

/// <summary>
/// Shared server/client constants for the multi-drop loot system and the
/// gold-as-currency economy. These are mirrored in the runtime client's
/// `Assets/Scripts/EconomyConstants.cs`; if you edit one, edit the other.
/// </summary>
public static class EconomyConstants
{
    // ---- Drops a body releases on death -------------------------------------

    /// <summary>
    /// How long a freshly ejected drop (a gold stack OR a loot stack) keeps flying
    /// from the source entity to the settle position before it becomes interactive.
    /// The server expires an un-settled container at this time since its death.
    /// </summary>
    public const float CreatureDropSettleSeconds = 0.2f;

    // ---- Gold-specific (separate currency pipe) -----------------------------

    /// <summary>
    /// Gold may be collected once this short delay after the drop has passed.
    /// This applies to every player and leaves the shared lifetime unchanged.
    /// </summary>
    public const float GoldDropCollectibleDelaySeconds = 1.2f;

    /// <summary>Gold drops behave as a currency action: no smoke/loot-sack presentation.</summary>
    public const float GoldDropLifetimeSeconds = 120f;

    /// <summary>
    /// Server-owned, deterministic collection assist for creature-origin evidence
    /// near a living Gridwalker. It is deliberately independent of render scale.
    /// </summary>
    public const float CreatureLootMagnetRadius = 3f;

    /// <summary>
    /// Server-owned personal-loot interval after an unowned ejected container creates a claimant list.
    /// </summary>
    public const float LootProtectionSeconds = 10f;

    /// <summary>
    /// Lifetime of a settled loot LootContainer before de-spawn.
    /// </summary>
    public const float LootContainerExpireSeconds = 120f;

    /// <summary>
    /// Maximum stacks per loot LootContainer; overflow is shifted to a sibling LootContainer at
    /// the same position.
    /// </summary>
    public const int MaxLootStacksPerContainer = 16;

    /// <summary>
    /// Proximity radius for gold pickup. Auto-collected once a player is in range,
    /// no Use needed. Bounded separately from <see cref="LootReachRadius"/> so a
    /// fat gold stack against a narrow loot-take radius still feels comfortable.
    /// </summary>
    public const float GoldProximityRadius = 2.6f;

    /// <summary>
    /// Maximum distance between the player and a drop container's spawn position
    /// for the server to honor a drop claim. Anti-cheat plus a "you actually
    /// walked there" feel.
    /// </summary>
    public const float LootReachRadius = 3.5f;
}
