/*
 * Enums for experience domains and for whether evidence was observed or claimed in dialogue.
 */
using System.Text.Json.Serialization;

namespace GameAgent.Abstractions;

public enum ExperienceDomain
{
    Combat,
    Building,
    Economy,
    Exploration,
    Relationships
}

public enum ExperienceEvidenceKind
{
    Observed,
    DialogueClaim
}
