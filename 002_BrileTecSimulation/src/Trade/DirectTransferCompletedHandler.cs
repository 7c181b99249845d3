/*
 * Callback signature that reports a finished direct transfer's two player ids, its gold and its
 * item count.
 */
namespace BrileTec.Simulation.Trade;

public delegate void DirectTransferCompletedHandler(int fromPlayerId, int toPlayerId, int gold, int itemCount);
