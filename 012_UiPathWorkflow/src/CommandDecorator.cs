/*
 * Wraps a command so it always executes and is checked with the fixed target, ignoring the
 * caller's parameter.
 */
using System.Windows.Input;

namespace UiPath.Workflow
{
    public class CommandDecorator : RelayCommand
    {
        public CommandDecorator(ICommand command, object target)
            :base(o => command.Execute(target), o => command.CanExecute(target))
        {
        }
    }
}
