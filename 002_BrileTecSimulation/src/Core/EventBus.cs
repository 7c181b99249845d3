using System;
using System.Collections.Generic;
using BrileTec.Shared.Events;

namespace BrileTec.Simulation.Core;

/// <summary>
/// Deferred fan-out of simulation events. Publish only queues an event; the EventBus stage of the
/// tick calls DispatchAll, which hands every queued event, in publish order, to the handlers of its
/// exact type. Handlers run by ascending priority, and in subscription order within one priority.
/// Events published by a handler are dispatched in the same pass (see EventDispatchPolicy).
/// </summary>
public sealed class EventBus
{
    private readonly EventDispatchPolicy _policy;
    private readonly Func<int> _currentTick;
    private readonly Dictionary<Type, object> _handlers = new();
    private readonly Queue<Action> _pending = new();
    private long _nextSubscriptionOrder;

    internal EventBus(EventDispatchPolicy policy, Func<int> currentTick)
    {
        _policy = policy ?? throw new ArgumentNullException(nameof(policy));
        _currentTick = currentTick ?? throw new ArgumentNullException(nameof(currentTick));
    }

    /// <summary>Events queued and not yet dispatched.</summary>
    public int PendingCount => _pending.Count;

    public void Subscribe<T>(Action<T> handler, int priority = 0, string? debugName = null)
        where T : ISimulationEvent
    {
        ArgumentNullException.ThrowIfNull(handler);
        GetHandlers<T>().Add(new Subscription<T>(handler, priority, _nextSubscriptionOrder++, debugName ?? handler.Method.Name));
    }

    /// <summary>Removes every subscription of this handler for T; an unknown handler is ignored.</summary>
    public void Unsubscribe<T>(Action<T> handler)
        where T : ISimulationEvent
    {
        if (handler is null || !_handlers.TryGetValue(typeof(T), out var list))
            return;
        ((HandlerList<T>)list).Remove(handler);
    }

    public void Publish<T>(T evt)
        where T : ISimulationEvent
    {
        // An event type nobody listens to is dropped at once rather than queued.
        if (!_handlers.TryGetValue(typeof(T), out var list))
            return;
        var handlers = (HandlerList<T>)list;
        _pending.Enqueue(() => handlers.Dispatch(evt));
    }

    /// <summary>
    /// Dispatches until the queue is empty, nested publishes included. Each event is dequeued
    /// before its handlers run, so a handler that throws leaves the remaining events queued.
    /// </summary>
    public void DispatchAll()
    {
        if (_policy.NestedPublishes != NestedPublishMode.SameTick)
            throw new InvalidOperationException($"Unsupported nested publish mode {_policy.NestedPublishes} at tick {_currentTick()}.");

        while (_pending.Count > 0)
            _pending.Dequeue()();
    }

    /// <summary>Drops queued events without dispatching them (arena reset).</summary>
    public void ClearPending() => _pending.Clear();

    private HandlerList<T> GetHandlers<T>()
        where T : ISimulationEvent
    {
        if (!_handlers.TryGetValue(typeof(T), out var list))
        {
            list = new HandlerList<T>();
            _handlers[typeof(T)] = list;
        }
        return (HandlerList<T>)list;
    }

    private readonly record struct Subscription<T>(Action<T> Handler, int Priority, long Order, string DebugName);

    /// <summary>
    /// Copy-on-write, so a handler may subscribe or unsubscribe while its event type is being
    /// dispatched; the change applies from the next event.
    /// </summary>
    private sealed class HandlerList<T>
    {
        private Subscription<T>[] _subscriptions = Array.Empty<Subscription<T>>();

        public void Add(Subscription<T> subscription)
        {
            var list = new List<Subscription<T>>(_subscriptions) { subscription };
            list.Sort(static (a, b) => a.Priority != b.Priority ? a.Priority.CompareTo(b.Priority) : a.Order.CompareTo(b.Order));
            _subscriptions = list.ToArray();
        }

        public void Remove(Action<T> handler)
            => _subscriptions = Array.FindAll(_subscriptions, s => s.Handler != handler);

        public void Dispatch(T evt)
        {
            foreach (var subscription in _subscriptions)
                subscription.Handler(evt);
        }
    }
}
