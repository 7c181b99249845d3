/*
 * Buffers commands that may arrive from any thread and releases them by tick in a fixed order.
 * Enqueue appends under a lock with a rising arrival sequence. DequeueDue swaps that list out
 * under the lock, sends commands whose tick has come to a due list and parks later ones in tick
 * buckets. It then drains every bucket now at or before the current tick, sorts, raises
 * CommandsDequeued and returns an array. Only the ingress list is swapped under the lock. The
 * drain buffer, buckets and due list are used by DequeueDue without it, so DequeueDue calls must
 * not overlap.
 */
using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.Input;

public class InputRouter<T> where T : ICommand
{
    /// <summary>
    /// Keeps the requested tick and the arrival sequence, which is the last tie-break when sorting.
    /// </summary>
    private readonly record struct ScheduledCommand(int Tick, T Command, long IngressSequence);

    private readonly object _ingressSync = new();
    private List<ScheduledCommand> _ingress = new();
    private List<ScheduledCommand> _drainBuffer = new();
    private readonly List<ScheduledCommand> _due = new();
    private readonly List<int> _drainedTicks = new();
    private readonly SortedDictionary<int, List<ScheduledCommand>> _commandsByTick = new();
    /// <summary>
    /// Raised once per Enqueue while holding the lock, and reset to zero by Clear.
    /// </summary>
    private long _nextIngressSequence;

    /// <summary>
    /// Raised on the simulation thread with (current tick, commands) each time DequeueDue releases
    /// a non-empty batch, in the order the commands will be applied.
    /// </summary>
    public event Action<int, IReadOnlyList<T>>? CommandsDequeued;

    /// <summary>
    /// The tick may already be past. Such a command goes out on the next DequeueDue rather than
    /// being dropped.
    /// </summary>
    public void Enqueue(int tick, T command)
    {
        ArgumentNullException.ThrowIfNull(command);
        lock (_ingressSync)
        {
            _ingress.Add(new ScheduledCommand(tick, command, _nextIngressSequence++));
        }
    }

    public IReadOnlyList<T> DequeueDue(int currentTick)
    {
        CaptureIngress();
        foreach (ScheduledCommand scheduled in _drainBuffer)
        {
            // Commands for the current or an earlier tick are due at once. For example, at tick 10
            // a command for tick 12 goes into bucket 12.
            if (scheduled.Tick <= currentTick)
            {
                _due.Add(scheduled);
            }
            else
            {
                if (!_commandsByTick.TryGetValue(scheduled.Tick, out List<ScheduledCommand>? pending))
                {
                    pending = new List<ScheduledCommand>();
                    _commandsByTick.Add(scheduled.Tick, pending);
                }

                pending.Add(scheduled);
            }
        }

        _drainBuffer.Clear();

        if (_commandsByTick.Count > 0)
        {
            // SortedDictionary enumerates keys in ascending order, so the loop can stop at the
            // first key beyond currentTick.
            foreach (KeyValuePair<int, List<ScheduledCommand>> pair in _commandsByTick)
            {
                if (pair.Key > currentTick)
                {
                    break;
                }

                _due.AddRange(pair.Value);
                _drainedTicks.Add(pair.Key);
            }
        }

        // Buckets are removed after the loop because removing them while enumerating the
        // dictionary would throw.
        foreach (int drainedTick in _drainedTicks)
        {
            _commandsByTick.Remove(drainedTick);
        }
        _drainedTicks.Clear();

        if (_due.Count == 0)
        {
            // Nothing due returns the shared empty array and raises no event.
            return Array.Empty<T>();
        }

        if (_due.Count > 1)
        {
            // Every command has its own arrival sequence, so the comparer never reports a tie.
            // This makes the result order fixed even though List.Sort is unstable.
            _due.Sort(static (left, right) => CompareScheduledCommands(left, right));
        }

        // Copies into a new array so _due can be reused. The event and the caller get the same
        // array instance.
        var result = new T[_due.Count];
        for (int i = 0; i < _due.Count; i++)
        {
            result[i] = _due[i].Command;
        }

        _due.Clear();
        CommandsDequeued?.Invoke(currentTick, result);
        return result;
    }

    /// <summary>
    /// Only delegates to DequeueDue, so commands for later ticks stay queued.
    /// </summary>
    public IReadOnlyList<T> DequeueAll(int tick)
    {
        return DequeueDue(tick);
    }

    /// <summary>
    /// Drops every buffered and scheduled command and restarts the arrival sequence.
    /// </summary>
    public void Clear()
    {
        lock (_ingressSync)
        {
            _ingress.Clear();
            _drainBuffer.Clear();
            _due.Clear();
            _drainedTicks.Clear();
            _commandsByTick.Clear();
            _nextIngressSequence = 0;
        }
    }

    private void CaptureIngress()
    {
        lock (_ingressSync)
        {
            if (_ingress.Count == 0)
            {
                return;
            }

            // Never reallocate while holding the lock: move the pending pile into
            // the drained working list and hand the old working list back as the
            // next ingress list. The caller empties _drainBuffer every gameplay tick.
            (_drainBuffer, _ingress) = (_ingress, _drainBuffer);
        }
    }

    /// <summary>
    /// Orders commands by tick, then source entity id, then command id, then arrival sequence.
    /// </summary>
    private static int CompareScheduledCommands(ScheduledCommand left, ScheduledCommand right)
    {
        int tickCompare = left.Tick.CompareTo(right.Tick);
        if (tickCompare != 0)
        {
            return tickCompare;
        }

        // Commands that are not IOrderedCommand get int.MaxValue as their source. Within a tick,
        // they sort after every ordered command.
        int sourceCompare = SourceEntityId(left.Command).CompareTo(SourceEntityId(right.Command));
        if (sourceCompare != 0)
        {
            return sourceCompare;
        }

        int commandIdCompare = NormalizeCommandId(Ordered(left.Command)).CompareTo(NormalizeCommandId(Ordered(right.Command)));
        if (commandIdCompare != 0)
        {
            return commandIdCompare;
        }

        return left.IngressSequence.CompareTo(right.IngressSequence);
    }

    private static IOrderedCommand? Ordered(T command) => command as IOrderedCommand;

    private static int SourceEntityId(T command)
    {
        return command is IOrderedCommand ordered ? ordered.SourceEntityId : int.MaxValue;
    }

    private static int NormalizeCommandId(IOrderedCommand? command)
    {
        if (command is null)
        {
            return int.MaxValue;
        }

        // A command id of 0 or less counts as unset and sorts last. For example, ids 5, 0 and 2
        // from one source come out as 2, 5, 0.
        return command.CommandId <= 0 ? int.MaxValue : command.CommandId;
    }
}
