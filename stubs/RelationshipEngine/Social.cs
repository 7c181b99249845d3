// Stands in for RelationshipEngine (a social/relationship AI library; not served by any registry): the engine.
// Each directed pair (self -> other) holds trust, grievance and fear. Attacks raise the victim's grievance and fear
// toward the attacker and wear its trust down; a death does the same, more strongly, for everyone who trusted the
// victim. Advance lets grievance and fear fade and trust drift back to where it was defined. A hint reads a pair:
// confidence (grievance and allied backing against fear), avoidance (fear, less the backing) and whether to attack.
using RelationshipEngine.Core;

namespace RelationshipEngine.Social;

/// <summary>The engine's tuning.</summary>
public sealed record SocialRelationshipEngineOptions
{
    /// <summary>Trust a Trusted relationship starts at (Uncertain starts at 0).</summary>
    public float TrustedBaseline { get; init; } = 0.6f;

    /// <summary>Grievance, fear and lost trust per point of attack severity, for the victim.</summary>
    public float GrievancePerSeverity { get; init; } = 0.012f;
    public float FearPerSeverity { get; init; } = 0.004f;
    public float TrustLossPerSeverity { get; init; } = 0.01f;

    /// <summary>Share of an attack felt by those who trust the victim.</summary>
    public float WitnessShare { get; init; } = 0.35f;

    /// <summary>Grievance and fear toward a killer, for those who trusted the victim (scaled by that trust).</summary>
    public float DeathGrievance { get; init; } = 0.6f;
    public float DeathFear { get; init; } = 0.25f;

    /// <summary>Time for grievance and fear to halve, and for trust to close half its gap to the baseline.</summary>
    public TimeSpan HalfLife { get; init; } = TimeSpan.FromSeconds(4);

    /// <summary>Confidence added per living ally that trusts the entity, up to <see cref="MaxBacking"/>.</summary>
    public float BackingPerAlly { get; init; } = 0.05f;
    public float MaxBacking { get; init; } = 0.3f;
}

public static class SocialRelationshipEnginePresets
{
    /// <summary>Tuning for a server's wave fights: quick to anger, quick to forget (a few seconds).</summary>
    public static SocialRelationshipEngineOptions CreateServerWave() => new();
}

/// <summary>What a caller can tell about the moment; the default is "no context".</summary>
public readonly record struct HintContext;

/// <summary>How self should behave toward other.</summary>
public readonly record struct RelationshipBehaviorHint(
    RelationshipStateType State, float Confidence, float Avoidance, float Hostility)
{
    /// <summary>Attack when hostility reaches <paramref name="threshold"/> and confidence outweighs avoidance.</summary>
    public bool ShouldAttack(float threshold) => Hostility >= threshold && Confidence > Avoidance;
}

public sealed class SocialRelationshipEngine : IDisposable
{
    private sealed class Relationship
    {
        public float Baseline;
        public float Trust;
        public float Grievance;
        public float Fear;
    }

    private readonly SocialRelationshipEngineOptions _options;
    /// <summary>By other, then by self: how each self regards that other.</summary>
    private readonly Dictionary<ulong, Dictionary<ulong, Relationship>> _toward = new();
    private readonly HashSet<ulong> _dead = new();
    private bool _disposed;

    public SocialRelationshipEngine(SocialRelationshipEngineOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>Sets how <paramref name="self"/> regards <paramref name="other"/>, starting the pair afresh.</summary>
    public void DefineRelationship(ulong self, ulong other, RelationshipStateType state)
    {
        ThrowIfDisposed();
        if (self == other)
            throw new ArgumentException("An entity has no relationship with itself.", nameof(other));
        var baseline = state switch
        {
            RelationshipStateType.Trusted => _options.TrustedBaseline,
            RelationshipStateType.Hostile => -_options.TrustedBaseline,
            _ => 0f,
        };
        if (!_toward.TryGetValue(other, out var regarders))
            _toward[other] = regarders = new Dictionary<ulong, Relationship>();
        regarders[self] = new Relationship { Baseline = baseline, Trust = baseline };
    }

    /// <summary>Forgets the entity and every relationship to or from it.</summary>
    public void RemoveEntity(ulong entity)
    {
        ThrowIfDisposed();
        _toward.Remove(entity);
        foreach (var regarders in _toward.Values)
            regarders.Remove(entity);
        _dead.Remove(entity);
    }

    public void UpdateEntityStatus(ulong entity, StatusTag status)
    {
        ThrowIfDisposed();
        if (status == StatusTag.Dead) _dead.Add(entity);
        else _dead.Remove(entity);
    }

    public void RecordSignal(RelationshipSignal signal)
    {
        ThrowIfDisposed();
        ArgumentNullException.ThrowIfNull(signal);
        switch (signal)
        {
            case AttackSignal attack:
                var share = Math.Clamp(attack.Severity, 0f, 100f);
                Wound(attack.Victim, attack.Attacker, share * _options.GrievancePerSeverity,
                    share * _options.FearPerSeverity, share * _options.TrustLossPerSeverity);
                foreach (var (witness, trust) in Trusting(attack.Victim))
                {
                    var felt = share * _options.WitnessShare * trust;
                    Wound(witness, attack.Attacker, felt * _options.GrievancePerSeverity,
                        felt * _options.FearPerSeverity, felt * _options.TrustLossPerSeverity);
                }
                break;
            case DeathSignal death:
                foreach (var (mourner, trust) in Trusting(death.Victim))
                    Wound(mourner, death.Killer, _options.DeathGrievance * trust, _options.DeathFear * trust, trust);
                break;
        }
    }

    /// <summary>Lets time pass: grievance and fear fade, trust drifts back to its baseline.</summary>
    public void Advance(TimeSpan elapsed)
    {
        ThrowIfDisposed();
        if (elapsed <= TimeSpan.Zero)
            return;
        var keep = MathF.Pow(0.5f, (float)(elapsed / _options.HalfLife));
        foreach (var relationship in _toward.Values.SelectMany(regarders => regarders.Values))
        {
            relationship.Grievance *= keep;
            relationship.Fear *= keep;
            relationship.Trust = relationship.Baseline + (relationship.Trust - relationship.Baseline) * keep;
        }
    }

    /// <summary>False when either entity is dead or the pair was never defined.</summary>
    public bool TryCalculateHint(ulong self, ulong other, HintContext context, out RelationshipBehaviorHint hint)
    {
        ThrowIfDisposed();
        hint = default;
        if (_dead.Contains(self) || _dead.Contains(other) || Find(self, other) is not { } pair)
            return false;

        var allies = Trusting(self).Count(ally => !_dead.Contains(ally.Entity));
        var backing = Math.Min(_options.MaxBacking, allies * _options.BackingPerAlly);
        var hostility = Math.Clamp(pair.Grievance - Math.Max(0f, pair.Trust) * 0.5f, 0f, 1f);
        var confidence = Math.Clamp(0.5f + 0.5f * hostility + backing - pair.Fear, 0f, 1f);
        var avoidance = Math.Clamp(pair.Fear - backing * 0.5f, 0f, 1f);
        var state = hostility >= 0.5f ? RelationshipStateType.Hostile
            : pair.Trust >= _options.TrustedBaseline * 0.5f ? RelationshipStateType.Trusted
            : RelationshipStateType.Uncertain;
        hint = new RelationshipBehaviorHint(state, confidence, avoidance, hostility);
        return true;
    }

    public void Dispose()
    {
        _toward.Clear();
        _dead.Clear();
        _disposed = true;
    }

    /// <summary>Those who trust <paramref name="entity"/>, with how much.</summary>
    private IEnumerable<(ulong Entity, float Trust)> Trusting(ulong entity) =>
        _toward.TryGetValue(entity, out var regarders)
            ? regarders.Where(p => p.Value.Trust > 0f).Select(p => (p.Key, p.Value.Trust)).ToList()
            : [];

    private Relationship? Find(ulong self, ulong other) =>
        _toward.TryGetValue(other, out var regarders) && regarders.TryGetValue(self, out var pair) ? pair : null;

    private void Wound(ulong self, ulong other, float grievance, float fear, float trustLoss)
    {
        if (Find(self, other) is not { } pair)
            return;
        pair.Grievance = Math.Min(1f, pair.Grievance + grievance);
        pair.Fear = Math.Min(1f, pair.Fear + fear);
        pair.Trust = Math.Max(-1f, pair.Trust - trustLoss);
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
