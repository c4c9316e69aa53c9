/*
 * ICommand that forwards Execute to a supplied action and CanExecute to an optional predicate.
 * CanExecuteChanged is wired to WPF's CommandManager.RequerySuggested rather than raised by the
 * command itself.
 */
using System;
using System.Windows.Input;

namespace RSMinerve.Infrastructure
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;
        private readonly Predicate<object> canExecute;


        public RelayCommand(Action<object> execute)
        : this(execute, null)
        {
        }


        public RelayCommand(Action<object> execute,
        Predicate<object> canExecute)
        {
            // The action is required; only the predicate may be null.
            if (execute == null)
                throw new ArgumentNullException("execute");

            this.execute = execute;
            this.canExecute = canExecute;
        }


        public bool CanExecute(object parameter)
        {
            // With no predicate, the command is always enabled.
            return canExecute == null || canExecute(parameter);
        }


        public event EventHandler CanExecuteChanged
        {
            // Handlers join the CommandManager's global event, so WPF re-queries CanExecute on its
            // own, for example after input or focus changes.
            add
            {
                CommandManager.RequerySuggested += value;
            }
            remove
            {
                CommandManager.RequerySuggested -= value;
            }
        }


        public void Execute(object parameter)
        {
            execute(parameter);
        }
    }
}
