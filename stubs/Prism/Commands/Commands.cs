// Stand-in for Prism 5 (Microsoft.Practices.Prism.Commands): DelegateCommand, DelegateCommand<T>, CompositeCommand.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Microsoft.Practices.Prism.Commands
{
    /// <summary>
    /// CanExecuteChanged handlers held weakly; raised on the UI thread (Application.Current.Dispatcher) when raised from another.
    /// </summary>
    internal sealed class WeakHandlerList
    {
        private readonly List<WeakReference<EventHandler>> handlers = new List<WeakReference<EventHandler>>();

        public void Add(EventHandler handler)
        {
            lock (handlers) handlers.Add(new WeakReference<EventHandler>(handler));
        }

        public void Remove(EventHandler handler)
        {
            lock (handlers) handlers.RemoveAll(w => !w.TryGetTarget(out EventHandler h) || h == handler);
        }

        public void Raise(object sender)
        {
            List<EventHandler> live = new List<EventHandler>();
            lock (handlers)
            {
                handlers.RemoveAll(w => !w.TryGetTarget(out _));
                foreach (WeakReference<EventHandler> w in handlers) if (w.TryGetTarget(out EventHandler h)) live.Add(h);
            }
            if (live.Count > 0) Call(sender, live);
        }

        // Kept apart so that WPF is loaded only when a handler is there to call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Call(object sender, List<EventHandler> live)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            foreach (EventHandler handler in live)
            {
                if (dispatcher != null && !dispatcher.CheckAccess()) dispatcher.BeginInvoke(handler, sender, EventArgs.Empty);
                else handler(sender, EventArgs.Empty);
            }
        }
    }

    public abstract class DelegateCommandBase : ICommand
    {
        private readonly Action<object> executeMethod;
        private readonly Func<object, bool> canExecuteMethod;
        private readonly WeakHandlerList canExecuteChanged = new WeakHandlerList();

        /// <summary>
        /// A null delegate is accepted here without a check and fails only when CanExecute or
        /// Execute is called. Prism's constructors throw ArgumentNullException instead.
        /// </summary>
        protected DelegateCommandBase(Action<object> executeMethod, Func<object, bool> canExecuteMethod)
        {
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }

        public event EventHandler CanExecuteChanged
        {
            add => canExecuteChanged.Add(value);
            remove => canExecuteChanged.Remove(value);
        }

        public void RaiseCanExecuteChanged() => canExecuteChanged.Raise(this);

        public bool CanExecute(object parameter) => canExecuteMethod(parameter);

        public void Execute(object parameter) => executeMethod(parameter);
    }

    public class DelegateCommand : DelegateCommandBase
    {
        public DelegateCommand(Action executeMethod)
            : this(executeMethod, () => true)
        {
        }

        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
            : base(o => executeMethod(), o => canExecuteMethod())
        {
        }
    }

    /// <summary>
    /// Any T is accepted here. Prism's DelegateCommand&lt;T&gt; constructor throws
    /// InvalidCastException when T is a value type that is not Nullable.
    /// </summary>
    public class DelegateCommand<T> : DelegateCommandBase
    {
        public DelegateCommand(Action<T> executeMethod)
            : this(executeMethod, o => true)
        {
        }

        public DelegateCommand(Action<T> executeMethod, Func<T, bool> canExecuteMethod)
            : base(o => executeMethod((T)o), o => canExecuteMethod((T)o))
        {
        }
    }

    /// <summary>Executes every registered command; can execute when all registered commands can.</summary>
    public class CompositeCommand : ICommand
    {
        private readonly List<ICommand> registeredCommands = new List<ICommand>();
        private readonly WeakHandlerList canExecuteChanged = new WeakHandlerList();
        private readonly EventHandler onRegisteredCanExecuteChanged;

        public CompositeCommand()
        {
            onRegisteredCanExecuteChanged = (s, e) => canExecuteChanged.Raise(this);
        }

        public event EventHandler CanExecuteChanged
        {
            add => canExecuteChanged.Add(value);
            remove => canExecuteChanged.Remove(value);
        }

        /// <summary>
        /// The same command can be registered twice here, and it then runs twice on Execute. Prism
        /// throws on a duplicate registration, and on registering the composite command with
        /// itself.
        /// </summary>
        public virtual void RegisterCommand(ICommand command)
        {
            lock (registeredCommands) registeredCommands.Add(command);
            command.CanExecuteChanged += onRegisteredCanExecuteChanged;
            canExecuteChanged.Raise(this);
        }

        public virtual bool CanExecute(object parameter)
        {
            ICommand[] commands;
            lock (registeredCommands) commands = registeredCommands.ToArray();
            return commands.Length > 0 && commands.All(c => c.CanExecute(parameter));
        }

        public virtual void Execute(object parameter)
        {
            ICommand[] commands;
            lock (registeredCommands) commands = registeredCommands.ToArray();
            foreach (ICommand command in commands) command.Execute(parameter);
        }
    }
}
