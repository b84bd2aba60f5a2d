/*
 * Wraps a delegate as a WPF command. Execute catches every exception the delegate throws, traces
 * it and shows its message, so a failing action never propagates out of the command.
 * CanExecuteChanged is forwarded to CommandManager.RequerySuggested, so WPF re-queries CanExecute
 * on its own input events.
 */
using System;
using System.Windows.Input;

namespace UiPath.Robot.Agent
{
    /// <summary>
    /// ICommand over a delegate; exceptions are traced and shown through IDisplayMessage.
    /// </summary>
    public class RelayCommand : ICommand
    {
        readonly Action<object> _execute;
        readonly Predicate<object> _canExecute;
        private readonly IDisplayMessage _displayMessage;

        public RelayCommand(IDisplayMessage displayMessage, Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
            _displayMessage = displayMessage;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        /// <summary>
        /// A command built without a predicate is always enabled.
        /// </summary>
        public bool CanExecute(object parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object parameter)
        {
            try
            {
                _execute(parameter);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError(e.ToString());
                // When no message sink was given, the error is only traced.
                _displayMessage?.ShowError(e.Message);
            }
        }
    }
}
