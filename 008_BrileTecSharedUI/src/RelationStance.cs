/*
 * Relation stances with fixed values 0 to 5; an unset stance is Neutral.
 */
namespace BrileTec.Shared.UI;

public enum RelationStance
{
    Neutral = 0,
    Friendly = 1,
    Ally = 2,
    Suspicious = 3,
    Hostile = 4,
    Rage = 5,
}
