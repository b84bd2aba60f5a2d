/*
 * Reflection helpers that read ArgOption and ArgCommand attributes from command types. They list a
 * type's option properties, find one by CLR property name and fetch its attribute. They also
 * assemble the help section that BootstrapManager prints for errors and for the full help text.
 * ExecutableName is the program name shown in help lines and in the multiple-command error hint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UiPath.Robot.ArgCommands.Core
{
    internal static class ArgCommandExtensions
    {
        static readonly Type optionsAttributeType = typeof(ArgOptionAttribute);
        static readonly Type commandAttributeType = typeof(ArgCommandAttribute);
        public static readonly string ExecutableName = "UIRobot.exe";

        public static IEnumerable<PropertyInfo> GetArgOptionProperties(this Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            // GetProperties without binding flags returns only public properties, so a non-public
            // property marked ArgOption is not treated as an option.
            return type.GetProperties().Where(field => field.IsDefined(optionsAttributeType, false));
        }

        public static PropertyInfo GetArgOptionProperty(this Type type, string propertyName)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            // Returns null when no marked property has exactly this case-sensitive name; the
            // callers shown turn that into an ArgumentException.
            return type.GetProperties().Where(field => field.IsDefined(optionsAttributeType, false) && field.Name == propertyName).FirstOrDefault();
        }

        public static ArgOptionAttribute GetArgOptionFromProperty(this PropertyInfo propertyInfo)
        {
            if (propertyInfo == null)
            {
                throw new ArgumentNullException("propertyInfo");
            }
            // Throws instead of returning null when the property has no ArgOption attribute.
            if (propertyInfo.IsDefined(optionsAttributeType, false) == false)
            {
                throw new ArgumentException("You have not define Options attribute for '" + propertyInfo.Name + "'");
            }
            return (ArgOptionAttribute)propertyInfo.GetCustomAttribute(optionsAttributeType, false);
        }

        /// <summary>
        /// Builds one command's help section. It holds the attribute name and usage line, one
        /// tab-indented line per option that has HelpText, then the samples prefixed with
        /// ExecutableName. Example for ArgCommandRestart: "Restart command:" then a line
        /// "--restart" tab "Restart UiPath Robot as Windows service". Types without ArgCommand
        /// return an empty string.
        /// </summary>
        public static string GetArgCommandHelpText(this Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            var output = string.Empty;
            if (type.IsDefined(commandAttributeType) == false)
            {
                return output;
            }
            var cmdAttribute = (ArgCommandAttribute)type.GetCustomAttribute(commandAttributeType, false);
            output = cmdAttribute.Name + ":";
            if (string.IsNullOrEmpty(cmdAttribute.HelpText) == false)
            {
                output += "\n  " + cmdAttribute.HelpText;
            }
            foreach (var argField in type.GetArgOptionProperties())
            {
                var argOption = argField.GetArgOptionFromProperty();
                if (string.IsNullOrEmpty(argOption.HelpText) == false)
                {
                    var dash = "-";
                    // Switches get a double dash and valued options a single one, as in
                    // GetPropertyCommandLine. A short name is printed first, as in "-f,-file".
                    if (argField.PropertyType == typeof(bool))
                    {
                        dash += '-';
                    }
                    output += "\n\t";
                    if (string.IsNullOrEmpty(argOption.ShortName) == false)
                    {
                        output += dash + argOption.ShortName + ",";
                    }
                    output += dash + argOption.LongName + "\t" + argOption.HelpText;
                }
            }
            if (cmdAttribute.SamplesText != null && cmdAttribute.SamplesText.Count() > 0)
            {
                output += "\n  Examples:";
                foreach (var example in cmdAttribute.SamplesText)
                {
                    output += "\n    " + ExecutableName + ' ' + example;
                }
            }
            return output;
        }
    }
}
