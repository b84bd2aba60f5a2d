using System;
using System.Linq;
using System.Reflection;
using System.Windows.Input;
using Exceptionless;
using UiPath.Shared.Utilities;

namespace UiPath.Workflow
{
    using System.Diagnostics;

    /// <summary>
    /// A command whose sole purpose is to relay its functionality to other objects by invoking delegates. The default return value for the CanExecute method is 'true'.
    /// </summary>
    public class RelayCommand : ICommand
    {
        #region Fields

        private readonly Action<object> _execute;

        private readonly Predicate<object> _canExecute;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of <see cref="RelayCommand"/> that can always execute.
        /// </summary>
        /// <param name="execute">The execution logic.</param>
        public RelayCommand(Action<object> execute) : this(execute, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of <see cref="RelayCommand"/>.
        /// </summary>
        /// <param name="execute">The execution logic.</param>
        /// <param name="canExecute">The execution status logic.</param>
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
                throw new ArgumentNullException("execute");

            _execute = execute;
            _canExecute = canExecute;
        }

        #endregion


        #region ICommand Members

        /// <summary>
        /// Occurs when changes occur that affect whether the command should execute.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // Routes to the CommandManager, so WPF re-queries CanExecute on input changes and no
            // manual raise is needed.
            add { System.Windows.Input.CommandManager.RequerySuggested += value; }
            remove { System.Windows.Input.CommandManager.RequerySuggested -= value; }
        }


        /// <summary>
        /// Defines the method that determines whether the command can execute in its current state.
        /// </summary>
        /// <param name="parameter">Data used by the command.  If the command does not require data to be passed, this object can be set to null.</param>
        /// <returns>
        /// true if this command can be executed; otherwise, false.
        /// </returns>
        public bool CanExecute(object parameter)
        {
            try
            {
                // A throwing predicate disables the command instead of crashing the binding.
                return _canExecute == null ? true : _canExecute(parameter);
            }
            catch (Exception e)
            {
                Trace.TraceWarning(e.ToString());                
                return false;
            }
        }

        /// <summary>
        /// Defines the method to be called when the command is invoked.
        /// </summary>
        /// <param name="parameter">Data used by the command.  If the command does not require data to be passed, this object can be set to null.</param>
        public void Execute(object parameter)
        {
            // Tracking runs before execution, so every invoke is logged even if the action fails.
            TrackCommand(parameter);

            try
            {
                _execute(parameter);
            }
            catch (Exception e)
            {
                ExceptionHelper.ShowError(e, "UiPath Studio Error", false);
            }
        }

        private void TrackCommand(object parameter)
        {
            //this method should not throw exception on caller (because this command may be executed multiple times via the CommandBinding and the CommandManager so at some point it will be called even when the control/command which runs it is not visible)
            try
            {
                // Finds which property on the delegate's target holds this command, to use its
                // name as the feature name; a static delegate has a null target and goes to the
                // empty catch.
                var property = _execute.Target.GetType().GetProperties().FirstOrDefault((prop) => prop.GetValue(_execute.Target) == this);
                if (property != null)
                {
                    System.Diagnostics.Trace.WriteLine(property.Name + " with parameter: " + parameter);
                    // Usage is sent only for the Community edition, and only when the
                    // "enableFeatureUsage" setting is on, with true as its default.
                    if (Catel.IoC.ServiceLocator.Default.ResolveType<ISystemInfoService>().Edition == Edition.Community 
                        && ExceptionlessClient.Default.Configuration.Settings.GetBoolean("enableFeatureUsage", true))
                    {
                        ExceptionlessClient.Default.CreateFeatureUsage(property.Name)
                            .AddObject(parameter as string, "Parameter")
                            .Submit();
                    }
                }
            }
            catch
            { }
        }
        #endregion
    }
}
