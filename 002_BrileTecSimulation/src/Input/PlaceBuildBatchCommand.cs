/*
 * Ordered build placement command that carries a batch of items; plan id, revision and preview
 * flag are optional init properties.
 */
using BrileTec.Shared.Commands;

namespace BrileTec.Simulation.Input
{
    public sealed record PlaceBuildBatchCommand(
        int Tick,
        int SourceEntityId,
        int CommandId,
        bool UseFastBuild,
        BuildBatchItem[] Items) : IOrderedCommand
    {
        public System.Guid PlanId { get; init; }
        public int Revision { get; init; }
        public bool PreviewOnly { get; init; }
    }
}
