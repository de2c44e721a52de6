/*
 * Wraps a typed delegate as a WPF ICommand: each parameter is cast to T before running the action
 * or the availability check.
 */
using System;
using System.Windows.Input;

namespace Viewer_D2.ViewModels
{
    public class RelayCommand<T> : ICommand
    {
        readonly Action<T> _execute;
        readonly Func<T, bool> _canExecute;

        /// <summary>
        /// Defaults the predicate to one returning true for any parameter.
        /// </summary>
        public RelayCommand(Action<T> execute)
            : this(execute, _ => true) { }
        
        public RelayCommand(Action<T> execute, Func<T, bool> canExecute)
        {
            _execute = execute ?? throw new ArgumentNullException("execute");
            _canExecute = canExecute;
        }

        public void Execute(object parameter)
        {
            // A parameter that is not a T makes the cast throw.
            _execute((T)parameter);
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute((T)parameter);
        }

        public event EventHandler CanExecuteChanged
        {
            // Subscribers ride CommandManager's global requery event, so WPF re-asks CanExecute on
            // its own triggers.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
