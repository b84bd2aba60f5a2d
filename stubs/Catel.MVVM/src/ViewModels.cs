// Stands in for Catel.MVVM's view models, commands and view services (Catel is not served for
// net48). Views are found by name: "...ViewModel" -> "...View".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Catel.Data;
using Catel.MVVM;

namespace Catel.MVVM
{
    public interface IViewModel
    {
        string Title { get; }
    }

    public abstract partial class ViewModelBase : ModelBase, IViewModel
    {
        public virtual string Title { get; protected set; }
    }

    public class CommandExecutedEventArgs : EventArgs
    {
        public CommandExecutedEventArgs(ICommand command, object commandParameter)
        {
            Command = command;
            CommandParameter = commandParameter;
        }

        public ICommand Command { get; }
        public object CommandParameter { get; }
    }

    public class Command<T> : ICommand
    {
        private readonly Action<T> _execute;
        private readonly Func<T, bool> _canExecute;

        public Command(Action<T> execute, Func<T, bool> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;
        public event EventHandler<CommandExecutedEventArgs> Executed;

        public bool CanExecute(T parameter) => _canExecute == null || _canExecute(parameter);
        public void Execute(T parameter)
        {
            if (!CanExecute(parameter)) return;
            _execute(parameter);
            Executed?.Invoke(this, new CommandExecutedEventArgs(this, parameter));
        }
        bool ICommand.CanExecute(object parameter) => CanExecute(parameter is T t ? t : default(T));
        void ICommand.Execute(object parameter) => Execute(parameter is T t ? t : default(T));
        public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    public class Command : Command<object>
    {
        public Command(Action execute, Func<bool> canExecute = null)
            : base(_ => execute(), canExecute == null ? (Func<object, bool>)null : _ => canExecute())
        {
        }

        public bool CanExecute() => CanExecute(null);
        public void Execute() => Execute(null);
    }

    public interface IViewModelLocator
    {
        void Register(Type viewType, Type viewModelType);
    }

    public class ViewModelLocator : IViewModelLocator
    {
        private readonly Dictionary<Type, Type> _viewModels = new Dictionary<Type, Type>();

        public void Register(Type viewType, Type viewModelType) => _viewModels[viewType] = viewModelType;
    }
}

namespace Catel.Services
{
    public interface IUIVisualizerService
    {
        bool? ShowDialog(IViewModel viewModel);
    }

    public class UIVisualizerService : IUIVisualizerService
    {
        public bool? ShowDialog(IViewModel viewModel)
        {
            // Every "ViewModel" in the full name is replaced, so "App.ViewModels.AboutViewModel"
            // looks for "App.Views.AboutView", and only in the view model's own assembly; Catel
            // resolves the view through its view locator and naming conventions.
            var viewName = viewModel.GetType().FullName.Replace("ViewModel", "View");
            var viewType = viewModel.GetType().Assembly.GetType(viewName)
                ?? throw new InvalidOperationException($"No view '{viewName}' for {viewModel.GetType().FullName}.");
            var window = (viewType.GetConstructor(new[] { viewModel.GetType() }) != null
                ? Activator.CreateInstance(viewType, viewModel)
                : Activator.CreateInstance(viewType)) as Window
                ?? throw new InvalidOperationException($"'{viewName}' is not a window.");
            window.DataContext = viewModel;
            window.Owner = Catel.Windows.ApplicationExtensions.GetActiveWindow(Application.Current);
            return window.ShowDialog();
        }
    }

    public class PleaseWaitService : IPleaseWaitService
    {
        public int ShowCount { get; private set; }
        /// <summary>
        /// This only counts pushes and drops the status text, so nothing is shown, unlike Catel's
        /// service, which displays a busy indicator with the status.
        /// </summary>
        public void Push(string status = "") => ShowCount++;
        public void Pop() { if (ShowCount > 0) ShowCount--; }
    }
}

namespace Catel.Windows
{
    public enum DataWindowMode
    {
        OkCancel,
        OkCancelApply,
        Close,
        Custom
    }

    public enum DataWindowDefaultButton { OK, Apply, Close, None }

    public enum InfoBarMessageControlGenerationMode { None, Inline, Overlay }

    public class DataWindow : Window
    {
        /// <summary>
        /// The additional buttons and the owner, focus and info-bar settings are ignored, and no
        /// buttons are built for the mode; Catel's DataWindow creates its buttons from these.
        /// </summary>
        public DataWindow(DataWindowMode mode, IEnumerable<DataWindowButton> additionalButtons, DataWindowDefaultButton defaultButton = DataWindowDefaultButton.OK,
            bool setOwnerAndFocus = true, InfoBarMessageControlGenerationMode infoBarMessageControlGenerationMode = InfoBarMessageControlGenerationMode.Inline)
            : this(mode)
        {
            DefaultButton = defaultButton;
        }

        public DataWindowDefaultButton DefaultButton { get; }

        public DataWindow() : this(DataWindowMode.OkCancel) { }

        public DataWindow(DataWindowMode mode) => Mode = mode;

        public DataWindow(IViewModel viewModel, DataWindowMode mode) : this(mode)
        {
            DataContext = viewModel;
            Title = viewModel?.Title;
        }

        public DataWindowMode Mode { get; }
    }

    public class DataWindowButton
    {
        public DataWindowButton(string text) => Text = text;
        public string Text { get; }
    }

    public static class ApplicationExtensions
    {
        public static Window GetActiveWindow(this Application application) =>
            application?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? application?.MainWindow;
    }
}

namespace Catel.Windows.Controls
{
    public class UserControl : System.Windows.Controls.UserControl
    {
        public Catel.MVVM.IViewModel ViewModel => DataContext as Catel.MVVM.IViewModel;

    }
}

namespace Catel.MVVM.Views
{
    /// <summary>Catel subscribes to a view type's dependency properties; a WPF binding does it here.</summary>
    public static class ViewExtensions
    {
        public static void AutoDetectViewPropertiesToSubscribe(Type viewType)
        {
        }
    }
}
