/*
 * Adapts a typed action and optional predicate to WPF's untyped ICommand by converting the
 * parameter to T. CanExecuteChanged subscribes to CommandManager.RequerySuggested, so WPF
 * re-queries CanExecute after its own input events.
 */
using System;
using System.Windows.Input;

namespace Deodorization.Custom
{
    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Predicate<T> _canExecute;

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public RelayCommand(Action<T> execute, Predicate<T> canExecute = null)
        {
            // Rejecting a null action here lets Execute call it without checking.
            this._execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this._canExecute = canExecute;
        }

        public bool CanExecute(object parameter)
        {
            // With no predicate the command is always enabled; ChangeType turns markup text such
            // as "3" into 3 when T is int.
            return this._canExecute?.Invoke((T)Convert.ChangeType(parameter, typeof(T))) ?? true;
        }

        public void Execute(object parameter)
        {
            // Converted as CanExecute converts it, so text from markup reaches a numeric T.
            this._execute(parameter is T value ? value : (T)Convert.ChangeType(parameter, typeof(T)));
        }
    }
}
