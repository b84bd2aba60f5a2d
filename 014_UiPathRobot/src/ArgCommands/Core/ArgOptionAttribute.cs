/*
 * Marks a property as a command line option, with its long name, an optional one-letter short
 * name, help text and the dependency rules read by ArgCommandBase.Validate. The char constructor
 * turns the letter into a one-character string. The long-name constructor stores an empty short
 * name, which callers test with IsNullOrEmpty. An empty long name throws. The dependency
 * properties hold CLR property names.
 */
using System;

namespace UiPath.Robot.ArgCommands.Core
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    class ArgOptionAttribute : Attribute
    {
        private ArgOptionAttribute(string shortName, string longName)
        {
            if (shortName == null)
            {
                throw new ArgumentNullException(nameof(shortName));
            }

            if (string.IsNullOrEmpty(longName))
            {
                throw new ArgumentNullException(nameof(longName));
            }

            ShortName = shortName;
            LongName = longName;
        }

        public ArgOptionAttribute(string longName)
        : this(string.Empty, longName)
        {
        }

        public ArgOptionAttribute(char shortName, string longName)
        : this(new string(shortName, 1), longName)
        {
        }

        public string LongName { get; private set; }
        public string ShortName { get; private set; }
        public string HelpText { get; set; } = null;
        public bool Required { get; set; } = false;
        public string RequiredIfSet { get; set; } = null;
        public string RequiredIfNotSet { get; set; } = null;
        public string DenyIfSet { get; set; } = null;
    }
}
