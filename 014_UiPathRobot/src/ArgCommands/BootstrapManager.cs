/*
 * Collects parsed command line options into at most one command object and runs it through a
 * callback. The constructor maps each command class to a lambda that casts the command and calls
 * the matching DoAction_ method. During parsing, AddCommandDefinition or AddCommandSwitch is
 * called once per option; this creates the command on first use and rejects options from any other
 * class. Execute validates the gathered command and returns the callback's result, and errors go
 * out through DoAction_WriteMessage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UiPath.Robot.ArgCommands.Core;

namespace UiPath.Robot.ArgCommands
{
    public class BootstrapManager
    {
        /// <summary>
        /// Null until the first option arrives; after that, every further option must belong to the
        /// same class.
        /// </summary>
        private IArgCommand _argCommand;
        private readonly IArgCommandCallback _executeCallback;
        /// <summary>
        /// Keys are the command classes that may be created. Values are typed dispatchers,
        /// installed as each command's action callback.
        /// </summary>
        private readonly Dictionary<Type, Func<IArgCommand, bool>> _availableCommands = new Dictionary<Type, Func<IArgCommand, bool>>();

        public BootstrapManager(IArgCommandCallback executeCallback)
        {
            if (executeCallback == null)
            {
                throw new ArgumentNullException(nameof(executeCallback));
            }
            _executeCallback = executeCallback;

            // Dictionary.Add throws on a duplicate key, so each command class can be registered
            // only once.
            _availableCommands.Add(typeof(ArgCommandService), command => executeCallback.DoAction_Service((ArgCommandService)command));
            _availableCommands.Add(typeof(ArgCommandRestart), command => executeCallback.DoAction_Restart((ArgCommandRestart)command));
            _availableCommands.Add(typeof(ArgCommandLowLevelTracing), command => executeCallback.DoAction_LowLevelTracing((ArgCommandLowLevelTracing)command));
            _availableCommands.Add(typeof(ArgCommandLicense), command => executeCallback.DoAction_License((ArgCommandLicense)command));
            _availableCommands.Add(typeof(ArgCommandConnect), command => executeCallback.DoAction_Connect((ArgCommandConnect)command));
            _availableCommands.Add(typeof(ArgCommandExecute), command => executeCallback.DoAction_Execute((ArgCommandExecute)command));
        }

        /// <summary>
        /// Ensures the single command instance exists for the given class. An unregistered class
        /// throws, and a second, different class throws the multiple-commands error. The first call
        /// creates the instance through its parameterless constructor and attaches its dispatcher.
        /// Example: -url followed by -file creates ArgCommandConnect, then throws when
        /// ArgCommandExecute is requested.
        /// </summary>
        protected void InitializeCommand(Type argCommandClass)
        {
            if (_availableCommands.ContainsKey(argCommandClass) == false)
            {
                throw new ArgumentException(argCommandClass + " is not available");
            }

            if (_argCommand != null)
            {
                if (_argCommand.GetType() != argCommandClass)
                {
                    throw new ArgumentException("Multiple argument commands are not allowed." +
                                                $"\nType '{ArgCommandExtensions.ExecutableName} --help' to get possible commands.");
                }
            }
            else
            {
                _argCommand = (IArgCommand)Activator.CreateInstance(argCommandClass);
                _argCommand.SetActionCallback(_availableCommands[argCommandClass]);
            }
        }

        public void AddCommandDefinition(string propertyName, string propertyValue, Type argCommandClass)
        {
            InitializeCommand(argCommandClass);
            // propertyName is the CLR property name, not the option text. SetStringValue rejects
            // names that are unknown or not string typed.
            _argCommand.SetStringValue(propertyName, propertyValue);
        }

        public void AddCommandSwitch(string propertyName, bool propertyValue, Type argCommandClass)
        {
            InitializeCommand(argCommandClass);
            _argCommand.SetBoolValue(propertyName, propertyValue);
        }

        public IEnumerable<Type> GetAvailableCommands()
        {
            return _availableCommands.Select(keyValuePair => keyValuePair.Key);
        }

        public bool IsCommandDefined()
        {
            return _argCommand != null;
        }

        public bool Execute()
        {
            if (_argCommand == null)
            {
                // no command defined - continue
                return true;
            }

            try
            {
                // Validate throws on the first broken option rule. That message plus the command's
                // help text is shown, and false is returned without running the action.
                _argCommand.Validate();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.TraceError("Exception when validate command: " + e.ToString());
                OnError(e.Message + "\n\n" + _argCommand.GetType().GetArgCommandHelpText());
                return false;
            }

            // The callback's bool is returned as is; exceptions thrown by the action are not
            // caught here.
            return _argCommand.DoAction();
        }
        public void OnError(string errorText)
        {
            _executeCallback.DoAction_WriteMessage(errorText);
        }

        public string GetHelpText()
        {
            // Help is a usage header followed by each registered command's section, separated by
            // blank lines. Classes without an ArgCommand attribute give empty text and are
            // skipped.
            string helpText = ArgCommandExtensions.ExecutableName + " <parameters>\n\n";
            foreach (var availableCommand in _availableCommands)
            {
                string argCommandHelpText = availableCommand.Key.GetArgCommandHelpText();
                if (string.IsNullOrEmpty(argCommandHelpText) == false)
                {
                    helpText += argCommandHelpText + "\n\n";
                }
            }
            return helpText;
        }
    }
}
