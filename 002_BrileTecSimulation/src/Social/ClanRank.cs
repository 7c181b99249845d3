/*
 * Byte-backed clan ranks, numbered 0 to 3 starting from Recruit.
 */
namespace BrileTec.Simulation.Social;

public enum ClanRank : byte
{
    Recruit = 0,
    Member = 1,
    Officer = 2,
    Leader = 3
}
