/*
 * Snapshot of a party: its leader and member ids, name and creation tick.
 */
namespace BrileTec.Shared.Social;

public sealed record PartyState(
    PartyId Id,
    int LeaderPlayerId,
    IReadOnlyList<int> MemberPlayerIds,
    string DisplayName,
    int CreatedAtTick)
{
    public int Size => MemberPlayerIds.Count;

    public bool IsLeader(int playerId) => LeaderPlayerId == playerId;

    /// <summary>
    /// Linear scan of the member list only; the leader counts only if listed there.
    /// </summary>
    public bool Contains(int playerId)
    {
        for (var i = 0; i < MemberPlayerIds.Count; i++)
        {
            if (MemberPlayerIds[i] == playerId)
            {
                return true;
            }
        }

        return false;
    }
}
