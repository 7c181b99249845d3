using System.Collections.Generic;
using BrileTec.Shared.Travel;

namespace BrileTec.Shared.Networking
{
    /// <summary>
    /// One row of a group's departure-screen table: who, where they are
    /// relative to the traveller, and why someone is going to be dropped.
    /// </summary>
    public sealed record GroupTravelMemberRow(
        int PlayerId,
        GroupTravelMemberState State,
        TravelDenyReason DropReason,
        string Name);

    /// <summary>
    /// The outgoing half of the view: the group this client is leading, if it
    /// is leading one. Null when this client is not the outgoing leader.
    /// </summary>
    public sealed record GroupTravelOutgoing(
        int Destination,
        int ExpiresTick,
        IReadOnlyList<GroupTravelMemberRow> Members);

    /// <summary>
    /// The incoming half: the leader of a group (possibly this client) whose
    /// intent reaches this client's party. A second independent group arriving
    /// on the same party is a second element of the list, not a mutation of
    /// the first.
    /// </summary>
    public sealed record GroupTravelIncoming(
        int LeaderId,
        string LeaderName,
        int Destination,
        int ExpiresTick,
        GroupTravelMemberState MyState,
        IReadOnlyList<GroupTravelMemberRow> Members);

    /// <summary>
    /// The viewer's own most recent departure: where to and at which tick.
    /// Null if this viewer has not travelled yet.
    /// </summary>
    public sealed record TravelLastDeparture(
        int Destination,
        int DepartedTick);

    /// <summary>
    /// The primary browser mode's whole payload: the destination table rows,
    /// the viewer's outgoing group, every incoming group and the viewer's
    /// last departure.
    /// </summary>
    public sealed record TravelBoardView(
        int ViewerId,
        TravelViewerFlags ViewerFlags,
        int TerminalId,
        IReadOnlyList<TravelDestinationRow> Destinations,
        GroupTravelOutgoing? Outgoing,
        IReadOnlyList<GroupTravelIncoming> Incoming,
        TravelLastDeparture? LastDeparture)
    {
        /// <summary>The empty envelope: unknown viewer state, no rows, both blocks null.</summary>
        public static TravelBoardView Empty(int viewerId) => new TravelBoardView(
            viewerId,
            TravelViewerFlags.None,
            TerminalId: 0,
            Destinations: System.Array.Empty<TravelDestinationRow>(),
            Outgoing: null,
            Incoming: System.Array.Empty<GroupTravelIncoming>(),
            LastDeparture: null);
    }
}
