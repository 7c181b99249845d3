/*
 * Positional record holding a plan receipt, state reference, tick and grid snapshot array, each
 * init-only and replaceable through with-expressions.
 */
using BrileTec.Shared.Navigation;

namespace BrileTec.Shared.Networking
{
    public sealed record ObjectNavigationSnapshot(ObjectPlanReceipt BaseReceipt, ObjectPlanStateReference StateReference, int Tick, ArenaGridSnapshot[] Grids)
    {
        public ObjectPlanReceipt BaseReceipt { get; init; } = BaseReceipt;
        public ObjectPlanStateReference StateReference { get; init; } = StateReference;
        public int Tick { get; init; } = Tick;
        /// <summary>
        /// Record equality compares this array by reference, and its elements stay writable despite
        /// init.
        /// </summary>
        public ArenaGridSnapshot[] Grids { get; init; } = Grids;
    }
}
