namespace BrileTec.Shared.Diplomacy;

/// <summary>
/// The diplomacy relation matrix. Teams are grouped into two fixed <b>coalitions</b> —
/// Red+Yellow and Blue+Green — that are hostile to each other. <c>Monster</c> has no
/// coalition; it is hostile to every non-monster team.
/// </summary>
public static class DiplomacyRelations
{
    /// <summary>The coalition ids a team belongs to.</summary>
    public const int CoalitionNone = 0;
    public const int CoalitionRedYellow = 1;
    public const int CoalitionBlueGreen = 2;
    /// <summary>Monster is not in either coalition: it is hostile to every individual.</summary>
    public const int CoalitionMonster = -1;

    /// <summary>
    /// Teams outside the four colours map to CoalitionNone (0). Only Monster maps to -1.
    /// </summary>
    public static int CoalitionOf(DiplomacyTeam team) => team switch
    {
        DiplomacyTeam.Red or DiplomacyTeam.Yellow => CoalitionRedYellow,
        DiplomacyTeam.Blue or DiplomacyTeam.Green => CoalitionBlueGreen,
        DiplomacyTeam.Monster => CoalitionMonster,
        _ => CoalitionNone,
    };

    public static bool IsTeamed(DiplomacyTeam team) =>
        team is DiplomacyTeam.Red or DiplomacyTeam.Yellow or DiplomacyTeam.Blue or DiplomacyTeam.Green;

    /// <summary>
    /// How <paramref name="a"/> sees <paramref name="b"/> (the relation is symmetric).
    /// Monster vs Monster is Allied; Monster vs anything else is Hostile; No-Team vs
    /// anything else is Neutral; two teams on the same coalition are Allied, two on
    /// opposing coalitions Hostile.
    /// </summary>
    public static DiplomacyRelation Relate(DiplomacyTeam a, DiplomacyTeam b)
    {
        // Monster is checked first so that Monster against Neutral is Hostile rather than Neutral.
        if (a == DiplomacyTeam.Monster || b == DiplomacyTeam.Monster)
        {
            // Monsters are allied only with each other.
            return a == DiplomacyTeam.Monster && b == DiplomacyTeam.Monster
                ? DiplomacyRelation.Allied
                : DiplomacyRelation.Hostile;
        }

        // Reached only when neither side is Monster, so a Neutral team on either side makes the pair
        // Neutral.
        if (a == DiplomacyTeam.Neutral || b == DiplomacyTeam.Neutral)
        {
            return DiplomacyRelation.Neutral;
        }

        // Both sides are colour teams here unless an unlisted enum value reaches this point. Two
        // teams from the same coalition, including a team matched with itself, are Allied.
        return CoalitionOf(a) == CoalitionOf(b)
            ? DiplomacyRelation.Allied
            : DiplomacyRelation.Hostile;
    }

    /// <summary>
    /// True when both teams are colour teams in the same coalition.
    /// </summary>
    public static bool ShareCoalition(DiplomacyTeam a, DiplomacyTeam b)
    {
        // The IsTeamed checks stop Monster and Neutral from matching through their shared coalition
        // id: Relate treats Monster with Monster as Allied, but this returns false.
        return IsTeamed(a) && IsTeamed(b) && CoalitionOf(a) == CoalitionOf(b);
    }
}
