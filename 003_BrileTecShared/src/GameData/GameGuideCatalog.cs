using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BrileTec.Shared.Combat;

namespace BrileTec.Shared.GameData;

// Fixed presentation vocabulary for the client guide. Topic ids are a stable protocol
// surface (sixteen); revisions advance on a rule change so whether the reader has read a
// topic remains derivable. Prose and artwork remain offline assets keyed by id.

/// <summary>One authored guide entry: a section, a diagram kind, and its revision.</summary>
public sealed record GuideTopicDefinition(string Id, GuideSection Section, GuideDiagram Diagram, int Revision = 1, int CorrectAnswer = -1)
{
    /// <summary>The localization / asset key pair for this topic.</summary>
    public string Key => $"guide.topic.{Id}";

    /// <summary>Source node identifier carried on result and promise payloads.</summary>
    public string RuleSource
    {
        // The init value wins over the diagram default; only "threads" sets one here, so it cites
        // the device-charge source instead of the generic skill node.
        get => _ruleSource ?? Diagram switch
        {
            GuideDiagram.Creature => $"creature.traits.{Id}",
            GuideDiagram.Equipment => "items.equipment",
            GuideDiagram.Skill => "skills.resolved-cast",
            GuideDiagram.Effect => $"effects.{Id}",
            GuideDiagram.Vitals => "combat.health-capacity",
            GuideDiagram.Controls => "client.controls",
            _ => "presentation.vocabulary",
        };
        // Stored in a backing field rather than computed so a topic can override the source
        // without a new diagram kind.
        init => _ruleSource = value;
    }

    private readonly string? _ruleSource;
}

/// <summary>One fact in a rule explanation: a stable key plus its numeric value and unit.</summary>
public sealed record GuideRuleFact(string Key, float Value, string Unit);

/// <summary>A deterministic rule explanation derived from existing authoritative rule
/// functions — the client never recomputes a combat rule for the guide.</summary>
public sealed record RuleExplanation(string TopicId, int Grade, IReadOnlyList<GuideRuleFact> Facts)
{
    /// <summary>The rule node cited by promise and prefetch.</summary>
    public string Source => $"creature.traits.{TopicId}";

    /// <summary>The promise localization key for this grade.</summary>
    public string PromiseKey => $"guide.rule.{TopicId}.{Grade}";

    /// <summary>The condition line for this topic.</summary>
    public string ConditionKey => $"guide.condition.{TopicId}";

    /// <summary>The counterplay line for this topic.</summary>
    public string CounterplayKey => $"guide.counter.{TopicId}";
}

/// <summary>Canonical beginner-guide topics, in a fixed id order.</summary>
public static class GameGuideCatalog
{
    /// <summary>The sixteen authored topics, in presentation order (Symbols first).</summary>
    public static IReadOnlyList<GuideTopicDefinition> Topics { get; } = System.Array.AsReadOnly(new[]
    {
        new GuideTopicDefinition("symbols", GuideSection.Symbols, GuideDiagram.Vocabulary, CorrectAnswer: 1),
        new GuideTopicDefinition("strength", GuideSection.Symbols, GuideDiagram.Creature),
        new GuideTopicDefinition("defence", GuideSection.Symbols, GuideDiagram.Creature),
        new GuideTopicDefinition("agility", GuideSection.Symbols, GuideDiagram.Creature, CorrectAnswer: 2),
        new GuideTopicDefinition("magic", GuideSection.Symbols, GuideDiagram.Creature),
        new GuideTopicDefinition("equipment", GuideSection.Equipment, GuideDiagram.Equipment),
        new GuideTopicDefinition("rarity", GuideSection.Equipment, GuideDiagram.Equipment, CorrectAnswer: 0),
        new GuideTopicDefinition("comparison", GuideSection.Equipment, GuideDiagram.Equipment, CorrectAnswer: 1),
        new GuideTopicDefinition("mastery", GuideSection.Skills, GuideDiagram.Skill),
        new GuideTopicDefinition("skills", GuideSection.Skills, GuideDiagram.Skill, CorrectAnswer: 0),
        new GuideTopicDefinition("threads", GuideSection.Skills, GuideDiagram.Skill) { RuleSource = DeviceChargeRuleSource },
        new GuideTopicDefinition("effects", GuideSection.Skills, GuideDiagram.Effect),
        new GuideTopicDefinition("poison", GuideSection.Skills, GuideDiagram.Effect),
        new GuideTopicDefinition("burn", GuideSection.Skills, GuideDiagram.Effect),
        new GuideTopicDefinition("vitals", GuideSection.Combat, GuideDiagram.Vitals),
        new GuideTopicDefinition("controls", GuideSection.Controls, GuideDiagram.Controls),
    });

    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive; ToDictionary throws at type initialization
    /// if two topics share an id, so ids must stay unique.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, GuideTopicDefinition> ById =
        Topics.ToDictionary(t => t.Id, StringComparer.Ordinal);

    /// <summary>Maximum topics a response may carry.</summary>
    public const int MaximumTopics = 128;

    /// <summary>Maximum topic-id bytes.</summary>
    public const int MaximumTopicIdBytes = 48;

    /// <summary>The rule source of device charge costs.</summary>
    public const string DeviceChargeRuleSource = "skills.device-charge";

    /// <summary>Resolves a topic by id.</summary>
    public static bool TryGet(string id, out GuideTopicDefinition topic)
    {
        // The null-forgiving assignment satisfies the out contract; callers must check the return
        // value before using topic.
        topic = null!;
        // A null id returns false instead of letting the dictionary throw.
        return id is not null && ById.TryGetValue(id, out topic!);
    }

    /// <summary>Derives a deterministic creature explanation from the authoritative
    /// creature-trait rules — the same functions the server uses, so the guide can never
    /// disagree with combat over a rule change.</summary>
    public static RuleExplanation ExplainCreature(string category, int grade)
    {
        // Grades map onto trait tiers 1 to 3, and only Creature-diagram topics have trait rules;
        // any other id or grade fails here before the cast.
        if (grade is < 1 or > 3 || !TryGet(category, out var topic) || topic.Diagram != GuideDiagram.Creature)
            throw new ArgumentOutOfRangeException(nameof(grade), "Unsupported creature category or grade.");
        // The cast relies on TraitTier values matching grades 1 to 3 numerically.
        var tier = (TraitTier)grade;
        // Computed once up front even though only the agility branch reads it.
        AgilityTracking tracking = CreatureTraitRules.Tracking(tier);
        GuideRuleFact[] facts = category switch
        {
            "strength" =>
            [
                new GuideRuleFact("knockback", CreatureTraitRules.OutgoingKnockback(tier), "multiplier"),
                new GuideRuleFact("cutting", CreatureTraitRules.CuttingMultiplier(tier), "multiplier"),
            ],
            "defence" =>
            [
                new GuideRuleFact("incomingKnockback", CreatureTraitRules.IncomingKnockback(tier), "multiplier"),
                // A unit hit; the damage ratio is affine, not linear in percentage form.
                new GuideRuleFact("protectedDamage", CreatureTraitRules.DefenceDamageMultiplier(tier, 100f, 100f, injured: false), "multiplier"),
            ],
            "agility" =>
            [
                new GuideRuleFact("tracking", tracking.Window * 100f, "percent"),
                new GuideRuleFact("turning", tracking.DegreesPerSecond, "degreesPerSecond"),
                new GuideRuleFact("chargeTracking", tracking.ChargeWindow * 100f, "percent"),
            ],
            "magic" =>
            [
                new GuideRuleFact("manaCost", CreatureTraitRules.ManaCostMultiplier(tier), "multiplier"),
                new GuideRuleFact("cooldown", CreatureTraitRules.CooldownMultiplier(tier), "multiplier"),
                new GuideRuleFact("magicDamage", CreatureTraitRules.MagicDamageMultiplier(tier), "multiplier"),
            ],
            _ => throw new ArgumentException("Unknown category.", nameof(category)),
        };
        // Wrapped read-only so the explanation cannot be mutated through the facts list.
        return new RuleExplanation(category, grade, Array.AsReadOnly(facts));
    }

    /// <summary>Roman numeral for a grade, as the client draws it (I–XX).</summary>
    public static string GradeLabel(int grade)
    {
        // Zero and negative grades have no numeral, so the label is a placeholder.
        if (grade <= 0) return "?";
        // Above twenty the client shows plain digits; invariant culture keeps the output the same
        // on every locale.
        if (grade > 20) return grade.ToString(CultureInfo.InvariantCulture);
        var value = string.Empty;
        var remaining = grade;
        // Greedy subtraction from largest weight; 14 becomes X then IV, giving "XIV". The table
        // stops at X because grades past 20 never reach here.
        foreach (var (weight, symbol) in new[] { (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I") })
            while (remaining >= weight)
            {
                // At most a few concatenations per call, since remaining never exceeds 20.
                value += symbol;
                remaining -= weight;
            }
        return value;
    }
}
