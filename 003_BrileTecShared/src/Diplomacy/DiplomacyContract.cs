namespace BrileTec.Shared.Diplomacy
{
    /// <summary>
    /// Stable side names for authored two-side battles. Creatures live on their
    /// own side and are attackable by both humans because enemy/non-enemy follows
    /// an exact table and never uses broad distance heuristics.
    /// </summary>
    public enum DiplomacyTeam : byte
    {
        /// <summary>
        /// Neutral is 0, so an unassigned team reads as Neutral.
        /// </summary>
        Neutral = 0,
        Red = 1,
        Yellow = 2,
        Blue = 3,
        Green = 4,
        /// <summary>
        /// 255 keeps creatures at the top of the byte range, away from the player sides 1-4.
        /// </summary>
        Monster = 255
    }

    /// <summary>The only battle-protection semantic now: players on one side never harm each other.</summary>
    public enum DiplomacyRelation : byte
    {
        Allied = 0,
        Hostile = 1,
        /// <summary>
        /// Neutral is 2 here but 0 in DiplomacyTeam, so the two enums do not share numbers.
        /// </summary>
        Neutral = 2
    }

    /// <summary>Whether a critter may chase an enemy until contact or remain planted while it can attack.</summary>
    public enum EngagementStance : byte
    {
        Aggressive = 0,
        Defensive = 1
    }
}
