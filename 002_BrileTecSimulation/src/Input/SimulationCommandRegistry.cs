/*
 * Dispatches commands to handlers by their exact runtime type. Typed handlers and plain actions
 * are each wrapped in a private invoker so that one dictionary can hold both. TryApply casts the
 * command back to its registered type before calling through. The context given to TryApply
 * reaches only the typed handlers.
 */
using System;
using System.Collections.Generic;

namespace BrileTec.Simulation.Input;

internal sealed class SimulationCommandRegistry
{
    private readonly Dictionary<Type, ICommandInvoker> _handlers = new();

    public void Register<TCommand>(ISimulationCommandHandler<TCommand> handler)
        where TCommand : ICommand
    {
        if (handler == null)
        {
            throw new ArgumentNullException(nameof(handler));
        }

        // Handlers are keyed by typeof(TCommand), so registering a second handler for the same
        // type replaces the first rather than adding to it.
        _handlers[typeof(TCommand)] = new CommandInvoker<TCommand>(handler);
    }

    /// <summary>
    /// Registers a plain handler (an InputSystem Process* method or a lambda) that needs no command
    /// context.
    /// </summary>
    public void Register<TCommand>(Action<TCommand> handler)
        where TCommand : ICommand
    {
        if (handler == null)
        {
            throw new ArgumentNullException(nameof(handler));
        }

        _handlers[typeof(TCommand)] = new ActionInvoker<TCommand>(handler);
    }

    /// <summary>True when a handler is registered for exactly this command type.</summary>
    public bool Handles(Type commandType) => commandType != null && _handlers.ContainsKey(commandType);

    public bool TryApply(ICommand command, SimulationCommandContext context)
    {
        // The lookup uses command.GetType(), so a subclass of a registered command type is not
        // matched. A null or unregistered command returns false without throwing.
        if (command != null && _handlers.TryGetValue(command.GetType(), out var invoker))
        {
            invoker.Apply(command, context);
            return true;
        }

        return false;
    }

    public int Count => _handlers.Count;

    private interface ICommandInvoker
    {
        void Apply(ICommand command, SimulationCommandContext context);
    }

    private sealed class ActionInvoker<TCommand> : ICommandInvoker
        where TCommand : ICommand
    {
        private readonly Action<TCommand> _handler;

        public ActionInvoker(Action<TCommand> handler)
        {
            _handler = handler;
        }

        public void Apply(ICommand command, SimulationCommandContext context)
        {
            // The context is dropped here because plain actions take only the command.
            _handler((TCommand)command);
        }
    }

    private sealed class CommandInvoker<TCommand> : ICommandInvoker
        where TCommand : ICommand
    {
        private readonly ISimulationCommandHandler<TCommand> _handler;

        public CommandInvoker(ISimulationCommandHandler<TCommand> handler)
        {
            _handler = handler;
        }

        public void Apply(ICommand command, SimulationCommandContext context)
        {
            // This cast cannot fail for commands routed by TryApply, since the invoker was stored
            // under the command's exact type.
            _handler.Apply((TCommand)command, context);
        }
    }
}
