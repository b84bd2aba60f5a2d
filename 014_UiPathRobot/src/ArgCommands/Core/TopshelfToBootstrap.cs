/*
 * Connects Topshelf's command line parsing to BootstrapManager. ConfigureCommandLine logs the
 * arguments with key values masked and registers a Topshelf switch or definition for every long
 * and short name of every option of every available command. It then rewrites colon-quoted values
 * and applies the result, so each recognized option calls back into BootstrapManager during
 * parsing. Failures are reported through BootstrapManager.OnError and return false.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Topshelf;
using Topshelf.HostConfigurators;

namespace UiPath.Robot.ArgCommands.Core
{
    public static class TopshelfToBootstrap
    {
        /// <summary>
        /// Registers one command class. Bool properties become switches; other properties become
        /// definitions that pass on their text value. Each is registered under its long name and,
        /// if present, its short name. The foreach variable is captured fresh on each iteration, so
        /// each lambda targets its own property. The switch callbacks ignore the parsed value and
        /// always record true.
        /// </summary>
        private static void AddCommandLine(BootstrapManager bootstrapManager, HostConfigurator hostConfig, System.Type argCommandClass)
        {
            foreach (var propertyInfo in argCommandClass.GetArgOptionProperties())
            {
                var argOptionAttribute = propertyInfo.GetArgOptionFromProperty();
                if (propertyInfo.PropertyType == typeof(bool))
                {
                    hostConfig.AddCommandLineSwitch(argOptionAttribute.LongName, (arg) => bootstrapManager.AddCommandSwitch(propertyInfo.Name, true, argCommandClass));
                    if (string.IsNullOrEmpty(argOptionAttribute.ShortName) == false)
                    {
                        hostConfig.AddCommandLineSwitch(argOptionAttribute.ShortName, (arg) => bootstrapManager.AddCommandSwitch(propertyInfo.Name, true, argCommandClass));
                    }
                }
                else
                {
                    hostConfig.AddCommandLineDefinition(argOptionAttribute.LongName, (arg) => bootstrapManager.AddCommandDefinition(propertyInfo.Name, arg, argCommandClass));
                    if (string.IsNullOrEmpty(argOptionAttribute.ShortName) == false)
                    {
                        hostConfig.AddCommandLineDefinition(argOptionAttribute.ShortName, (arg) => bootstrapManager.AddCommandDefinition(propertyInfo.Name, arg, argCommandClass));
                    }
                }
            }
        }

        public static bool ConfigureCommandLine(BootstrapManager bootstrapManager, HostConfigurator hostConfig, string commandLineArgs)
        {
            Trace.TraceInformation("ConfigureCommandLine='" + HideSecrets(commandLineArgs) + "'");
            var availableCommands = bootstrapManager.GetAvailableCommands();
            // Exceptions raised while registering or applying the options are logged, shown as
            // "Error: " plus their message, and turned into false.
            try
            {
                foreach (var availableCommand in availableCommands)
                {
                    AddCommandLine(bootstrapManager, hostConfig, availableCommand);
                }

                hostConfig.ApplyCommandLine(GetUnparsedCommandLine(commandLineArgs, availableCommands));
            }
            catch (System.Exception e)
            {
                Trace.TraceError("Exception when apply command line: " + e.ToString());
                bootstrapManager.OnError("Error: " + e.Message);
                return false;
            }
            return true;
        }

        private static string HideSecrets(string commandLineArgs)
        {
            if (string.IsNullOrEmpty(commandLineArgs))
            {
                return commandLineArgs;
            }
            // Masks the value after -key or /key followed by a colon or whitespace, whether quoted
            // or not. For example, '-key abc' becomes '-key ***' and '/key:"a b"' becomes
            // '/key:***'.
            return Regex.Replace(commandLineArgs, "([-/]key[:\\s]+)(\"[^\"]*\"|\\S+)", "$1***", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Handles both '/' and '-' prefixes, and long as well as short names, for string options
        /// only. For example, '/file:"C:\a.xaml"' becomes '-file "C:\a.xaml"'. Switches are left
        /// alone, and colon values without a quote stay as written.
        /// </summary>
        private static string GetUnparsedCommandLine(string commandLineArgs, IEnumerable<System.Type> availableCommands)
        {
            if (commandLineArgs.Contains(":\"") == false)
            {   // nothing to parse
                return commandLineArgs;
            }

            // parse the command line and replace all '-option:"value"' with '-option "value"' 
            foreach (var availableCommand in availableCommands)
            {
                foreach (var propertyInfo in availableCommand.GetArgOptionProperties())
                {
                    if (propertyInfo.PropertyType != typeof(string))
                    {
                        continue;
                    }
                    var argOptionAttribute = propertyInfo.GetArgOptionFromProperty();
                    if (argOptionAttribute == null)
                    {
                        continue;
                    }
                    commandLineArgs = commandLineArgs.Replace("/" + argOptionAttribute.LongName + ":\"", "-" + argOptionAttribute.LongName + " \"");
                    commandLineArgs = commandLineArgs.Replace("-" + argOptionAttribute.LongName + ":\"", "-" + argOptionAttribute.LongName + " \"");
                    if (string.IsNullOrEmpty(argOptionAttribute.ShortName) == false)
                    {
                        commandLineArgs = commandLineArgs.Replace("/" + argOptionAttribute.ShortName + ":\"", "-" + argOptionAttribute.ShortName + " \"");
                        commandLineArgs = commandLineArgs.Replace("-" + argOptionAttribute.ShortName + ":\"", "-" + argOptionAttribute.ShortName + " \"");
                    }
                }
            }
            return commandLineArgs;
        }
    }
}
