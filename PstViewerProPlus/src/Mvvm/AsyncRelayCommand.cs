/*
 * Runs an asynchronous action as a WPF command and disables the command while that action is still
 * awaiting, so a second click can't start an overlapping run. The running flag feeds CanExecute,
 * and each change to it asks the command manager to requery so bound controls grey out and then
 * come back.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace PstViewer.Mvvm
{
    public sealed class AsyncRelayCommand : ICommand
    {
        private readonly Func<object, Task> _executeAsync;
        private readonly Predicate<object> _canExecute;
        private bool _running;

        public AsyncRelayCommand(Func<object, Task> executeAsync, Predicate<object> canExecute = null)
        {
            _executeAsync = executeAsync ?? throw new ArgumentNullException(nameof(executeAsync));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter)
        {
            // A throwing predicate counts as 'cannot execute' instead of letting the exception
            // escape during a requery.
            try { return !_running && (_canExecute?.Invoke(parameter) ?? true); }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// A cancelled run ends quietly; any other exception still passes through the finally
        /// block, so the command is enabled again before the exception is raised.
        /// </summary>
        public async void Execute(object parameter)
        {
            try
            {
                _running = true;
                CommandManager.InvalidateRequerySuggested();
                await _executeAsync(parameter);
            }
            catch (OperationCanceledException) { }
            finally
            {
                _running = false;
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }
}
