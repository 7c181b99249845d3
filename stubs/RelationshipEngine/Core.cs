// Stands in for RelationshipEngine (a social/relationship AI library; not served by any registry): the facts fed
// into the engine: how one entity first regards another, the status of an entity, and the signals of what
// happened between them.
namespace RelationshipEngine.Core;

/// <summary>How an entity regards another. Hostile is only ever learned from signals.</summary>
public enum RelationshipStateType
{
    Uncertain,
    Trusted,
    Hostile,
}

public enum StatusTag
{
    Alive,
    Dead,
}

/// <summary>Something one entity did to another.</summary>
public abstract record RelationshipSignal(ulong Actor, ulong Target);

/// <summary><paramref name="Attacker"/> hurt <paramref name="Victim"/>; severity on a 0..100 scale.</summary>
public sealed record AttackSignal(ulong Attacker, ulong Victim, float Severity) : RelationshipSignal(Attacker, Victim);

/// <summary>A killer took a victim's life; the cause is kept as told.</summary>
public sealed record DeathSignal : RelationshipSignal
{
    public DeathSignal(ulong killer, ulong victim, string cause = "") : base(killer, victim)
    {
        Cause = cause;
    }

    public ulong Killer => Actor;
    public ulong Victim => Target;
    public string Cause { get; }
}
