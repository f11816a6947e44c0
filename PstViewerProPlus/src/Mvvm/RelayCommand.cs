/*
 * Adapts a synchronous delegate and an optional predicate to WPF's ICommand, with availability
 * re-queried through the command manager's global RequerySuggested event.
 */
using System;
using System.Windows.Input;

namespace PstViewer.Mvvm
{
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            // A missing execute delegate fails at construction, so Execute never has to check for
            // null.
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter)
        {
            // No predicate means the command can always run; a predicate that throws disables the
            // command instead of failing the requery.
            try { return _canExecute?.Invoke(parameter) ?? true; }
            catch (Exception) { return false; }
        }

        public void Execute(object parameter)
        {
            // A failure reaches the application's unhandled-exception handler, which logs and shows it.
            _execute(parameter);
        }
    }
}
