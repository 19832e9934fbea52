/*
 * Wraps a delegate as a WPF ICommand: Execute passes its parameter straight to the stored action,
 * and CanExecute asks the optional predicate, where no predicate means always enabled.
 */
using System;
using System.Windows.Input;

namespace RavenUpdater.Infrastructure.Commands
{
    public class RelayCommand : ICommand
    {
        readonly Predicate<object> _canExecute;
        readonly Action<object> _execute;

        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            // A null action is rejected here rather than failing later inside Execute.
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }

            _execute = execute;
            _canExecute = canExecute;
        }

        #region ICommand Members

        /// <summary>
        /// Subscribers are handed to CommandManager.RequerySuggested, so WPF re-queries CanExecute
        /// on its own input and focus changes; this class never raises the event itself.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        #endregion
    }
}
