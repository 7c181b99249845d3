using System.Text.Json.Serialization;


namespace BrileTec.Shared.UI;

/// <summary>
/// Tags is an empty array unless set at init, so a readout built without tags carries [] rather
/// than null.
/// </summary>
public sealed record CombatSkillEffectReadout(
    int HotbarSlot,
    int SkillId,
    BrileTec.Shared.GameData.SkillEffectType EffectType)
{
    /// <summary>
    /// The skill's declared tag codes, e.g. ["Channel","AoE"].
    /// </summary>
    public string[] Tags { get; init; } = Array.Empty<string>();
}

public sealed record ConditionalDamageReadout(int? TargetId, float? Normal, float? Critical, string Assumption);

/// <summary>
/// Snapshot of one actor at Tick. The constructor copies every collection, so later changes to the
/// caller's lists or dictionary never show through.
/// </summary>
public sealed class ActorCombatReadout
{
    public ActorCombatReadout(
        int actorId,
        int tick,
        int ticksPerSecond,
        string contentHash,
        long ruleRevision,
        float moveSpeed,
        CombatPhaseReadout currentAttack,
        CombatPhaseReadout nextNormalAttack,
        ActionReadiness attackReadiness,
        string attackReason,
        IReadOnlyList<SkillActionReadout> skills,
        IReadOnlyList<CombatTargetReadout> targets,
        bool targetsTruncated,
        ConditionalDamageReadout damage,
        float? energy = null,
        float? maxEnergy = null,
        int sceneEpoch = 0,
        IReadOnlyDictionary<int, CombatTargetGeometryReadout>? targetGeometry = null,
        IReadOnlyList<CombatSkillEffectReadout>? skillEffects = null)
    {
        ActorId = actorId;
        Tick = tick;
        TicksPerSecond = ticksPerSecond;
        ContentHash = contentHash;
        RuleRevision = ruleRevision;
        MoveSpeed = moveSpeed;
        CurrentAttack = currentAttack;
        NextNormalAttack = nextNormalAttack;
        AttackReadiness = attackReadiness;
        AttackReason = attackReason;
        // Bridge off the free-form reason text: blockers are classified by exact
        // sentence. No reason means no code; a sentence outside the catalogue is
        // reported as Unknown and the client falls back to AttackReason text.
        AttackReasonCode = CombatReadoutReasons.FromLegacy(attackReason);
        // ToArray throws on a null skills or targets argument; only the two trailing collections
        // accept null.
        Skills = System.Array.AsReadOnly(skills.ToArray());
        Targets = System.Array.AsReadOnly(targets.ToArray());
        TargetsTruncated = targetsTruncated;
        Damage = damage;
        Energy = energy;
        MaxEnergy = maxEnergy;
        SceneEpoch = sceneEpoch;
        // A null geometry map becomes empty. Keys come from a dictionary, so ToDictionary cannot
        // meet a duplicate.
        TargetGeometry = new System.Collections.ObjectModel.ReadOnlyDictionary<int, CombatTargetGeometryReadout>(
            (targetGeometry ?? new Dictionary<int, CombatTargetGeometryReadout>())
            .ToDictionary(t => t.Key, t => t.Value));
        SkillEffects = System.Array.AsReadOnly((skillEffects ?? Array.Empty<CombatSkillEffectReadout>()).ToArray());
    }

    /// <summary>
    /// Geometry, skill effects and movement input are kept out of JSON output, so clients reading
    /// the serialised readout never receive them.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyDictionary<int, CombatTargetGeometryReadout> TargetGeometry { get; }

    /// <summary>
    /// Effect class per hotbar skill for this actor's current loadout.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<CombatSkillEffectReadout> SkillEffects { get; }

    /// <summary>
    /// Whether movement input was last received from the actor's client. Null until
    /// the first input arrives.
    /// </summary>
    [JsonIgnore]
    public bool? HasMovementInput { get; init; }

    /// <summary>
    /// Gait intent last received.
    /// </summary>
    public bool IsRunning { get; init; }

    public int ActorId { get; }
    public int Tick { get; }
    public int TicksPerSecond { get; }
    public string ContentHash { get; }
    public long RuleRevision { get; }
    public float MoveSpeed { get; }
    public CombatPhaseReadout CurrentAttack { get; }
    public CombatPhaseReadout NextNormalAttack { get; }
    public ActionReadiness AttackReadiness { get; }
    public string AttackReason { get; }

    /// <summary>
    /// Machine classification of the ongoing-blocker text. Null when there is no
    /// blocker; Unknown when the text is not in the catalogued set.
    /// Null is omitted from the wire.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public CombatReadoutReason? AttackReasonCode { get; init; }
    public IReadOnlyList<SkillActionReadout> Skills { get; }
    public IReadOnlyList<CombatTargetReadout> Targets { get; }
    public bool TargetsTruncated { get; }
    public ConditionalDamageReadout Damage { get; }
    public float? Energy { get; }
    public float? MaxEnergy { get; }
    public int SceneEpoch { get; }
}

public readonly record struct ArmedSkillRecast(
    BrileTec.Shared.GameData.SkillEffectType EffectType,
    int ShotNumber,
    int ExpiresAtTick)
{
    /// <summary>
    /// Fraction of the recast window left. Example: expires at 130, now 100, window 60 gives 0.5. A
    /// window of zero or less returns 0 instead of dividing; past expiry clamps to 0, beyond a full
    /// window to 1.
    /// </summary>
    public float RemainingRatio(int currentTick, int windowTicks) =>
        windowTicks <= 0 ? 0f : Math.Clamp((float)(ExpiresAtTick - currentTick) / windowTicks, 0f, 1f);
}
