/*
 * Marks a command class and supplies the title, usage line and sample invocations that
 * GetArgCommandHelpText prints. A null, empty or whitespace name throws ArgumentNullException.
 */
using System;

namespace UiPath.Robot.ArgCommands.Core
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    class ArgCommandAttribute : Attribute
    {
        public ArgCommandAttribute(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ArgumentNullException(nameof(name));
            }
            Name = name;
        }

        public string Name { get; private set; }
        public string HelpText { get; set; }
        public string[] SamplesText { get; set; }
    }
}
