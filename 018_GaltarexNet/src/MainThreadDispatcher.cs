using System.Collections.Concurrent;

namespace Galtarex.Net;

/// <summary>
/// Hands work from socket tasks to the one thread that owns the game state: any thread may
/// <see cref="Post"/>, and the owner runs what was posted, in order, when it calls
/// <see cref="Drain"/>.
/// </summary>
public sealed class MainThreadDispatcher
{
    private readonly ConcurrentQueue<Action> _queue = new();

    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        _queue.Enqueue(action);
    }

    /// <summary>
    /// Runs the actions queued when the call began, oldest first, on the calling thread. Work
    /// those actions post waits for the next call, so a handler that posts again cannot hold
    /// the owner here forever.
    /// </summary>
    public void Drain()
    {
        for (var pending = _queue.Count; pending > 0 && _queue.TryDequeue(out var action); pending--)
            action();
    }
}
