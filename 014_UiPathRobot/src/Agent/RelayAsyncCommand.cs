/*
 * Adapts an asynchronous delegate to WPF's ICommand. CanExecute defers to an optional predicate,
 * and a missing predicate means the command is always enabled. Change notification rides on
 * CommandManager.RequerySuggested. Execute awaits the delegate, then traces any exception and
 * shows its message instead of letting it escape.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace UiPath.Robot.Agent
{
    public class RelayAsyncCommand : ICommand
    {
        readonly Func<object, Task> _execute;
        readonly Predicate<object> _canExecute;

        private readonly IDisplayMessage _displayMessage;

        public RelayAsyncCommand(IDisplayMessage displayMessage, Func<object, Task> execute)
            : this(displayMessage, execute, null)
        {
        }

        public RelayAsyncCommand(IDisplayMessage displayMessage, Func<object, Task> execute, Predicate<object> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");
            this._execute = execute;
            this._canExecute = canExecute;
            this._displayMessage = displayMessage;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return this._canExecute == null || this._canExecute(parameter);
        }

        /// <summary>
        /// ICommand forces async void here, so the catch is what keeps a faulted task from becoming
        /// an unhandled exception.
        /// </summary>
        public async void Execute(object parameter)
        {
            try
            {
                await this._execute(parameter);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                _displayMessage?.ShowError(e.Message);
            }
        }
    }
}
