// Stands in for Catel.MVVM's command manager, dispatcher service, start-up arguments and
// view-to-view-model mappings (Catel is not served for net48).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using InputGesture = Catel.Windows.Input.InputGesture;

namespace Catel.Windows.Input
{
    public class InputGesture
    {
        public InputGesture(Key key, ModifierKeys modifiers = ModifierKeys.None)
        {
            Key = key;
            Modifiers = modifiers;
        }

        public Key Key { get; }
        public ModifierKeys Modifiers { get; }

        public override string ToString() => Modifiers == ModifierKeys.None ? Key.ToString() : Modifiers.ToString().Replace(", ", "+") + "+" + Key;
    }
}

namespace Catel.MVVM
{
    public interface ICommandManager
    {
        void CreateCommand(string commandName, InputGesture inputGesture = null);
        ICommand GetCommand(string commandName);
        void RegisterCommand(string commandName, ICommand command, IViewModel viewModel = null);
        void UnregisterCommand(string commandName, ICommand command);
    }

    /// <summary>
    /// Application-wide commands by name: each one runs every command registered to it (when it
    /// can) and can run while any of them can. A command's key gesture runs it from the main
    /// window: whichever window is the application's main window when the key is pressed.
    /// </summary>
    public class CommandManager : ICommandManager
    {
        private readonly Dictionary<string, CompositeCommand> _commands = new Dictionary<string, CompositeCommand>();

        public CommandManager()
        {
            if (Application.Current != null)
                EventManager.RegisterClassHandler(typeof(Window), UIElement.KeyDownEvent, new KeyEventHandler(OnKeyDown));
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (sender != Application.Current.MainWindow)
                return;
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            CompositeCommand[] commands;
            lock (_commands)
                commands = _commands.Values.Where(c => c.InputGesture != null && c.InputGesture.Key == key && c.InputGesture.Modifiers == Keyboard.Modifiers).ToArray();
            foreach (var command in commands)
                if (!e.Handled && command.CanExecute(null))
                {
                    command.Execute(null);
                    e.Handled = true;
                }
        }

        public void CreateCommand(string commandName, InputGesture inputGesture = null)
        {
            lock (_commands)
            {
                if (_commands.ContainsKey(commandName))
                    throw new InvalidOperationException($"Command '{commandName}' is already created.");
                _commands[commandName] = new CompositeCommand { InputGesture = inputGesture };
            }
        }

        public ICommand GetCommand(string commandName)
        {
            lock (_commands) return _commands.TryGetValue(commandName, out var command) ? command : null;
        }

        /// <summary>
        /// The view model is ignored here; in Catel, a command registered with a view model is
        /// unregistered again when that view model closes.
        /// </summary>
        public void RegisterCommand(string commandName, ICommand command, IViewModel viewModel = null)
        {
            lock (_commands)
            {
                if (!_commands.TryGetValue(commandName, out var composite))
                    throw new InvalidOperationException($"Command '{commandName}' is not created.");
                composite.Commands.Add(command);
            }
        }

        public void UnregisterCommand(string commandName, ICommand command)
        {
            lock (_commands)
                if (_commands.TryGetValue(commandName, out var composite))
                    composite.Commands.Remove(command);
        }

        private class CompositeCommand : ICommand
        {
            public readonly List<ICommand> Commands = new List<ICommand>();
            public InputGesture InputGesture;

            public event EventHandler CanExecuteChanged
            {
                add => System.Windows.Input.CommandManager.RequerySuggested += value;
                remove => System.Windows.Input.CommandManager.RequerySuggested -= value;
            }

            /// <summary>
            /// True when any registered command can run; Catel's composite command, unless partial
            /// execution is allowed, needs every registered command to be able to run.
            /// </summary>
            public bool CanExecute(object parameter) => Commands.Exists(c => c.CanExecute(parameter));

            public void Execute(object parameter)
            {
                foreach (var command in Commands.ToArray())
                    if (command.CanExecute(parameter))
                        command.Execute(parameter);
            }
        }
    }

    public abstract partial class ViewModelBase
    {
        protected virtual Task InitializeAsync() => Task.CompletedTask;

        protected virtual Task CloseAsync() => Task.CompletedTask;
    }
}

namespace Catel.Services
{
    public interface IDispatcherService
    {
        void InvokeIfRequired(Action action);
    }

    public class DispatcherService : IDispatcherService
    {
        public void InvokeIfRequired(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action);
        }
    }

    public interface IStartUpInfoProvider
    {
        string[] Arguments { get; }
    }

    /// <summary>The command-line arguments, without the program's own name.</summary>
    public class StartUpInfoProvider : IStartUpInfoProvider
    {
        public string[] Arguments
        {
            get
            {
                var args = Environment.GetCommandLineArgs();
                var result = new string[Math.Max(0, args.Length - 1)];
                Array.Copy(args, 1, result, 0, result.Length);
                return result;
            }
        }
    }
}

namespace Catel.MVVM.Views
{
    public enum ViewToViewModelMappingType
    {
        TwoWayDoNothing,
        TwoWayViewWins,
        TwoWayViewModelWins,
        ViewToViewModel,
        ViewModelToView
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ViewToViewModelAttribute : Attribute
    {
        public ViewToViewModelAttribute(string viewModelPropertyName = "") => ViewModelPropertyName = viewModelPropertyName;

        public string ViewModelPropertyName { get; }
        public ViewToViewModelMappingType MappingType { get; set; }
    }
}
