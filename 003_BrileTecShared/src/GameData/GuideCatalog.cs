/*
 * Names the guide's sections and diagram kinds as int-backed enums numbered from 0.
 */
namespace BrileTec.Shared.GameData;

public enum GuideSection
{
    Symbols,
    Equipment,
    Skills,
    Combat,
    Controls
}

public enum GuideDiagram
{
    Vocabulary,
    Creature,
    Equipment,
    Skill,
    Effect,
    Vitals,
    Controls
}
