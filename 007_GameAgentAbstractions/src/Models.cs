/*
 * Immutable records that carry observations of party members, party invites, planner action
 * options and the planner's last action, plus a combat strategy record whose Bounded method
 * returns a copy with its tuning values held to fixed ranges.
 */
using System.Text.Json;

namespace GameAgent.Abstractions;

public sealed record PartyMemberObservation(int PlayerId, string Name, bool IsLeader, float Health, float MaxHealth);
public sealed record PartyInviteObservation(string PartyId, string InviterName, int ExpiresTick);
public sealed record PlannerActionOption(string Kind, string Description, JsonElement? ArgumentSchema);
public sealed record PlannerLastAction(string Kind, JsonElement? Args, string Outcome, string? Reason, int Tick);
public sealed record CombatStrategy
{
    public string Preset { get; init; } = "balanced";
    public int Revision { get; init; }
    public float PreferredDistance { get; init; } = 2f;
    public float Aggression { get; init; } = 0.5f;
    public float Bravery { get; init; } = 0.5f;
    public float EmotionalInfluence { get; init; } = 0.25f;
    public float RetreatHealthRatio { get; init; } = 0.30f;
    public float ResourceReserveRatio { get; init; } = 0.20f;
    public float EvasionPreference { get; init; } = 0.50f;
    public int[] PreferredSkills { get; init; } = [];

    /// <summary>
    /// Returns a copy through a with expression, leaving Preset and Revision unchanged. For
    /// example, Aggression 1.7 becomes 1 and RetreatHealthRatio 0.05 becomes 0.15. For skills, null
    /// becomes empty, ids of zero or below are dropped and duplicates are removed, keeping at most
    /// 16.
    /// </summary>
    public CombatStrategy Bounded() => this with
    {
        PreferredDistance = Bound(PreferredDistance, 1f, 15f, 2f),
        Aggression = Bound(Aggression, 0f, 1f, .5f), Bravery = Bound(Bravery, 0f, 1f, .5f),
        EmotionalInfluence = Bound(EmotionalInfluence, 0f, 1f, .25f), RetreatHealthRatio = Bound(RetreatHealthRatio, .15f, .7f, .3f),
        ResourceReserveRatio = Bound(ResourceReserveRatio, 0f, .8f, .2f), EvasionPreference = Bound(EvasionPreference, 0f, 1f, .5f),
        PreferredSkills = (PreferredSkills ?? []).Where(id => id > 0).Distinct().Take(16).ToArray()
    };
    /// <summary>
    /// A non-finite input (NaN or ±infinity) returns the fallback rather than a clamped value.
    /// Math.Clamp would pass NaN through unchanged.
    /// </summary>
    private static float Bound(float value, float min, float max, float fallback) => float.IsFinite(value) ? Math.Clamp(value, min, max) : fallback;
}
